using System.Collections;


namespace Swaf.BizObj
{
	/// <summary>
	/// Defines the possible datastructures for processed field declarations.
	/// </summary>
	public interface IFieldDef 
	{
		/// <summary>
		/// A field declaration that has been parsed but not yet applied to a definition.
		/// </summary>
		string bizObjType {get;}
		string name {get;}
		IList decorators {get;}
		/// <summary>
		/// Set once the declaration has been applied, so it is not applied twice.
		/// </summary>
		bool processed {get;set;}
		void addDecorator(string name, string value);
	}
}
