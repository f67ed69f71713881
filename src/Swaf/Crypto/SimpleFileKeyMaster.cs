using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Collections;
using System.Threading;

using Swaf.Logging;
using Swaf.Resource;
using Swaf.Container;

namespace Swaf.Crypto
{
	/// <summary>
	/// This class keeps encryption keys in a key file at the location
	/// specified by app parameters, or defaulting to <code>SK.dat</code>.  
	/// </summary>
	/// <remarks>
	/// This class is for testing purposes only, as the private keys may be stored
	/// in readable form.  
	/// 
	/// <para>
	/// The key file can be located based on the following magic parameters:
	/// <list type="table">
	/// <item>
	/// <term>$KeyFileName$</term> 
	/// <description>The name of the file that contains the keys.</description>
	/// </item>
	/// <item>
	/// <term>$KeyFileLocation$</term> 
	/// <description>The directory location for the key file.  If unspecified
	/// then <code>Directory.GetCurrentDirectory()</code> is used.</description>
	/// </item>
	/// </list>
	/// </para>
	/// 
	///  <para>
	///  If the UseRandomKeys magic parameter is set to True, a key requested
	///  with an empty name is picked at random from the loaded keys.
	///  </para>
	/// </remarks>
	public class SimpleFileKeyMaster : BaseKeyMaster
	{
		private const string KEY_FILE_MACRO = "$KeyFileName$";
		private const string KEY_FILE_LOCATION_MACRO = "$KeyFileLocation$";
		private const string KEY_CONTAINER_NAME = "$KeyContainerName$";
		private const string USE_RANDOM_KEYS = "$UseRandomKeys$";
		private string m_strUseRandomKeys = USE_RANDOM_KEYS;
		private object[] m_randomKeys;

		/// <summary>
		/// Gets and sets whether we get keys back randomly or by name.
		/// </summary>
		public bool UseRandomKeys
		{
			get
			{
				if (m_strUseRandomKeys.Equals(USE_RANDOM_KEYS))
				{
					m_strUseRandomKeys = Application.currentApp.resMgr.resolve(USE_RANDOM_KEYS);
				}

				if (! m_strUseRandomKeys.Equals(USE_RANDOM_KEYS))
				{
					m_useRandomKeys = Convert.ToBoolean(m_strUseRandomKeys);
				}
				else
				{
					m_useRandomKeys = false;
				}

				return m_useRandomKeys;
			}
			set
			{
				m_useRandomKeys = value;
			}
		}

		/// <summary>
		/// The name of the file that will be used to save the keys.
		/// </summary>
		protected static string s_defKeyFileName = "SK.dat";

		/// <summary>
		/// A hashtable of currently loaded/generated keys.
		/// </summary>
		protected System.Collections.IDictionary m_keys = new Hashtable();

		/// <summary>
		/// The place where we're currently storing the keys.  Defaults 
		/// initially to the current directory.
		/// </summary>
		protected string m_persistFileName	= s_defKeyFileName;

		/// <summary>
		/// The encrypted .enc file where we're currently storing the keys.
		/// </summary>
		protected string m_encryptedPersistFileName	= string.Empty;

		/// <summary>
		/// Whether keys are handed out randomly instead of by name.
		/// </summary>
		protected bool m_useRandomKeys = false;

		private string m_containerName = "AlronexKeyContainer";

		/// <summary>
		/// A Random instance for determining which key number we should use
		/// if we're getting keys from a standard key set.
		/// </summary>
		private Random m_rand = new Random();

