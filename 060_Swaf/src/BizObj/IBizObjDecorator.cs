using Swaf;

namespace Swaf.BizObj
{
	/// <summary>
	/// Summary description for IBizObjDecorator.
	/// </summary>
	public interface IBizObjDecorator : IDecorator
	{
		//These are special overloads of the put and get of a basic field.
		//They give the decorator first shot to manipulate the values before
		//the basic rules are applied.
		void put(IBizObj parent, IBizObjField field, ref object val, object extraInfo, ref bool shouldBeFieldType);
		/// <summary>
		/// Decorators see the value before the basic field rules, so they can replace val;
		/// shouldBeFieldType tells the caller whether val must still convert to the field type.
		/// </summary>
		void get(IBizObj parent, IBizObjField field, ref object val, object [] extraInfo, ref bool shouldBeFieldType);

		//This tells the get core if is should create the
		//entire xml element or just the element value
		//should be put into a previously created element.
		//Decorators that depend on the starting and ending elements
		//should return true;
		bool doesUseFullXmlElement();
	}
}
