using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

using Swaf.Container;
using Swaf.Config;
using Swaf.Logging;


namespace Swaf.Crypto
{
  	/// <summary>
	/// CryptoManager is the client entry to the CryptoSwaf. In SWAF the CryptoManager is registered
	/// with the IApplication supplied methods to obtain the ICryptoManager and IKeyMaster. For non IApplication supplied clients
	/// of this crypto package it is possible to instantiate up a CryptoManager that is configured
	/// from appropriate xml configuration documents.
	/// </summary>
  	public class CryptoManager : ICryptoManager, ICryptoManagerEx, ICrypto, IConfigPartner
  	{
        // static fields used for the DataProtectionScope encryption extension
        private static byte[] s_additionalEntropy = new byte[]{0x00, 0x00, 0x00, 0x00, 0x00} ;

        /// <summary>
        /// Encrypted data is written with this prefix and read back by it. Changing either marker
        /// makes existing tagged data unreadable.
        /// </summary>
        private const string BEGIN_IDENTIFIER = "KINFO-->" ;
        private const string END_IDENTIFIER   = "<--KINFO" ;
        private const string USE_RANDOM_KEYS  = "$UseRandomKeys$";

        /// <summary>
        /// Specifies the method with which to encrypt data with the new DataProtectionScope method.
        /// </summary>
        protected static readonly DataProtectionScope
            s_defaultDataProtectionScope = DataProtectionScope.LocalMachine;

        /// <summary>
        /// Specifies the location of the DataProtectionScope lookup macro in the application
        /// configuration file. This was either a magic string or a config file element.
        /// The macro is used if no config file element is specified.
        /// </summary>
        protected static readonly string
            DataProtectedScopeMacro = "$CryptoDataProtectionScope$";

        // Property used to specify whether encrypting plain text will cause it to be
        // expanded to include the <KINFO>keyname<INFO> prefix
        //
        protected internal static Boolean EncryptMacroGenDecrypt = false;

        protected string               m_keyClass ;
        protected BaseKeyMaster        m_keys ;

        protected IX509XmlCrypto m_x509Crypto = null ;

        /// <summary>
        /// Empty until the defaultKey attribute of &lt;Cryptography&gt; is handled.
        /// </summary>
        protected string               m_defaultKeyName = "" ;
        protected FlexiMap             m_activeCryptoSessions = new FlexiMap() ;
        protected bool                 m_useRandomKeys = false ;

        /// <summary>
        /// Create a new instance of the CryptoManager given an IApplication instance
        /// </summary>
        /// <param name="app"></param>
        public CryptoManager(IApplication app)
        {
        }

        /// <summary>
        /// The X509XMLCrypto object is the performer of standard
        /// XML encryption performed by this library. Configurable via the xml configuration
        /// this cache value dictates the algorithms with which to encrypt xml content.
        /// </summary>
        public IX509XmlCrypto X509XmlCrypto
        {
            get { return this.m_x509Crypto; }
            set { this.m_x509Crypto = value; }
        }


        /// <summary>
        /// Retrieves the value for the configuration specified DataProtectionScope
        /// </summary>
        protected DataProtectionScope DataProtectionScope
        {
            // Resolved on every access. An unresolved macro comes back as itself, which the
            // case-insensitive compare detects.
            get
            {
                DataProtectionScope dataProtectionScope = s_defaultDataProtectionScope;

                // resolve the macro string into the value of the <DataProtectionScope> element
                //
                string  sDataProtectionScope = Application.currentApp.resMgr.resolve(DataProtectedScopeMacro);
                if (string.Compare(sDataProtectionScope, DataProtectedScopeMacro, true) != 0)
                {
                    // if the macro was actually expanded into a value, use that value as the DataProtectionScope value
                    try
                    {
                        // Parsed case-insensitively, so "currentuser" gives CurrentUser. An
                        // unparseable value keeps LocalMachine.
                        dataProtectionScope = (DataProtectionScope)Enum.Parse(
                            typeof(DataProtectionScope), sDataProtectionScope, true);
                    }
                    catch (Exception)
                    {
                        // if the value that was configured is invalid, then dataProtectionScope will remain default scope
                    }
                }
                return dataProtectionScope;
            }
        }

        /// <summary>
        /// The IKeyMaster object is the entry point for client configuration of our
        /// IKeys. The key master is not configured as a pluggable entity but as a fixed entity.
        /// It is intented that the key master can hook into what ever limited verification data it
        /// needs to work. In some applications we use a simple keymaster that just
        /// stores the keys in our 64bit string format. Don't expect security with this
        /// hard coded format, it is simply for client cnvenience.
        /// </summary>
        public IKeyMaster KeyMaster
        {
            get
            {
                return m_keys ;
            }
        }

