namespace Swaf.Crypto
{
    ///<summary>Creates keys and crypto sessions for a specific algorithm.</summary>
    public interface ICryptoHandler
    {
        /// <summary>
        /// Returns key values suitable for startCryptoSession.
        /// </summary>
        object[] generateKey();

        /// <summary>
        /// Starts a crypto session that uses the given key values.
        /// </summary>
        ICrypto startCryptoSession( object[] key );
    }
}
