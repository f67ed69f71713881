using System.Text;

namespace Swaf.BizObj
{
	/// <summary>
    /// Retrieve data for determining if a bizobj reference was found or not (for usage when add errors happen across multiple package deployments
    /// </summary>
	internal interface IUnknownReference
	{
		/// <summary>
		/// Resolves references once the referenced type has been defined.
		/// </summary>
		void fixReferences(BizObjManager mgr, BizObjDefinition referencedType);
		/// <summary>
		/// Appends a description of any unresolved reference to buff.
		/// </summary>
		void addError(StringBuilder buff);
	}
}
