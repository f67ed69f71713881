namespace Swaf.BizRule
{
    ///<summary>Extended interface for rule management tools to access internal rule information.</summary>
    public interface IRuleManagerEx
    {
        /// <summary>
        /// The rule running on the calling thread, if any.
        /// </summary>
        IRunningRule CurrentThreadRunningRule { get; }

        IRuleInfo getRuleInfo(string name);
        /// <summary>
        /// When throwException is false, an unknown name does not throw.
        /// </summary>
        IRuleInfo getRuleInfo(string name, bool throwException);
    }
}
