namespace Swaf.DataAccess
{
	/// <summary>
	/// notSet until the transaction commits or rolls back.
	/// </summary>
	public enum TransactionState {notSet,committed,rolledBack};

	/// <summary>
	/// Summary description for ITransaction.
	/// </summary>
	public interface ITransaction
	{
		/// <summary>
		/// Participants vote, and undoRollbackVote takes back a rollback vote.
		/// </summary>
		void voteCommit();
		void voteRollBack();
		void undoRollbackVote();
		TransactionState State {get;}
	}
}
