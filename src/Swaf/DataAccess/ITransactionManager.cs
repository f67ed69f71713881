namespace Swaf.DataAccess
{
    ///<summary>
    /// <p>Manages the parties to a distributed transaction.</p>
    /// 
    /// <p>It is up to the TransactionManager to track the identities associated to
    /// the connections.  This prevents the TransactionManager from being
    /// tied to a specific ADO.NET connection.</p>
    ///</summary>
    public interface ITransactionManager
    {
        ///<summary>Retrieves the requested connectionItem for this transaction.</summary>
        IConnectionItem getConnection( string key );

        ///<summary>Associates the connection provider with the transaction manager.</summary>
        void addConnection( string key, IConnectionItem conn );

        ///<summary>Count of identities or connections involved in the current transaction.
        //When there is more than one participant in a transaction the transaction is
        //promoted appropriately to a DTC transaction.</summary>
        int Participants { get; }

        /// <summary>
        /// Adds an object as a participant in the transaction.
        /// </summary>
        void addParticipant(object p);
        /// <summary>
        /// Removes a participant from the transaction.
        /// </summary>
        void removeParticipant(object p);

        /// <summary>Determines if an object is currently registered as a participant in
        /// this transaction.</summary>
        /// <param name="id">The ID which may or may not be a participant.</param>
        bool hasIdentityVoted(object id);
    }
}