        /// <summary>
        /// The property sets the key used for encrypting and decrypting information.
        /// </summary>
        public string DefaultKey
        {
            get
            {
                return m_defaultKeyName ;
            }
            set
            {
                m_defaultKeyName = value ;
            }
        }

        /// <summary>
        /// This value is true when a key should be selected randomly from the key set
        ///  and false when the
        /// default key for encryption should be used.
        /// </summary>
        public bool UseRandomKeys
        {
            get
            {
                return m_useRandomKeys ;
            }
            set
            {
                m_useRandomKeys = value ;
            }
        }


        /// <summary>
        /// Only the class name is kept here; checkConfigStatus creates the instance.
        /// </summary>
        internal void setKeyMaster(string km)
        {
            m_keyClass = km ;
        }

        /// <summary>
        /// Resolves the key, picks the handler for its type and starts a session. The result is
        /// stored under keyName, replacing any entry already there. m_keys must have been created
        /// by checkConfigStatus first.
        /// </summary>
        protected ICrypto addActiveSession(string keyName)
        {
            IKeyInfo keyInfo = m_keys.getKeyInfo(keyName) ;
            ICryptoHandler handler = m_keys.getHandler(keyInfo.Type) ;
            ICrypto crypto = handler.startCryptoSession(keyInfo.Key) ;
            this.m_activeCryptoSessions[keyName] = crypto ;

            return crypto ;
        }

        /// <summary>
        /// Decrypts the given binary block (using the default key)
        /// </summary>
        /// <param name="info">encrypted byte[], with prefix <kinfo-->keyname<--kinfo> that indicates key to use</param>
        /// <returns>decrypted byte[] of info from inputStream</returns>
        public byte[] decrypt(byte[] info)
        {
            return decrypt(m_defaultKeyName,info);
        }


        /// <summary>
        /// Decrypts the given binary block
        /// </summary>
        /// <param name="name">inputStream to encrypt</param>
        /// <param name="info">encrypted byte[], with prefix <kinfo-->keyname<--kinfo> below that indicates key to use</param>
        /// <returns>decrypted byte[] of info from inputStream</returns>
        public byte[] decrypt(string name, byte[] info)
        {
            byte[] output        = info ;
            string keyName       = name ;
            // The whole block is decoded as UTF-8 only to find the prefix. The byte length to
            // strip is recomputed from the key name, so the offset is in bytes, not characters.
            string inputToString = Encoding.UTF8.GetString(info) ;
            int    keyMarker     = inputToString.IndexOf(END_IDENTIFIER) ;
            // The text before the marker is assumed to start with BEGIN_IDENTIFIER. Input without
            // the marker is decrypted whole with the caller's key name.
            if (keyMarker > 0)
            {
                // get the key, note that it is terminated with <--kinfo
                keyName = inputToString.Substring(0,keyMarker) ;  // i.e. we have <kinfo-->keyname
                keyName = keyName.Substring(BEGIN_IDENTIFIER.Length);

                byte[] kinfoPrologBytes = Encoding.UTF8.GetBytes(BEGIN_IDENTIFIER + keyName + END_IDENTIFIER) ;
                // Example: key "k1" gives the prefix "KINFO-->k1<--KINFO", which is 8 + 2 + 8 = 18
                // bytes, so a 50-byte input leaves 32 bytes of ciphertext.
                output                  = new byte[info.Length - kinfoPrologBytes.Length] ;
                Buffer.BlockCopy(info,kinfoPrologBytes.Length,output,0,output.Length) ;
            }
            else
            {
                // ignore without logging, we just weren't given a properly prefixed string
            }

            // Sessions are cached per key name and built on first use. The decrypt paths key the
            // cache by the name found in the prefix, or by the given name.
            ICrypto activeSession = (ICrypto) m_activeCryptoSessions[keyName] ;
            if (activeSession == null)
            {
                activeSession = addActiveSession(keyName) ;
            }

            return activeSession.decrypt(output) ;
        }

        /// <summary>
        /// Decrypts the given binary block
        /// </summary>
        /// <param name="info">encrypted string, with prefix &lt;kinfo--&gt;keyname&lt;--kinfo&gt; that indicates key to use</param>
        /// <returns>decrypted string, or clear text if input wasn't decryptable</returns>
        public string decrypt(string info)
        {
            return decrypt(m_defaultKeyName,info) ;
        }


