/*
 * The name-addressable scope a rule runs in, linking its rule group, application, parent context
 * and current transaction, with calls to vote for commit or rollback.
 */
using System.Collections;
using Swaf.DataAccess;
using Swaf.Container;

namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleContext.
	/// </summary>
	public interface IRuleContext : INameAddressSupport, IEnumerable
	{
		IRuleGroup RuleGroup {get;}
		IApplication App {get;}
		IRuleContext ParentContext {get;}
		IRuleContext createSubContext();
		ITransaction CurrentTransaction {get;}
		void voteCommit();
		void voteRollback();
	}
}
