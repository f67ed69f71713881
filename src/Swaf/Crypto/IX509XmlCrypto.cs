using System.Xml;
using System.Collections.Generic;

namespace Swaf.Crypto
{
    /// <summary>
    /// XML encryption and decryption with X.509 certificates.
    /// </summary>
    public interface IX509XmlCrypto
    {
        ///<summary>
        /// Gets an Dictionary of Certificates stored within the Certificate store with certificate name as the key and Certificate Info as the value.
        /// </summary>
        IDictionary<string, ICertificateInfo> Certificates { get; }

        /// <summary>
        /// Encrypts the element of a provided Certificate Name or Subject using the public key.  Returns an XML string encrypted XML element as string.
        /// 
        /// </summary>
        /// <param name="certNameOrSubject">return a string containing the Xml encrypted element.  Ex. element==<Credit-Card><Number>4444444444444444</Number></CreditCard> encrypted element==<EncryptedData>..</EncryptedData></param>
        /// <param name="element">a string value containing the string of the object to be encrypted after it has been converted to string, element value format==<Credit-Card><Number>4444444444444444</Number></CreditCard></param>
        /// <returns>string</returns>
        string Encrypt(string certNameOrSubject, string elementName, string clearElementString);

        /// <summary>
        /// Encrypts an element using a provided Certificate using the public key.  Returns an encrypted xml element.
        /// </summary>
        /// <param name="certNameOrSubject">return a EncryptedData</param>
        /// <param name="element">a string value containing the string of the object to be encrypted after it has been converted to string, element value format==<Credit-Card><Number>4444444444444444</Number></CreditCard></param>
        void Encrypt(string certNameOrSubject, XmlTextWriter writer, string elementName, string clearElementString);

        /// <summary>
        /// Encrypts an element using a provided Certificate using the public key.  Returns an encrypted xml element.
        /// </summary>
        /// <param name="certNameOrSubject">return a EncryptedData</param>
        /// <param name="element">a string value containing the string of the object to be encrypted after it has been converted to string, element value format==<Credit-Card><Number>4444444444444444</Number></CreditCard></param>
        void Encrypt(string certNameOrSubject, string elementName, string clearElementString, out XmlElement encXmlElement);

        /// <summary>
        /// Encrypts an element using a provided Certificate using the public key.  Returns an encrypted xml element.
        /// </summary>
        /// <param name="certNameOrSubject">return a XmlElement of encrypted XML</param>
        /// <param name="element">a XmlElement containing the XML to be encrypted</param>
        XmlElement Encrypt(string certNameOrSubject, XmlElement element);

        /// <summary>
        /// Decrypts an element using a provided certificate using the public key.  Returns a string containing decrypted element.
        /// </summary>
        /// <param name="encryptedElementString">a string value containing the encrypted element to decrypt.  Ex. <EncryptedData>......</EncryptedData></param>
        string Decrypt(string encryptedElementString);

        /// <summary>
        /// Decrypts the specified document with cert.
        /// </summary>
        /// <param name="docWithEncryptedData">XmlDocument with encrypted XML data.</param>
        void Decrypt(XmlDocument docWithEncryptedData);
    }
}
