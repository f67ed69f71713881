namespace Swaf.DataAccess
{
    /// <summary>
    /// A reference-counted database connection with its transaction.
    /// </summary>
    public interface IConnectionItem
    {
        ///<summary>Increments the reference count for this item.</summary>
        void addRef();

        ///<summary>Decrements the reference count for this item.</summary>
        void release();

        ///<summary>Gets the connection instance for this provider.</summary>
        System.Data.IDbConnection Connection { get; }

        ///<summary>Gets the current transaction instance for this connection.</summary>
        object ConnectionTrans { get; }

        /// <summary>
        /// Signals the beginning of a transaction on this connection.
        /// </summary>
        void beginTrans();

        /// <summary>
        /// Rollsback the current transaction.
        /// </summary>
        void rollback();

        /// <summary>
        /// Commits the current transaction.
        /// </summary>
        void commit();

        ///<summary>Closes the database connection.</summary>
        void close();

        ///<summary>Forces a close of this object and all memebers in the block.
        /// This is called just prior to disposing the object but only if DisposeWhenDone > 1, meaning
        /// that only this database connection cares about closing the connection and not the entire 
        /// application block.</summary>
    	void closeOnForceClose();

        ///<summary>Forces a close of this object and all members in the block.</summary>
        void forceClose();

    	/// <summary>
    	/// Number of retries.
    	/// </summary>
    	int retryCount { get; set; }

		/// <summary>
		/// Encoding used by the connection.
		/// </summary>
		string encoding { get; set; }
    }
}