        /// <summary>
        /// Decrypts the given string (using keyName as key if not otherwise specified)
        /// </summary>
        /// <param name="name">default key to use if input is not properly set to specify some other key</param>
        /// <param name="info">encrypted data, with prefix in &lt;kinfo--&gt; that specifies key to use instead of default</param>
        /// <returns></returns>
        public string decrypt(string name, string info)
        {
            string  output        = info ;
            string  keyName       = name ;
            // Example: "KINFO-->k1<--KINFOabc" has the marker at 10, giving the key "k1" and the
            // ciphertext "abc" from index 18.
            int     keyMarker     = info.IndexOf(END_IDENTIFIER) ;
            if (keyMarker > 0)
            {
                // get the key, note that it is terminated with <--kinfo
                keyName = output.Substring(0,keyMarker) ;  // i.e. we have <kinfo-->keyname
                keyName = keyName.Substring(BEGIN_IDENTIFIER.Length);

                output  = info.Substring(keyMarker + END_IDENTIFIER.Length) ;
            }
            else
            {
                // ignore without logging, we just weren't given a properly prefixed string
            }

            ICrypto activeSession = (ICrypto) m_activeCryptoSessions[keyName] ;
            if (activeSession == null)
            {
                activeSession = addActiveSession(keyName) ;
            }

            return activeSession.decrypt(output) ;
        }


        /// <summary>
        /// Encrypts the given string with the default key
        /// </summary>
        /// <param name="info">string to encrypt</param>
        /// <returns>encrypted string with <kinfo--> lead in that specifies</returns>
        public string encrypt(string info)
        {
            return encrypt(m_defaultKeyName,info) ;
        }


        /// <summary>
        /// Encrypts the given string with the keyName key
        /// </summary>
        /// <param name="name">key to use to encrypt</param>
        /// <param name="info">string to encrypt</param>
        /// <returns>encrypted string with &lt;kinfo--&gt; that identifies key used to encrypt contents</returns>
        public string encrypt(string name, string info)
        {
            string  keyName = String.Empty;
            // The prefix records keyInfo.Name rather than the requested name, so decrypt later
            // finds the key under the name the key master reports.
            IKeyInfo keyInfo = KeyMaster.getKeyInfo(name) ;
            if (keyInfo != null)
            {
                keyName = keyInfo.Name ;
            }
            else
            {
                throw new CryptoException("Unable to locate key for encryption") ;
            }

            ICrypto activeSession = (ICrypto) m_activeCryptoSessions[keyName] ;
            if (activeSession == null)
            {
                activeSession = addActiveSession(keyName) ;
            }

            string retVal = activeSession.encrypt(info) ;
            // The key name goes in front of the ciphertext in plain text. decrypt reads it from
            // there, and isValueEncrypted tests for it.
            retVal = BEGIN_IDENTIFIER + keyName + END_IDENTIFIER + retVal ;
            return retVal ;
        }


        /// <summary>
        /// Encrypts the given byte[] with the default key
        /// </summary>
        /// <param name="info">byte[] to encrypt</param>
        /// <returns>encrypted byte[] that will be prefixed with <kinfo-->keyname<--kinfo> that  identifies the key used to encrypt the data</returns>
        public byte[] encrypt(byte[] info)
        {
            return encrypt(m_defaultKeyName,info) ;
        }


        /// <summary>
        /// Encrypts the given byte[] with the specific key
        /// </summary>
        /// <param name="name">name of key to use for crypting</param>
        /// <param name="info">byte[] to encrypt</param>
        /// <returns>encrypted byte[] that will be prefixed with <kinfo-->keyname<--kinfo> that identifies the key used to encrypt the data</returns>
        public byte[] encrypt(string name, byte[] info)
        {
            string  keyName = String.Empty;
            IKeyInfo keyInfo = KeyMaster.getKeyInfo(name) ;
            if (keyInfo != null)
            {
                keyName = keyInfo.Name ;
            }
            else
            {
                throw new CryptoException("Unable to locate key for encryption") ;
            }

            ICrypto activeSession = (ICrypto) m_activeCryptoSessions[keyName] ;
            if (activeSession == null)
            {
                activeSession = addActiveSession(keyName) ;
            }

            byte[] output               = activeSession.encrypt(info) ;
            // The byte layout is the UTF-8 prefix followed by the ciphertext. decrypt(string,
            // byte[]) strips exactly this many bytes.
            byte[] kinfoPrologBytes     = Encoding.UTF8.GetBytes(BEGIN_IDENTIFIER + keyName + END_IDENTIFIER) ;
            byte[] retVal               = new byte[kinfoPrologBytes.Length + output.Length] ;
            Buffer.BlockCopy(kinfoPrologBytes,0,retVal,0,kinfoPrologBytes.Length) ;
            Buffer.BlockCopy(output,0,retVal,kinfoPrologBytes.Length,output.Length) ;
            return retVal ;
        }


        /// <summary>
        /// Creates a Stream which performs crypting (derived from CryptoStream that perform the actual encrypt/decrypt operations. The
        /// stream will write crypted output to the given stream.
        /// </summary>
        /// <param name="source">output stream that should store the crypted data</param>
        public Stream createCryptoStream(Stream source)
        {
            return createCryptoStream(m_defaultKeyName,source) ;
        }

