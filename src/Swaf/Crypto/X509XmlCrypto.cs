/*
 * Encrypts XML elements with X509 certificates, using the System.Security.Cryptography.Xml
 * EncryptedXml support. Each Encrypt overload funnels into Encrypt(string, XmlElement): the string
 * forms first wrap clear text in a new element, and the writer form writes the resulting markup. A
 * certificate is found first among the registered Certificates entries, which are loaded from a
 * public certificate file, and otherwise by searching the Windows certificate stores for a
 * matching subject. Decrypting a whole document relies on the key information embedded in the
 * encrypted XML rather than on the registered certificates.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Diagnostics;

namespace Swaf.Crypto
{
    public class X509XmlCrypto : IX509XmlCrypto
    {
        // The certificates and keys
        IDictionary<string, ICertificateInfo> _certInfos = new Dictionary<string, ICertificateInfo>();


        public X509XmlCrypto()
        {
        }

        #region IX509XmlCrypto Members

        /// <summary>
        /// Returns the live dictionary, so entries callers add here are what FindCertificate checks
        /// before searching any certificate store.
        /// </summary>
        public IDictionary<string, ICertificateInfo> Certificates
        {
            get { return _certInfos; }
        }


        public string Encrypt(string certNameOrSubject, string elementName, string clearElementString)
        {
            XmlElement encryptedElement = null;
            Encrypt(certNameOrSubject, elementName, clearElementString, out encryptedElement);

            // The out value is always set unless Encrypt threw, in which case this line is never
            // reached.
            Debug.Assert(encryptedElement != null);
            return encryptedElement.OuterXml;
        }


        public void Encrypt(string certNameOrSubject, XmlTextWriter writer, string elementName, string clearElementString)
        {
            string xml = Encrypt(certNameOrSubject, elementName, clearElementString);

            // WriteRaw writes the markup unescaped, so the EncryptedData element lands as real XML
            // inside the writer's output.
            writer.WriteRaw(xml);
        }


        public void Encrypt(string certNameOrSubject, string elementName, string clearElementString, 
                            out XmlElement encXmlElement)
        {
            // A new document only acts as the element factory; elementName must be a legal XML
            // name, and InnerText escapes any markup characters in the clear text.
            XmlDocument doc = new XmlDocument();
            XmlElement clearElement = doc.CreateElement(elementName);
            clearElement.InnerText = clearElementString;

            encXmlElement = Encrypt(certNameOrSubject, clearElement);
        }


        public XmlElement Encrypt(string certNameOrSubject, XmlElement clearElement)
        {
            X509Certificate2 certToUse = FindCertificate(certNameOrSubject);
            if (certToUse == null)
            {
                // A missing certificate is reported as an exception here, because FindCertificate
                // returns null when nothing matches.
                throw new CryptoException(string.Format("Unable to locate registration of certificate [{0}].",
                                                        certNameOrSubject));
            }

            // Encrypt(XmlElement, X509Certificate2) encrypts the element under a generated session
            // key and encrypts that key with the certificate's public key, so only a holder of the
            // matching private key can decrypt it.
            EncryptedXml encXml = new EncryptedXml();

            // encrypt the element and all is content
            EncryptedData edElement = encXml.Encrypt(clearElement, certToUse);

            return edElement.GetXml();

        }

        public string Decrypt(string encryptedElementString)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// DecryptDocument replaces each EncryptedData element in the given document in place, so
        /// the caller's document is changed and nothing is returned.
        /// </summary>
        public void Decrypt(XmlDocument docWithEncryptedData)
        {
            EncryptedXml encXml = new EncryptedXml(docWithEncryptedData);

            // no cert needed, the xml itself identifies the certificate to use
            encXml.DecryptDocument();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The lookup key is tried first against the registered names, an exact and case-sensitive
        /// dictionary match. Failing that, it is treated as a full certificate subject and searched
        /// for in LocalMachine and then CurrentUser, across seven stores in the listed order,
        /// returning the first hit.
        /// </summary>
        protected X509Certificate2 FindCertificate(string subject)
        {
            if (this.Certificates.ContainsKey(subject))
            {
                ICertificateInfo certInfo = this.Certificates[subject];
                // Each call loads a new certificate object from the file, and only the public part
                // is needed for encryption.
                return new X509Certificate2(certInfo.PublicCertPath);
            }
            else
            {
                StoreLocation[] locs = new StoreLocation[] { StoreLocation.LocalMachine, 
                                                             StoreLocation.CurrentUser };

                StoreName[] names = new StoreName[] { StoreName.AddressBook, 
                                                      StoreName.AuthRoot, 
                                                      StoreName.CertificateAuthority, 
                                                      StoreName.My, 
                                                      StoreName.Root, 
                                                      StoreName.TrustedPeople, 
                                                      StoreName.TrustedPublisher };

                foreach (StoreLocation loc in locs)
                {
                    foreach (StoreName name in names)
                    {
                        try
                        {
                            X509Store store = new X509Store(name, loc);
                            // OpenExistingOnly makes a missing store throw instead of creating it;
                            // the catch below then moves on to the next store.
                            store.Open(OpenFlags.OpenExistingOnly);
                            try
                            {
                                X509Certificate2Enumerator enumer = store.Certificates.GetEnumerator();

                                while (enumer.MoveNext())
                                {
                                    X509Certificate2 cert2 = enumer.Current;
                                    // This is a whole-string comparison that ignores case:
                                    // "cn=web01, ou=ops" matches a subject of "CN=web01, OU=Ops",
                                    // but "CN=web01" alone does not.
                                    if (string.Compare(cert2.Subject, subject, true) == 0)
                                    {
                                        return cert2;
                                    }
                                }
                            }
                            finally
                            {
                                // The store is closed even when a match returns early from inside
                                // the loop.
                                store.Close();
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }


                // Null means no store held a matching subject; Encrypt turns this into a
                // CryptoException.
                return null;
            }
        }
        #endregion
    }
}
