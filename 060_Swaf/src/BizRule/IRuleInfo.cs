using System.Collections;
using Swaf.Call;

namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleInfo.
	/// </summary>
	public interface IRuleInfo
	{
		/// <summary>
		/// Static description of a rule, taken from its registration, including its decorators.
		/// </summary>
		string Name { get;}
		IDictionary Decorators { get; }
		bool hasStandinDecorators { get; }
		/// <summary>
		/// Where the rule runs relative to the caller.
		/// </summary>
		CallDistanceType CallDistance { get;}
	}
}
