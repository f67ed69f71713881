/*
 * Keeps a user id, domain and password, each encrypted by the crypto manager taken from
 * application data "sysObjs-Crypto". Every property read decrypts the value and every write
 * encrypts it, so only encrypted text is stored in the fields.
 */
using System.Xml;

using Swaf;
using Swaf.BizObj;
using Swaf.Crypto;
using Swaf.Container;
using Swaf.Resource;
using Swaf.Security;

namespace Swaf.Security
{
	public class SecurityCredential : ISecurityCredential
	{
		ICryptoManager m_cryptoManager;
		string m_userId = "";
		string m_domain = "";
		string m_password = "";
		string m_catalogName = "";

		public SecurityCredential(XmlElement cred, string catalogName)
		{
			IResourceManager resMgr = Application.currentApp.resMgr;

			m_cryptoManager = (ICryptoManager)Application.currentApp.appData.get("sysObjs-Crypto");
			// Attribute values go through the resource manager's resolve before encryption, so the
			// value stored is the resolved text.
			m_userId = m_cryptoManager.encrypt(resMgr.resolve(cred.GetAttribute("UserId")));
			m_domain = m_cryptoManager.encrypt(resMgr.resolve(cred.GetAttribute("Domain")));
			m_password = m_cryptoManager.encrypt(resMgr.resolve(cred.GetAttribute("Password")));
			// The catalog name is stored as given, without encryption.
			m_catalogName = catalogName;
		}

		/// <summary>
		/// The domain of the UserId (windows calls this the domain).
		/// </summary>
		public string UserDomain
		{
			get { return m_cryptoManager.decrypt(m_domain); }
			set { m_domain = m_cryptoManager.encrypt(value); }
		}

		/// <summary>
		/// The user's password.
		/// </summary>
		public string Password
		{
			get { return m_cryptoManager.decrypt(m_password); }
			set { m_password = m_cryptoManager.encrypt(value); }
		}

		public string UserId
		{
			get { return m_cryptoManager.decrypt(m_userId); }
			set { m_userId = m_cryptoManager.encrypt(value); }
		}
	}
}
