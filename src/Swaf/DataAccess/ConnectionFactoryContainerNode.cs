/*
 * Acts as a catalog entry that hands out database connections. Its settings come from the child
 * elements of an XML configuration element. get returns an AdoNetConnectionItem, reusing one
 * already held by a transaction manager when possible, and otherwise building and opening a new
 * connection of the configured driver class. The transaction manager comes either from the first
 * get argument or from the business rule running on the current thread. Writes are ignored, and
 * the node reports itself as not cacheable and without XML.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for ConnectionFactoryContainerNode.
	/// </summary>
	/// 
	public class ConnectionFactoryContainerNode : Container.INameAddressSupport, IEnumerable, Container.ICatalogItem
	{
		protected string							m_driverClass;
		protected string							m_connectionInfo;
		protected string							m_uid;
		protected string							m_pwd;
		protected IList						m_hooks = new ArrayList();
		protected string							m_catalogName;
		/// <summary>
		/// Extra open attempts after the first; 0 means a single try.
		/// </summary>
		protected int							m_retryCount = 0;
		protected string m_encoding = "Unicode";
		protected	string m_expiration = null;
		protected string m_key = null;
		protected string m_searchPath = null;


		/// <summary>
		/// Only an XmlElement in extraInfo configures the node; the match itself is not read.
		/// </summary>
		public ConnectionFactoryContainerNode(Match mr, object extraInfo)
		{
			if (extraInfo != null && extraInfo is XmlElement)
			{
				XmlElement el = (XmlElement)extraInfo;
				initializeFromElement(el);
			}
		}
		public ConnectionFactoryContainerNode(XmlElement el, string catalogName)
		{
			m_catalogName = catalogName;
			initializeFromElement(el);
		}
		protected void processHooks(XmlElement el)
		{
			Debug.Assert(el.Name == "Hooks");
			IDbConnectionHook	hook;
			// Each child element names a hook type in its type attribute; one that cannot be
			// constructed is skipped, and later hooks still load.
			foreach (XmlNode hnd in el.ChildNodes)
			{
				XmlElement hel = hnd as XmlElement;
				if (hel == null)
					continue;
				try
				{
					hook = (IDbConnectionHook)Cmn.callCtor(hel.GetAttribute("type"));
					m_hooks.Add(hook);
				}
				catch (Exception)
				{
					// Hook could not be created... ignore it.
				}
			}
		}
		protected void initializeFromElement(XmlElement el)
		{
			try
			{
				XmlNodeList nodes = el.ChildNodes;
				foreach (XmlNode nd in nodes)
				{
					if (nd is XmlElement == false)
						continue;

					XmlElement nel = (XmlElement)nd;
					if (nel.Name.CompareTo("DriverClass") == 0)
						m_driverClass = nel.InnerText;
					else if (nel.Name.CompareTo("ConnectionInfo") == 0)
						m_connectionInfo = Application.globalApp.resMgr.resolve(nel.InnerText);
					else if (nel.Name.CompareTo("Uid") == 0)
						m_uid = nel.InnerText;
					else if (nel.Name.CompareTo("Pwd") == 0)
						m_pwd = nel.InnerText;
					else if (nel.Name.CompareTo("Hooks") == 0)
						processHooks(nel);
					else if (nel.Name.CompareTo("ConnectionRetryCount") == 0)
					{
						try
						{
							m_retryCount = int.Parse(nel.InnerText);
						}
						catch (Exception)
						{
							// A bad retry count is logged, and the previous value, 0 by default,
							// stays.
							Application.currentApp.Log.println(Logging.LoggingLevels.Medium, "Error parsing ConnectionRetryCount property of DbConnection.");						
						}
					}
					else if (nel.Name.CompareTo("Encoding") == 0)
					{
						m_encoding = nel.InnerText;
					}
				}
				// Only a configuration with both driver and connection info gets its {Uid} and
				// {Pwd} placeholders filled in and is resolved again. Any exception above leaves
				// the fields read so far in place.
				if (m_connectionInfo != null && m_driverClass != null)
				{
					if (m_uid != null)
						m_connectionInfo = m_connectionInfo.Replace("{Uid}", m_uid);
					if (m_pwd != null)
						m_connectionInfo = m_connectionInfo.Replace("{Pwd}", m_pwd);
					m_connectionInfo = Application.currentApp.resMgr.resolve(m_connectionInfo);
				}
			}
			catch (Cmn.ReflectionException)
			{
				// Something bad happened...
			}
			catch (Exception)
			{
				// Something bad happened...
			}
		}
		public void put(string nameAddress, object val)
		{
		}
		public void put(string nameAddress, object val, object extraInfo)
		{
		}
		public object get(string nameAddress, object oneArg)
		{
			return get(nameAddress, new object[] {oneArg});
		}
		public object get(string nameAddress)
		{
			return get(nameAddress, new object[] {});
		}
		public object get(string nameAddress, params object[] infoArgs)
		{
			BizRule.IRunningRule				currObj;
			AdoNetConnectionItem		adoItem = null;
			ITransactionManager			trans = null;
			string						transRequirementString;
			TransactionSupport			transRequirement = TransactionSupport.none;

			currObj = ((BizRule.IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule;
			// An explicit transaction manager as the first argument takes precedence, and its
			// existing connection for this connection string is reused.
			if (infoArgs != null && infoArgs.Length > 0 && infoArgs[0] is ITransactionManager)
			{
				trans = (ITransactionManager)infoArgs[0];
				adoItem = (AdoNetConnectionItem)trans.getConnection(m_connectionInfo);
			}
			// Otherwise the running rule's transaction decorator, parsed case-insensitively,
			// decides. For any value other than none, the manager is looked up on the rule under
			// "_transaction:" plus its UniqueId.
			if (adoItem == null  &&  trans == null  &&  currObj != null)
			{
				transRequirementString = currObj.decoratorValue("transaction");
				if (transRequirementString != null  &&  transRequirementString.Length > 0)
				{
					transRequirement = (TransactionSupport)Enum.Parse(typeof(TransactionSupport), transRequirementString, true);
					if (transRequirement != TransactionSupport.none)
					{
						trans = (ITransactionManager)currObj["_transaction:" + currObj.UniqueId.ToString()];
						if (trans != null)
						{
							adoItem = (AdoNetConnectionItem)trans.getConnection(m_connectionInfo);
						}
					}
				}
			}
			
			if (adoItem == null)
			{
				// Instantiate real object from driver...
				int						retryCount;
				IDbConnection			conn;
				Exception				e;

				retryCount = 0;
				conn = null;

				// Tries to open up to m_retryCount+1 times, building a new connection object on
				// each pass. With a count of 2 it tries three times and throws
				// InvalidConnectionInfoException after the third failure. A driver class that
				// cannot be constructed fails at once, without retries.
				while (retryCount <= m_retryCount)
				{
					try
					{
						conn = (IDbConnection)Cmn.callCtor(m_driverClass, new Type[] {typeof(string)}, new object[] {Application.globalApp.resMgr.resolve(m_connectionInfo)});
					}
					catch (Cmn.ReflectionException)
					{
						throw new InvalidConnectionClassException(m_driverClass, Application.globalApp.resMgr.resolve(m_catalogName));
					}

					try
					{
						if (conn != null)
						{
							conn.Open();
							break;
						}
					}
					catch (Exception exp)
					{
						e = exp;
						retryCount++;
						Application.currentApp.Trace.write(Logging.TraceLevels.Low, "Error connecting to db connection in catalog {0}. Error was {1}", m_catalogName, e.ToString());
						if (retryCount > m_retryCount)
						{
							throw new InvalidConnectionInfoException(m_connectionInfo, m_catalogName, e);
						}
					}
				}
				try
				{
					// Pass through all the hooks...
					foreach (IDbConnectionHook hk in m_hooks)
						hk.processOpen(conn);

					adoItem = new AdoNetConnectionItem(conn);

					if (trans != null)
					{
						// A transaction is begun only for requires, requiresNew or uses. When the
						// manager came from the arguments, transRequirement is still none, so the
						// connection is registered without one.
						if (transRequirement == TransactionSupport.requires 
							|| transRequirement == TransactionSupport.requiresNew 
							|| transRequirement == TransactionSupport.uses)
						{
							adoItem.beginTrans();
						}
						// Registering under the connection string is what lets later calls in the
						// same transaction find and reuse this item.
						trans.addConnection(m_connectionInfo, adoItem);
						// mark as close on force close...
						adoItem.closeOnForceClose();
					}
				}
				catch (Exception exp2)
				{
					e = exp2;
					conn.Close();
					throw new InvalidConnectionInfoException(m_connectionInfo, m_catalogName,e);
				}
			}
			else
				adoItem.addRef();
			// Retry count and encoding are copied onto the item on every call, whether it is new
			// or reused.
			adoItem.retryCount = m_retryCount;
			adoItem.encoding = m_encoding;
			return adoItem;
		}
		public bool isGetOnly
		{
			get { return false; }
		}
		public Container.XmlSerializationSupport SerializationSupport
		{
			get { return Container.XmlSerializationSupport.None; }
		}
		public string Xml
		{
			get { return null; }
		}
		public string getXml(string options)
		{
			return null;
		}
		public bool containsField(string nameAddress)
		{
			return false;
		}
		public IEnumerator GetEnumerator()
		{
			return null;
		}

		public string catalogName
		{
			get { return m_catalogName; }
			set { m_catalogName = value; }
		}

		public string expiration
		{
			get { return m_expiration; }
			set { m_expiration = value; }
		}

		public string key
		{
			get { return m_key; }
			set { m_key = value; }
		}

		public string searchPath
		{
			get { return m_searchPath; }
			set { m_searchPath = value; }
		}

		public bool isCacheable
		{
			get { return false; }
		}
	}
}