        /// <summary>
        /// Creates a Stream which performs crypting (derived from CryptoStream that perform the actual encrypt/decrypt operations. The
        /// stream will write crypted output to the given stream.
        /// </summary>
        /// <param name="name">which key to use</param>
        /// <param name="source">output stream that should store the crypted data</param>
        public Stream createCryptoStream(string name, Stream source)
        {
            // Unlike encrypt, the name is used as given, without resolving it through the key
            // master.
            ICrypto activeSession = (ICrypto) m_activeCryptoSessions[name] ;

            if (activeSession == null)
                activeSession = addActiveSession(name) ;

            return activeSession.createCryptoStream(source) ;
        }


        /// <summary>
        /// Encrypt the contents of the given file and save output to
        /// destination file
        /// </summary>
        /// <param name="sourceFile">FileInfo of file to read</param>
        /// <param name="destFile">FileInfo of destination file</param>
        public bool encryptFile(FileInfo sourceFile, FileInfo destFile)
        {
            return encryptFile(m_defaultKeyName,sourceFile,destFile) ;
        }


        /// <summary>
        /// Encrypt the contents of the given file and save output to
        /// destination file
        /// </summary>
        /// <param name="name">which key to use</param>
        /// <param name="sourceFile">FileInfo of file to read</param>
        /// <param name="destFile">FileInfo of destination file</param>
        public bool encryptFile(string name, FileInfo sourceFile, FileInfo destFile)
        {
            bool retVal = false ;

            string  keyName = String.Empty;
            IKeyInfo keyInfo = KeyMaster.getKeyInfo(name) ;
            if (keyInfo != null)
            {
                keyName = keyInfo.Name ;
            }
            else
            {
                throw new CryptoException("Unable to locate key for encryption") ;
            }

            // get the crypto session to be used for encryption
            ICrypto activeSession = (ICrypto) m_activeCryptoSessions[keyName] ;
            if (activeSession == null)
            {
                activeSession = addActiveSession(keyName) ;
            }

            if (activeSession != null)
            {
                byte[]      buffer = new byte[100] ;
                long        done   = 0 ;
                int         w ;

                FileStream  sourceStream = sourceFile.OpenRead() ;
                FileStream  destStream   = destFile.Open(FileMode.Create, FileAccess.Write) ;

                // The prolog is written straight to destStream before it is wrapped, so it stays
                // readable for decryptFile.
                byte[] kinfoPrologBytes  = Encoding.UTF8.GetBytes(BEGIN_IDENTIFIER + keyName + END_IDENTIFIER) ;
                destStream.Write(kinfoPrologBytes,0,kinfoPrologBytes.Length) ;

                // The cast requires the handler to return a CryptoStream, which FlushFinalBlock
                // below needs.
                CryptoStream cryptoStream = (CryptoStream) activeSession.createCryptoStream(destStream) ;

                long leng = sourceStream.Length ;
                // Copies in chunks of up to 100 bytes until the source length captured above has
                // been consumed.
                while (done < leng)
                {
                    w = sourceStream.Read(buffer,0,100) ;
                    cryptoStream.Write(buffer,0,w) ;
                    done += w ;
                }
                // Writes the final padded block. The crypto stream is closed before destStream.
                cryptoStream.FlushFinalBlock() ;
                cryptoStream.Close() ;
                destStream.Close() ;
                sourceStream.Close() ;

                retVal = true ;
            }

            return retVal ;
        }


        /// <summary>
        /// Decrypt the contents of the given file and save output to
        /// destination file
        /// </summary>
        /// <param name="sourceFile">FileInfo of file to read</param>
        /// <param name="destFile">FileInfo of destination file</param>
        public bool decryptFile(FileInfo sourceFile, FileInfo destFile)
        {
            return decryptFile(m_defaultKeyName,sourceFile,destFile) ;
        }


