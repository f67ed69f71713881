namespace Swaf.BizRule
{
	using System;


	/// <exception cref="BadRuleCallException">Thrown when a rule is called on the wrong field type,
	/// field name, or with bad rule parameters.</exception>
	[Serializable]
	public class BadRuleCallException : BaseException
	{
		/// <summary>
		/// Also passed to the base exception as its message, so RuleName and Message hold the same
		/// text.
		/// </summary>
		private string m_ruleName;

		/// <summary>
		/// The name of the rule this exception was thrown by.
		/// </summary>
		/// <returns>the name of the rule this exception was thrown by.</returns>
		public virtual string RuleName
		{
			get
			{ 
				return m_ruleName;
			}
		}

		public BadRuleCallException(string ruleName) : base(ruleName)
		{
			m_ruleName = ruleName;
		}

		public BadRuleCallException(string ruleName, Exception innerException) : base(ruleName, innerException)
		{
			m_ruleName = ruleName;
		}

		/// <summary>
		/// Deserialization leaves m_ruleName unset, so RuleName is null after the exception crosses
		/// a serialization boundary.
		/// </summary>
		public BadRuleCallException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
