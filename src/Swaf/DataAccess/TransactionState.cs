namespace Swaf.DataAccess
{
    ///<summary>The current state of a transaction.</summary>
    public enum TransactionState
    {
        /// <summary>
        /// No outcome yet.
        /// </summary>
        notSet,
        /// <summary>
        /// The transaction was committed.
        /// </summary>
        committed,
        /// <summary>
        /// The transaction was rolled back.
        /// </summary>
        rolledBack
    }
}
