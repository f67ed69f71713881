using System;

namespace Swaf.DataAccess {
	using Swaf.BizRule;
	/// <summary>
	/// Summary description for RuleTransactionDecorator.
	/// </summary>
	public class RuleTransactionDecorator : IRuleDecorator {
		/// <summary>
		/// The name of this decorator.
		/// </summary>
		protected string m_name;
		/// <summary>
		/// the transaction support
		/// </summary>
		protected TransactionSupport m_support=TransactionSupport.uses;
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of this decorator</param>
		/// <param name="val">The value of the decorator</param>
		/// <param name="extraInfo">Extra information. Ignored.</param>
		public RuleTransactionDecorator(string name,string val,object extraInfo) {
			m_name = name;
			// Parsing ignores case; a null or unrecognized value throws, so construction fails.
			m_support = (TransactionSupport)System.Enum.Parse(typeof(TransactionSupport),val,true);
			
		}
		/// <summary>
		/// Returns the value of this decorator.
		/// </summary>
		public string Value {
			get {
				return m_support.ToString();
			}
		}
		/// <summary>
		/// Returns the name of this decorator.
		/// </summary>
		public string Name {
			get {
				return m_name;
			}
		}
		/// <summary>
		/// Invoked to decorate the object instance. Simply returns theInst
		/// </summary>
		/// <param name="theInst">The instance to decorate.</param>
		/// <returns>theInst</returns>
		public object decorateInstance(object theInst) {
			return theInst;
		}
		/// <summary>
		/// This decorator is always a standin.
		/// </summary>
		public bool IsStandin {
			get {
				return true;
			}
		}
		/// <summary>
		/// Executed before the rule is run.
		/// </summary>
		/// <param name="rule">The rule being executed.</param>
		/// <returns>True to continue execution. False to halt execution.</returns>
		public bool preRuleExecution(IRunningRule rule) {

			// With none the rule joins no transaction and stores no entry for itself.
			if (m_support == TransactionSupport.none)
				return true;

			string transactionKey = string.Empty;
			ITransactionManager trans=null;

			// see if we're part of a parent component
			if (rule.Parent!=null) {
				transactionKey = rule.Parent.UniqueId.ToString();
				// A parent stores its transaction under its own id, so a child looks it up on the
				// parent with the parent's id.
				trans = (ITransactionManager)rule.Parent["_transaction:" + transactionKey];
			} else {
				// Without a parent the key carries no id suffix and is read from the rule itself.
				trans = (ITransactionManager)rule["_transaction:" + transactionKey];
			}

			// requiresNew always starts a fresh transaction, even inside a parent's; requires
			// starts one only when none was found; uses joins whatever was found, possibly
			// nothing.
			if ( m_support == TransactionSupport.requiresNew || ( trans == null && m_support == TransactionSupport.requires )) {
				// we're a new transaction or are required and there is not an existing trasaction

				trans = new BasicTransaction();
			}

			if (trans!=null) {
				trans.addParticipant( rule.UniqueId );
			}
			// Stored under this rule's id, even when null, so child rules and postRuleExecution
			// can find it.
			rule["_transaction:" + rule.UniqueId.ToString()] = trans;
			return true;
		}
		/// <summary>
		/// Executed after the rule is run.
		/// </summary>
		/// <param name="rule">The rule that was executed</param>
		/// <param name="ruleReturn">The return from the rule. May be modified.</param>
		/// <param name="ruleException">The exception from the rule. May be modified.</param>
		public void postRuleExecution( IRunningRule rule, ref object ruleReturn, ref Exception ruleException ) {
			ITransactionManager trans = (ITransactionManager)rule["_transaction:" + rule.UniqueId.ToString()];
			if (trans != null) {
				// A rollback is voted only when the rule threw and had not already voted itself.
				if ( !trans.hasIdentityVoted( rule.UniqueId ) ) {
					if (ruleException!=null) {
						((ITransaction)trans).voteRollBack();
					}
				}
				trans.removeParticipant( rule.UniqueId );
				// Cleared so a later run of the same rule does not reuse this transaction.
				rule["_transaction:" + rule.UniqueId.ToString()] = null;
			}
		}
	}
}