        /// <summary>
        /// Decrypt the contents of the given file and save output to
        /// destination file
        /// </summary>
        /// <param name="name">which decryption key to use (this can be override in the encrypted content</param>
        /// <param name="sourceFile">FileInfo of file to read</param>
        /// <param name="destFile">FileInfo of destination file</param>
        public bool decryptFile(string name, FileInfo sourceFile, FileInfo destFile)
        {
            string  keyName = name ;
            bool    retVal  = false ;

            // we have to peek at the source stream to be able to determine
            // which key to use for the decryption session

            // look for the occurnace of <kinfo where the keyname will follow it
            // and end with <--kinfo
            // our read of 100 byte blocks will have to handle split strings

            // open a reading stream on the source file
            FileStream  sourceStream = sourceFile.OpenRead() ;

            // read the first n bytes
            byte[] kinfoBytes  = Encoding.UTF8.GetBytes(BEGIN_IDENTIFIER) ;
            // Reads the first 8 bytes in place, over the array that held BEGIN_IDENTIFIER's
            // encoding, so the compare below sees what the file starts with.
            int readCount = sourceStream.Read(kinfoBytes,0,kinfoBytes.Length) ;

            // convert to string and test for start of kinfo prefix
            string readString = Encoding.UTF8.GetString(kinfoBytes) ;

            // The compare is case-sensitive. Only a file that starts with the prolog has its key
            // taken from the file; otherwise the caller's name is used.
            if (string.Compare(readString,BEGIN_IDENTIFIER) == 0)
            {
                // Tagged files hold the 8-byte prolog start, the key name, then the 8-byte end
                // marker. Whole 100-byte blocks are appended as text until the end marker shows
                // up; a file that ends before it is rejected. Bytes past it are ignored because
                // only the marker's position is used.
                string          sBuffer = readString ;
                byte[]          inputBytes ;
                string          inputString ;
                int             endMarker ;

                // we found the start of the kinfo prolog, read blocks toward
                // a complete prolog, i.e. <kinfo-->keyname<--kinfo
                while (true)
                {
                    inputBytes = new byte[100] ;
                    int blockRead = sourceStream.Read(inputBytes,0,100) ;
                    if (blockRead == 0)
                    {
                        sourceStream.Close() ;
                        throw new CryptoException("Encrypted file prolog is incomplete") ;
                    }
                    readCount  = readCount + blockRead ;
                    inputString = Encoding.UTF8.GetString(inputBytes) ;

                    sBuffer = sBuffer + inputString ;

                    endMarker = sBuffer.IndexOf(END_IDENTIFIER) ;
                    if (endMarker != -1)
                    {
                        // The seek uses character positions as byte offsets, which holds when the
                        // key name is one UTF-8 byte per character. Example:
                        // "KINFO-->k1<--KINFO..." gives endMarker 10, key "k1" (8 characters in,
                        // length 2), and readCount 10 + 8 = 18.
                        keyName   = sBuffer.Substring(readString.Length,endMarker - readString.Length) ;

                        // since the reads are all in even increments of 100, we can't use readCount as it
                        // probably over shoots the end by an unknown amount. We use sBuffer to find the
                        // exact character length of the key identifier, and then seek that distance + our
                        // constant END_IDENTIFIER.Length to seek the source stream to the precise position.
                        // Then readCount has to be equal to this precise seeking distance. Remember, the
                        // reading from the destination file stream will be pestered by the crypto stream in
                        // that those 100 character reads continue to create valid underlying crypto blocks.

                        readCount = endMarker + END_IDENTIFIER.Length ;
                        // The stream must sit exactly on the first ciphertext byte, because the
                        // crypto stream created below reads from this position.
                        sourceStream.Seek(readCount,SeekOrigin.Begin) ;
                        break ;
                    }
                }
            }
            else
            {
                // there was no kinfo prolog identifying the test
                // rewind back to the start of the stream
                sourceStream.Seek(0,SeekOrigin.Begin) ;
            }

            ICrypto activeSession = (ICrypto) m_activeCryptoSessions[keyName] ;
            if (activeSession == null)
            {
                activeSession = addActiveSession(keyName) ;
            }

            if (activeSession != null)
            {
                FileStream  destStream   = destFile.Open(FileMode.Create, FileAccess.Write) ;

                CryptoStream cryptoStream = (CryptoStream) activeSession.createCryptoStream(sourceStream) ;

                int     read ;
                byte[]  buffer = new byte[100] ;

                // Stops at the first read that returns 0 bytes, which is taken as the
                // end of the plaintext.
                do
                {
                    read = cryptoStream.Read(buffer,0,100) ;
                    destStream.Write(buffer,0,read) ;
                }
                while (read > 0) ;

                cryptoStream.Close() ;
                destStream.Close() ;
                sourceStream.Close() ;

                retVal = true ;
            }
            return retVal ;
        }

        /// <summary>
        /// The backing field is static, so setting this through any instance affects all of them.
        /// </summary>
        public bool EncryptMacroGeneratesDecryptMacro
        {
            get { return EncryptMacroGenDecrypt; }
            set { EncryptMacroGenDecrypt = value; }
        }

        public bool isValueEncrypted( string val )
        {
            // Only the prefix is checked, case-sensitively. Null and untagged ciphertext both give
            // false.
            return (val != null && val.StartsWith(BEGIN_IDENTIFIER)) ;
        }

