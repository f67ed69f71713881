using Swaf.Security;

namespace Swaf.BizRule
{
    /// <summary>
    /// A rule while it is running, with a name-indexed variable bag and its input parameters.
    /// </summary>
    public interface IRunningRule
    {
        /// <summary>
        /// Identifies this run of the rule.
        /// </summary>
        long UniqueId { get; }

        IRuleInfo Info { get; }

        /// <summary>
        /// Per-run variables stored by name.
        /// </summary>
        object this[ string name ] { get; set; }

        ///<summary>Access to the calling rule's dictionary or null if none.</summary>
        IRunningRule Parent { get; }

        string decoratorValue(string decoratorName);
        /// <summary>
        /// Returns the default value when the decorator is not set.
        /// </summary>
        string decoratorValue(string decoratorName, string defaultValue);

        /// <summary>
        /// Parameters the rule was called with.
        /// </summary>
        object[] inputParams { get; }
    }
}
