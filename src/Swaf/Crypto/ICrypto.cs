using System.IO;

namespace Swaf.Crypto
{
    ///<summary>Basic encrypt/decrypt operations of a crypto session.</summary>
    public interface ICrypto
    {
        /// <summary>
        /// Reverses encrypt.
        /// </summary>
        byte[] decrypt( byte[] info );

        /// <summary>
        /// String form of decrypt.
        /// </summary>
        string decrypt( string info );

        /// <summary>
        /// Encrypts raw bytes.
        /// </summary>
        byte[] encrypt( byte[] info );

        /// <summary>
        /// String form of encrypt.
        /// </summary>
        string encrypt( string info );

        /// <summary>
        /// Wraps source in a stream that applies this session.
        /// </summary>
        Stream createCryptoStream( Stream source );
    }
}