        #region ICryptoManagerEx Members
        /// <summary>
        /// Encrypts the file.
        /// </summary>
        /// <param name="keyContainerName">Name of the key container.</param>
        /// <param name="sourceFile">The source file.</param>
        /// <param name="destFile">The dest file.</param>
        /// <returns></returns>
        public Boolean encryptFileEx(string keyContainerName, FileInfo sourceFile, FileInfo destFile)
        {
            // load the contents of the file into a byte array
            byte[] content = new byte[sourceFile.Length];
            FileStream fs = sourceFile.OpenRead();
            for (int i = 0; i < fs.Length; i++)
                content[i] = (byte) fs.ReadByte();

            // close the reader
            fs.Close();

            // call the byte[] version
            return encryptFileEx(keyContainerName, content, destFile.ToString());
        }

        /// <summary>
        /// Encrypts the ex.
        /// </summary>
        /// <param name="keyContainerName">Name of the key container.</param>
        /// <param name="input">The input.</param>
        /// <param name="destPath">The dest path.</param>
        /// <returns></returns>
        public Boolean encryptFileEx(string keyContainerName, string input, string destPath)
        {
            // ASCII encoding turns characters above 127 into '?'. Because decryptFileEx decodes as
            // ASCII, round trips hold only for ASCII text.
            byte[] byteInput = ASCIIEncoding.ASCII.GetBytes(input);
            return encryptFileEx(keyContainerName, byteInput, destPath);
        }

        /// <summary>
        /// Encrypts the ex.
        /// </summary>
        /// <param name="keyContainerName">Name of the key container.</param>
        /// <param name="input">The input.</param>
        /// <param name="destPath">The dest path.</param>
        /// <returns></returns>
        public Boolean encryptFileEx(string keyContainerName, byte[] input, string destPath)
        {
            // create the parameters for the asymmetric encryption provider (rsa)
            CspParameters csp = new CspParameters();

            // associate key container
            csp.KeyContainerName = keyContainerName;

            // create an asymmetric encryption provider
			#pragma warning disable 618
			RSACryptoServiceProvider rsc = new RSACryptoServiceProvider(csp);
			#pragma warning restore 618

            // create a random symmetric key to use for the file
            SymmetricAlgorithm sym = SymmetricAlgorithm.Create();

            // create a tranformer and run the input thought it
            ICryptoTransform transformer = sym.CreateEncryptor();
            // SymmetricAlgorithm.Create supplies a fresh random key and IV for each call. Only the
            // key is wrapped with RSA; the IV is stored in clear.
            byte[] output = transformer.TransformFinalBlock(input, 0, input.Length);

            // create a formatter using our asymmetric encryption provider
			#pragma warning disable 618
			RSAPKCS1KeyExchangeFormatter fmt = new RSAPKCS1KeyExchangeFormatter(rsc);
			#pragma warning restore 618

            // encrypt our random symmetric key using the asymmetric encryption provider RSA
            byte[] e_symKey = fmt.CreateKeyExchange(sym.Key);

            // the first n bytes of the data will be key length
            // so we may be compatible with other languages
            // which do not have fixed length array initialization
            byte[] encrypted = new byte[e_symKey.Length + sym.IV.Length + output.Length];

            // copy the encrypted key to the start of the array
            Buffer.BlockCopy(e_symKey, 0, encrypted, 0, e_symKey.Length);

            // copy the IV to the middle of the array
            Buffer.BlockCopy(sym.IV, 0, encrypted, e_symKey.Length, sym.IV.Length);

            // copy the encrypted content to the end of the array
            Buffer.BlockCopy(output, 0, encrypted, e_symKey.Length + sym.IV.Length, output.Length);

            // open the output file and write the bytes out
            if (File.Exists(destPath))
                File.SetAttributes(destPath, FileAttributes.Normal);
            // Attributes are reset to Normal first, so a read-only destination can be truncated by
            // FileMode.Create.
            FileStream file = new FileStream(destPath, FileMode.Create);
            file.Write(encrypted, 0, encrypted.Length);
            file.Close();

            // return true for compatibility
            return true;
        }

        public Boolean encryptFileEx(FileInfo sourceFile, FileInfo destFile)
        {
            byte[] content = new byte[sourceFile.Length];
            FileStream fs = sourceFile.OpenRead();
            for (int i = 0; i < fs.Length; i++)
                content[i] = (byte) fs.ReadByte();
            fs.Close();

            // call the byte[] version
            return encryptFileEx(content, destFile.ToString());
        }

        public Boolean encryptFileEx(string input, string destPath)
        {
            // ASCII only, matching the ASCII decoding in decryptFileEx(string).
            byte[] byteInput = ASCIIEncoding.ASCII.GetBytes(input);

            // call the byte[] version
            return encryptFileEx(byteInput, destPath);
        }

        /// <summary>
        /// DPAPI protection with the configured scope and the fixed s_additionalEntropy.
        /// decryptFileEx(string) must use the same entropy and a compatible scope to unprotect the
        /// result.
        /// </summary>
        public Boolean encryptFileEx(byte[] input, string destPath)
        {
            // Encrypt using DPAPI via the static utility provided in Microsoft.NET.
            byte[] cypherText = ProtectedData.Protect(input, s_additionalEntropy, DataProtectionScope);
            // open the output file and write the bytes out
            FileStream file = new FileStream(destPath, FileMode.Create);
            file.Write(cypherText, 0, cypherText.Length);
            file.Close();
            // return true for compatibility
            return true;
        }

