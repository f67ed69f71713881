using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace Swaf.Crypto
{
	/// <summary>
	/// Crypto with named keys held by KeyMaster; the overloads without a name use DefaultKey.
	/// </summary>
	public interface ICryptoManager : ICrypto
	{
		IKeyMaster KeyMaster {get;}
		String DefaultKey { get; set; }
		byte[] decrypt( string name, byte[] info );
		string decrypt( string name, string info );
		byte[] encrypt( string name, byte[] info );
		string encrypt( string name, string info );
		Stream createCryptoStream( string name, Stream source );
		/// <summary>
		/// Returns a success flag instead of throwing.
		/// </summary>
		bool encryptFile( FileInfo sourceFile, FileInfo destFile );
		bool encryptFile(string name, FileInfo sourceFile, FileInfo destFile);
		bool decryptFile( FileInfo sourceFile, FileInfo destFile );
		bool decryptFile(string name, FileInfo sourceFile, FileInfo destFile);
		bool EncryptMacroGeneratesDecryptMacro{get;set;}


		/// <summary>
		/// Lets callers skip decrypting values that are plain text.
		/// </summary>
		bool isValueEncrypted( string val );

		IX509XmlCrypto X509XmlCrypto { get; set; }
	}

	/// <summary>
	/// Hybrid file encryption: AES with a session key, then RSA on that key.
	/// </summary>
	public interface ICryptoManagerEx : ICrypto
	{
		/// <summary>
		/// This first AES encrypts the file using a session key, then
		/// encrypts th session key using RSA and embeds it as an element in the
		/// output stream. The unencrypted file is deleted. The FileInfo.Exists
		/// property needs to be refreshed (wanted to keep down dependencies).
		/// </summary>
		bool encryptFileEx(FileInfo sourceFile, FileInfo destFile);

		/// <summary>
		/// Encrypts the given text or bytes and writes the result to destPath.
		/// </summary>
		bool encryptFileEx(string input, string destPath);
		bool encryptFileEx(byte[] input, string destPath);



		/// <summary>
		/// Same as the FileInfo version with the exception that the session key
		/// are encrypted using the corresponding RSAKeyModuleInfo in a keycontainer of
		/// the name specified
		/// </summary>
		bool encryptFileEx(string keyContainerName, FileInfo sourceFile, FileInfo destFile);

		bool encryptFileEx(string keyContainerName, string input, string destPath);
		bool encryptFileEx(string keyContainerName, byte[] input, string destPath);

		string decryptFileEx( string sourcePath );
		/// <summary>
		/// Returns the decrypted content as a string.
		/// </summary>
		string decryptFileEx( string keyContainerName, string sourcePath );
	}

	public interface IKeyInfo
	{
		string Name { get; }
		string Type { get; }
		/// <summary>
		/// Key material as an array, since a key may have several parts.
		/// </summary>
		object [] Key { get; }
	}

	public interface IKeyMaster
	{
		IDictionary Keys { get; }
		IKeyInfo getKeyInfo(string name);
		/// <summary>
		/// persist also writes the change to the key store.
		/// </summary>
		void removeKeyInfo(string name, bool persist);
		void generateKeyInfo(string name, string type, bool persist);
		/// <summary>
		/// numRandomKeys sets how many random key values are generated.
		/// </summary>
		void generateKeyInfo(string name, string type, int numRandomKeys, bool persist);
	}



	public interface IX509XmlCrypto 
	{
		/// <summary>
		/// Certificates keyed by name for XML encryption.
		/// </summary>
		IDictionary<string, ICertificateInfo> Certificates { get; }
		/// <summary>
		/// certNameOrSubject matches a certificate by name or subject.
		/// </summary>
		string Encrypt(string certNameOrSubject, string elementName, string clearElementString);
		void Encrypt(string certNameOrSubject, System.Xml.XmlTextWriter writer, string elementName, string clearElementString);
		void Encrypt(string certNameOrSubject, string elementName, string clearElementString, out System.Xml.XmlElement encXmlElement);
		System.Xml.XmlElement Encrypt(string certNameOrSubject, System.Xml.XmlElement element);
		string Decrypt(string encryptedElementString);
		/// <summary>
		/// Decrypts the encrypted elements inside the document.
		/// </summary>
		void Decrypt(System.Xml.XmlDocument docWithEncryptedData);
	}
}
