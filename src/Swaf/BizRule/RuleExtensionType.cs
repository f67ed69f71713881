namespace Swaf.BizRule
{
	///<summary>Used to choose the rule's Pre/Post OuterExecution.</summary>
	public enum RuleExtensionType				
    {
	    /// <summary>
	    /// Runs before the rule.
	    /// </summary>
	    Pre				= 0,
	    /// <summary>
	    /// Runs after the rule.
	    /// </summary>
	    Post			= 1
    }
}
