namespace Swaf.DataAccess
{
    /// <summary>
    /// Vote-based control of a transaction.
    /// </summary>
    public interface ITransaction
    {
        /// <summary>Casts the final vote on the current transaction.</summary>
        void voteCommit();

        /// <summary>Casts a vote resulting in an immediate rollback.</summary>
        void voteRollBack();

        /// <summary>Undoes the effects of a previously cast rollback vote.</summary>
        void undoRollbackVote();

        /// <summary>Retrieves the transaction state.</summary>
        TransactionState State { get; }
    }
}
