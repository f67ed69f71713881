/*
 * View of one executing rule: an id, its IRuleInfo, a parent, a string-keyed value bag, and
 * decorator lookups with an optional default.
 */
namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRunningRule.
	/// </summary>
	public interface IRunningRule
	{
		long UniqueId {get;}
		IRuleInfo Info {get;}
		object this[string name] {get;set;}
		IRunningRule Parent {get;}
		string decoratorValue(string decoratorName);
		string decoratorValue(string decoratorName, string defaultValue);
		object [] inputParams {get;}
	}
}