		/// <summary>
		/// Resolves the key file location from the app parameters and loads the keys.
		/// </summary>
		public SimpleFileKeyMaster() : base() 
		{
			IApplication app = Application.currentApp;
			string fileAndPath, fileName, fileLocation, containerName;

			fileName = app.resMgr.resolve(KEY_FILE_MACRO);
			fileLocation =  app.resMgr.resolve(KEY_FILE_LOCATION_MACRO);
			containerName = app.resMgr.resolve(KEY_CONTAINER_NAME);
			m_strUseRandomKeys = app.resMgr.resolve(USE_RANDOM_KEYS);

			if (fileName.Equals(KEY_FILE_MACRO))
				fileName = m_persistFileName;

			if (fileLocation.Equals(KEY_FILE_LOCATION_MACRO))
				fileLocation = Directory.GetCurrentDirectory();

			if (!fileLocation.EndsWith("\\"))
				fileLocation += "\\";

		
			if (fileLocation.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
				fileLocation = fileLocation.Substring("file://".Length);


			if (containerName != KEY_CONTAINER_NAME)
				m_containerName = containerName;

			m_persistFileName = fileLocation.ToLower() + fileName.ToLower();

			if (!m_persistFileName.EndsWith(".enc"))
			{
				if (Path.HasExtension(m_persistFileName))
					m_encryptedPersistFileName = Path.ChangeExtension(m_persistFileName, "enc");
				else
					m_encryptedPersistFileName = m_persistFileName + ".enc";
			}
			else
				m_encryptedPersistFileName = m_persistFileName;


			// Initialize configurable objects.
			readKeys();
		}

		/// <summary>
		/// Return the public key list.
		/// </summary>
		public override System.Collections.IDictionary Keys
		{
			get	
			{ 
				return new ReadOnlyDictionary(m_keys); 
			}
		}

		/// <summary>
		/// Remove the saved KeyInfo 
		/// </summary>
		/// <param name="name">name of the key to remove.</param>
		/// <param name="persist">Whether to write the key file afterwards</param>
		public override void removeKeyInfo(string name, bool persist)
		{
			if (m_keys.Contains(name))
				m_keys.Remove(name);

			if(UseRandomKeys)
			{
				m_randomKeys = new Object[m_keys.Count];
				m_keys.CopyTo(m_randomKeys,0);
			}

			if (persist)
				writeKeys();
		}

		/// <summary>
		/// Get the KeyInfo.
		/// </summary>
		/// <param name="name">name of the key to retrieve</param>
		/// <returns>The KeyInfo that we created to the caller</returns>
		public override IKeyInfo getKeyInfo(string name)
		{
			if(UseRandomKeys && name.Length <= 0)
			{
				int i = m_rand.Next(m_keys.Count);
				return (IKeyInfo) ((DictionaryEntry) m_randomKeys[i]).Value;
			}
			else
			{
				return (IKeyInfo) m_keys[name];
			}
		}

		/// <summary>
		/// Generate a key, retrieve it, and store it.
		/// </summary>
		/// <param name="name">The name to store this key under.</param>
		/// <param name="type">The type of key to generate.Must correspond
		/// to a type registered with the factory.</param>
		/// <param name="persist">Whether to write the key file afterwards.</param>
		public override void generateKeyInfo(string name, string type, bool persist)
		{
			ICryptoHandler handler = getHandler(type);
			if (handler != null)
				m_keys[name] = new KeyInfo(name, type, handler.generateKey(), persist);

			if(UseRandomKeys)
			{
				m_randomKeys = new Object[m_keys.Count];
				m_keys.CopyTo(m_randomKeys,0);
			}

			if (persist)
				writeKeys();
		}

		public override void generateKeyInfo(string name, string type, int numRandomKeys, bool persist)
		{
			if (UseRandomKeys)
			{
				ICryptoHandler handler = getHandler(type);
				if (handler != null)
				{
					for(int i = 0; i <= numRandomKeys; i++)
					{
						string extendedname = Convert.ToBase64String(Encoding.UTF8.GetBytes(name + "_" +  i));
						m_keys[extendedname] = 
							new KeyInfo(extendedname, type, handler.generateKey(), persist);
					}
			
					m_randomKeys = new Object[m_keys.Count];
					m_keys.CopyTo(m_randomKeys,0);

					if (persist)
						writeKeys();
				}
			}
			else
				generateKeyInfo(name, type, persist); 
		}


		/// <summary>
		/// Write the keys to the persistent file.
		/// </summary>
		protected void writeKeys()
		{
			System.Threading.Monitor.Enter(this);
			try
			{
				// Use a fixed size string stream, since this outputs base64 strings.
				// We want to avoid endless resizing.
				StringStream ss = new StringStream(m_keys.Count * 1000);
				foreach (DictionaryEntry de in m_keys)
				{
					KeyInfo info = (KeyInfo)de.Value;
					if (info.Persist)
					{
						// Save the short name and the key type name.
						ss.writeString(info.Name);
						ss.writeString(info.Type);

						// Save the number of byte arrays.
						ss.writeInt(info.Key.Length);

						// Iterate over the byte arrays, converting to base64 string.
						foreach (byte[] bytes in info.Key)
							ss.writeString(Convert.ToBase64String(bytes));					
					}
				}


				//encrypt and store
				if(File.Exists(m_encryptedPersistFileName))
				{
					CryptoManager cm =
						new CryptoManager(Application.currentApp);

					cm.encryptFileEx(ss.ToString(), m_encryptedPersistFileName);
				}
				else
				{
					//always clear the read-only attribute first.
					if (File.Exists(m_persistFileName))
						File.SetAttributes(m_persistFileName, FileAttributes.Normal);

					StreamWriter sw = File.CreateText(m_persistFileName);
					sw.Write(ss.ToString());
					sw.Close();
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(this);
			}
		}
	

		/// <summary>
		/// Read the (possibly existing) keys from the existing file.
		/// </summary>
		protected void readKeys()
		{
			try
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					IApplication app = Application.currentApp;

					StringStream ss = null;

					if (!Cmn.IsEmpty(app.resMgr.getMacro("RootRezNamespace")))
					{
						string resourceName = app.resMgr.getMacro("RootRezNamespace") + s_defKeyFileName;
						if (AssRez.Instance.rezExist(resourceName))
						{
							using (TextReader rdr = new StreamReader(AssRez.Instance.getResource(resourceName)))
							{
								string strContent = rdr.ReadToEnd();
								ss = new StringStream(strContent);
							}
						}
					}
					if (ss == null)
					{

						// Initialize from the encrypted key file.
						if(File.Exists(m_encryptedPersistFileName))
						{
							ICryptoManagerEx cryptoObj =
								Application.currentApp.appData["sysObjs-Crypto"] as ICryptoManagerEx;

							if (cryptoObj == null)
							{
								cryptoObj = new CryptoManager(Application.currentApp);
							}

							ss = new StringStream(cryptoObj.decryptFileEx(m_encryptedPersistFileName));
						}
						else if (File.Exists(m_persistFileName)) // Initialize from the key file.
						{
							FileInfo fi = new FileInfo(m_persistFileName);

							Application.currentApp.Log.println(
								99998,
								"--> SimpleFileKeyMaster.readKeys -->Opening file {0} (Exists = {1}, Path={2})...",
								m_persistFileName,
								fi.Exists,
								fi.FullName);

							StreamReader sr = fi.OpenText();

							Application.currentApp.Log.println(
								99998,
								"--> SimpleFileKeyMaster.readKeys -->Opened file {0} ...",
								m_persistFileName);

							ss = new StringStream(sr.ReadToEnd());
							sr.Close();
						}
					}

					while (ss != null && !ss.eof)
					{
						// Get the short name of the key
						string name = ss.readString();

						// Get the type stored, which we can use to create the crypto objects.
						string type = ss.readString();

						// Read the number of byte arrays that make up the key.
						Object[] aKeys = new Object[ss.readInt()];

						for (int i = 0; i < aKeys.Length; i++)
							aKeys[i] = Convert.FromBase64String(ss.readString());

						// Create KeyInfo and store it in the legend.
						KeyInfo ki = new KeyInfo(name, type, aKeys, true);
						m_keys[ki.Name] = ki;
					}

					m_randomKeys = new Object[m_keys.Count];
					m_keys.CopyTo(m_randomKeys,0);
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
				Application.currentApp.Log.println(
					99998,
					"Successfully read contents of SimpleKeys.dat.  Read in {0} keys.", m_keys.Count);
			}
			catch (Exception e)
			{
				Application.currentApp.Log.println("Exception reading SimpleFileKeyMaster.dat. {0}", e.ToString());
				throw new BaseException(String.Format("Exception reading SimpleFileKeyMaster.dat: {0}", m_persistFileName), e);
			}
		}
	}
}