        /// <summary>
        /// Decrypts the ex.
        /// </summary>
        /// <param name="keyContainerName">Name of the key container.</param>
        /// <param name="sourcePath">The source path.</param>
        /// <returns></returns>
        public String decryptFileEx(string keyContainerName, string sourcePath)
        {
            // open the input file and load the contents into the buffer
            FileStream file = new FileStream(sourcePath, FileMode.Open, FileAccess.Read);
            byte[] input = new byte[file.Length];
            for (int i = 0; i < file.Length; i++)
                input[i] = (byte) file.ReadByte();
            // close the input file
            file.Close();

            // create the parameters for the asymmetric encryption provider (rsa)
            CspParameters csp = new CspParameters();
            // associate key container name with the provider
            csp.KeyContainerName = keyContainerName;
            // make new provider
#pragma warning disable 618
            RSACryptoServiceProvider rsc = new RSACryptoServiceProvider(csp);
#pragma warning restore 618

            // create an instance of a leading symmetric algorithm (probably rijendal)
            SymmetricAlgorithm sym = SymmetricAlgorithm.Create();

            // get the encrypted symmetric key
            byte[] encryptedKey = new byte[rsc.KeySize >> 3];
            // The wrapped key's length is the RSA modulus size in bytes (KeySize >> 3). For
            // example, 2048 bits gives 256 bytes. The key container must be the one used to
            // encrypt.
            Buffer.BlockCopy(input, 0, encryptedKey, 0, encryptedKey.Length);

            // load the deformatter with our provider
#pragma warning disable 618
            RSAPKCS1KeyExchangeDeformatter fmt = new RSAPKCS1KeyExchangeDeformatter(rsc);
#pragma warning restore 618
            // decrypt the symmetric key
            byte[] p_symKey = fmt.DecryptKeyExchange(encryptedKey);

            // read the iv for the symmetric provider
            byte[] iv = new byte[sym.IV.Length];
            // The IV length comes from a fresh default SymmetricAlgorithm, so writer and reader
            // must create the same default algorithm.
            Buffer.BlockCopy(input, encryptedKey.Length, iv, 0, iv.Length);

            // create the decryptor and run the decrypted key through the decryptor
            ICryptoTransform transformer = sym.CreateDecryptor(p_symKey, iv);

            // decrypt the content at the transformer and store it
            byte[] content = transformer.TransformFinalBlock(input,
                encryptedKey.Length + iv.Length, input.Length - (encryptedKey.Length + iv.Length));

            // return the plain text value
            return ASCIIEncoding.ASCII.GetString(content);
        }

        /// <summary>
        /// Decrypts the ex.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <returns></returns>
        public String decryptFileEx(string sourcePath)
        {
            // open the input file and load the contents into the buffer
            FileStream file = new FileStream(sourcePath, FileMode.Open, FileAccess.Read);
            byte[] protectedPayload = new byte[file.Length];
            for (int i = 0; i < file.Length; i++)
                protectedPayload[i] = (byte) file.ReadByte();

            // close the input file
            file.Close();

            byte[] unprotectedPayload = null;
            // Every failure is logged and then rethrown with throw, so callers get the original
            // exception type and stack.
            try
            {
                // Decrypt using DPAPI via ProtectedData
                unprotectedPayload = ProtectedData.Unprotect(protectedPayload, s_additionalEntropy, DataProtectionScope);
            }
            catch (CryptographicException e)
            {
                Application.currentApp.Log.println("Crypto exception: {0}", e.ToString());
                // If this exception is thrown then likely the wrong entropy is attempting to be used, thus we need to
                // catch it and load it up with a new entropy.
                throw;
            }
            catch (System.PlatformNotSupportedException e)
            {
                Application.currentApp.Log.println("Crypto exception: {0}", e.ToString());
                // If this exception is surfaced then this is running on anything other than XP/2003/2008/Vista (Win32).
                throw;
            }
            catch (Exception e)
            {
                Application.currentApp.Log.println("Crypto exception: {0}", e.ToString());
                throw;
            }

            // return the plain text value
            return ASCIIEncoding.ASCII.GetString(unprotectedPayload);
        }

        #endregion


