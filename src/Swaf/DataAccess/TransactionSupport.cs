namespace Swaf.DataAccess
{
    ///<summary>Bitfields for defining transaction identity, support and requirements.</summary>
    public enum TransactionSupport
    {
        /// <summary>
        /// No transaction is used.
        /// </summary>
        none,
        /// <summary>
        /// An existing transaction is used if there is one.
        /// </summary>
        uses,
        /// <summary>
        /// A transaction must be present.
        /// </summary>
        requires,
        /// <summary>
        /// A new transaction is always started.
        /// </summary>
        requiresNew,
    }
}
