using System.IO;
using Swaf.Config;

namespace Swaf.Crypto
{
    ///<summary>Add convenience methods to ICrypto for generic encrypt/decrypt/createCryptoStream.</summary>
	public interface ICryptoManager : ICrypto
    {
        ///<summary>Gets the key management object associated with this crypto manager.</summary>
        IKeyMaster KeyMaster { get; }

        ///<summary>Gets the default key container to use if none is specified.</summary>
        string DefaultKey { get; set; }

        ///<summary>Retrieves crypto provider from key named name.</summary>
        byte[] decrypt( string name, byte[] info );

        ///<summary>Decrypts the string using a provider stored under some name.</summary>
        string decrypt( string name, string info );

        ///<summary>Encrypts the string using a provider stored under some name.</summary>
        byte[] encrypt( string name, byte[] info );

        ///<summary>Encrypts the bytes using a provider stored under some name.</summary>
        string encrypt( string name, string info );

        ///<summary>Creates a CryptoStream (within System.Security.Cryptography) using an ICrypto in the KeyMaster.</summary>
        Stream createCryptoStream( string name, Stream source );

        ///<summary>Encrypts a file using the default crypto provider.</summary>
        bool encryptFile( FileInfo sourceFile, FileInfo destFile );

        ///<summary>Encrypts a file using a specific crypto provider.</summary>
        bool encryptFile( string name, FileInfo sourceFile, FileInfo destFile );

        ///<summary>Decrypts a file.</summary>
        bool decryptFile( FileInfo sourceFile, FileInfo destFile );

        ///<summary>Decrypts a file.</summary>
        bool decryptFile( string name, FileInfo sourceFile, FileInfo destFile );

        ///<summary>Gets/sets a value indicating if an EncryptMacro should be expanded into a DecryptMacro or not.</summary>
        bool EncryptMacroGeneratesDecryptMacro { get; set; }

        /// <summary>
        /// True when val is in encrypted form.
        /// </summary>
        bool isValueEncrypted( string val);

        ///<summary>Developers can retrieve the object used for xml cryptography through this interface</summary>
        IX509XmlCrypto X509XmlCrypto { get; set; }
    }

    /// <summary>
    /// File-oriented crypto operations.
    /// </summary>
    public interface ICryptoManagerEx : ICrypto
    {
        /// <summary>
        /// Encrypts sourceFile into destFile.
        /// </summary>
        bool encryptFileEx(FileInfo sourceFile, FileInfo destFile);
        /// <summary>
        /// Encrypts the input and writes it to destPath.
        /// </summary>
        bool encryptFileEx(string input, string destPath);
        /// <summary>
        /// Encrypts the bytes and writes them to destPath.
        /// </summary>
        bool encryptFileEx(byte[] input, string destPath);

        /// <summary>
        /// Uses the named key container.
        /// </summary>
        bool encryptFileEx(string keyContainerName, FileInfo sourceFile, FileInfo destFile);
        /// <summary>
        /// Uses the named key container for the string input.
        /// </summary>
        bool encryptFileEx(string keyContainerName, string input, string destPath);
        /// <summary>
        /// Uses the named key container for the byte input.
        /// </summary>
        bool encryptFileEx(string keyContainerName, byte[] input, string destPath);

        /// <summary>
        /// Returns the decrypted contents of the file at sourcePath.
        /// </summary>
        string decryptFileEx(string sourcePath);
        /// <summary>
        /// Decrypts with the named key container.
        /// </summary>
        string decryptFileEx(string keyContainerName, string sourcePath);
    }
}