        #region IConfigPartner Members
        /// <summary>
        /// Creates the key master from the class name stored by setKeyMaster. This must run before
        /// any encrypt or decrypt, because m_keys is null until then.
        /// </summary>
        public void checkConfigStatus()
        {
            if (m_keyClass == null)
                throw new BadConfigException("No <Cryptography><KeyMaster> was properly defined for cryptography") ;

            // The explicit cast throws if the configured class is not a BaseKeyMaster.
            m_keys = (BaseKeyMaster) Cmn.callCtor(m_keyClass) ;

            if (m_keys == null)
                throw new BadConfigException("No <Cryptography><KeyMaster> was properly defined for cryptography") ;
        }

        /// <summary>
        /// Method that is called via interface to allow register stuff for config stuff
        /// </summary>
        /// <param name="config">An IConfigManger instance used for config.</param>
        public void registerForConfig(IConfigManager config)
        {
            config.registerHandler(@"...<Cryptography>"           ,new CryptoOptionsHandler(this)) ;
            config.registerHandler(@"...<Cryptography> <KeyMaster>",new CryptoKeyMasterHandler(this)) ;

            // Register to handle the 'x509 xml crypto' class name.
            config.registerHandler(@"...<X509CryptoClass>", new CryptoX509CryptoClassHandler(this));

            // Register to handle file attributes for the 'certificates' class name.
            config.registerHandler(@"...<Certificates> <Certificate>", new CryptoCertificatesHandler(this));
        }
        #endregion

        #region Private configuration handlers
        public class CryptoOptionsHandler : ConfigHandler
        {
            private CryptoManager m_mgr ;
            static protected string[] s_legalAttributes = new string[] {"defaultKey"} ;
            public CryptoOptionsHandler(CryptoManager mgr)
            {
                m_mgr = mgr ;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes) ;
                string val = configInfo.getAttribute( "defaultKey", "" ) ;
                m_mgr.DefaultKey = val ;

                // An unresolved macro returns its own text. Any other value goes to
                // Convert.ToBoolean, which accepts "true" or "false" in any case and throws on
                // anything else.
                string useRandom =  Application.currentApp.resMgr.resolve( USE_RANDOM_KEYS ) ;

                // This compare is ordinal and case-sensitive, unlike the macro check in
                // DataProtectionScope.
                if (useRandom != USE_RANDOM_KEYS )
                    m_mgr.UseRandomKeys = Convert.ToBoolean(useRandom) ;
            }
        }

        public class CryptoKeyMasterHandler : ConfigHandler
        {
            private CryptoManager m_mgr ;

            static protected string[] s_legalAttributes = new string[0] ;

            public CryptoKeyMasterHandler(CryptoManager mgr)
            {
                m_mgr = mgr ;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes) ;

                string val = configInfo.getChildText() ;
                if (val == null || val.Length == 0)
                    xmlError( configInfo.Context, "keyMaster attribute must be specified and be an appropriate class name that implement IKeyMaster") ;

                m_mgr.setKeyMaster( val ) ;
            }
        }


        public class CryptoX509CryptoClassHandler : ConfigHandler
        {
            private CryptoManager m_mgr;

            static protected string[] s_legalAttributes = new string[0];

            public CryptoX509CryptoClassHandler(CryptoManager mgr)
            {
                m_mgr = mgr;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes);

                string val = configInfo.getChildText();
                if (val == null || val.Length == 0)
                    xmlError(configInfo.Context, "X509CryptoClass element must be specified and be an appropriate class name that implement IX509Crypto");

                // With "as", a class that does not implement IX509XmlCrypto leaves X509XmlCrypto
                // null.
                m_mgr.X509XmlCrypto = Cmn.callCtor(val) as IX509XmlCrypto;
            }
        }

        public class CryptoCertificatesHandler : ConfigHandler
        {
            private CryptoManager m_mgr;

            static protected string[] s_legalAttributes = new string[] {"name", "certFilePath", "pfxFilePath", "pfxFilePwd"};

            public CryptoCertificatesHandler(CryptoManager mgr)
            {
                m_mgr = mgr;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes);

                string sName = configInfo.getAttribute("name", string.Empty);
                // A certificate without a name is only logged and otherwise ignored.
                if (sName != string.Empty)
                {
                    string sCertFile = configInfo.getAttribute("certFilePath", string.Empty);
                    string sPFXFile = configInfo.getAttribute("pfxFilePath", string.Empty);
                    string sPFXPwd = configInfo.getAttribute("pfxFilePwd", string.Empty);
                    ICertificateInfo certInfo = new CertificateInfo(
                        sName, sCertFile, sPFXFile, sPFXPwd);

                    // Certificates are kept only once X509XmlCrypto is set, so entries handled
                    // before <X509CryptoClass> are dropped.
                    if (m_mgr.X509XmlCrypto != null)
                        m_mgr.X509XmlCrypto.Certificates[certInfo.Name] = certInfo;
                }
                else
                {
                    Application.globalApp.Log.println(
                        "Specified Certificate does not have a name and can not be used.");
                }
            }
        }
        #endregion
  	}
}
