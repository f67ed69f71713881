/*
 * Builds database connections for one catalog entry from an XML configuration element and hands
 * them out through the name-address get method. Construction reads the driver class, connection
 * string, credentials, hook types, retry count and encoding once. Each get then either reuses a
 * connection already held by a transaction manager, or opens a new one by reflection with retries,
 * runs the hooks on it and registers it with the manager if there is one. Apart from the catalog
 * properties, get is the only member that does any work.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;
using System.Xml;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Data.Common;

using Swaf.Logging;
using Swaf.Container;
using Swaf.BizRule;

namespace Swaf.DataAccess
{
	public class ConnectionFactoryContainerNode : INameAddressSupport, IEnumerable,ICatalogItem
	{
		protected string m_driverClass;

		protected string m_connectionInfo;

		protected string m_uid;

		protected string m_pwd;

		protected string m_catalogName;

		protected int m_retryCount;

		protected string m_encoding = "Unicode";

		protected string m_expiration;

		protected string m_key;

		protected string m_searchPath;

		protected IList m_hooks = new ArrayList();

		/// <summary>
		/// Only an XmlElement passed as extraInfo configures the node. The Match is not used, and
		/// the catalog name stays null until it is set through catalogName.
		/// </summary>
		public ConnectionFactoryContainerNode(Match mr, object extraInfo) 
		{
			if(extraInfo != null && extraInfo is XmlElement)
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

		/// <summary>
		/// Each child element's type attribute names an IDbConnectionHook class to construct. A
		/// child whose type cannot be built or cast is skipped, so the list holds only hooks that
		/// were created.
		/// </summary>
		protected void processHooks(XmlElement el)
		{
			foreach(XmlNode hookNode in el.ChildNodes)
			{
				XmlElement hook = hookNode as XmlElement;
				if(hook == null)
					continue;
				try
				{
					IDbConnectionHook connHook = (IDbConnectionHook)Cmn.callCtor(hook.GetAttribute("type"));
					m_hooks.Add(connHook);
				}
				catch(Exception)
				{
				}
			}
		}

		/// <summary>
		/// Element names are compared exactly and case-sensitively, unknown elements are ignored,
		/// and a later duplicate overwrites an earlier value. A non-numeric ConnectionRetryCount is
		/// logged and leaves the count at its previous value, which is zero by default.
		/// </summary>
		protected void initializeFromElement(XmlElement el)
		{
			try
			{
				XmlNodeList connEntries = el.ChildNodes;
				foreach(XmlNode node in connEntries)
				{
					if(node is XmlElement)
					{
						XmlElement element = (XmlElement)node;

						if(element.Name.CompareTo("DriverClass") == 0)
						{
							m_driverClass = element.InnerText;
						}
						else if(element.Name.CompareTo("ConnectionInfo") == 0)
						{
							m_connectionInfo = element.InnerText;
						}
						else if(element.Name.CompareTo("Uid") == 0)
						{
							m_uid = element.InnerText;
						}
						else if(element.Name.CompareTo("Pwd") == 0)
						{
							m_pwd = element.InnerText;
						}
						else if(element.Name.CompareTo("Hooks") == 0)
						{
							processHooks(element);
						}
						else if(element.Name.CompareTo("ConnectionRetryCount") == 0)
						{
							try
							{
								m_retryCount = Int32.Parse(element.InnerText);
							}
							catch(Exception)
							{
							    Application.currentApp.Log.println(LoggingLevels.High, "Error parsing ConnectionRetryCount property of DbConnection.");
							}
						}
						else if(element.Name.CompareTo("Encoding") == 0)
						{
							m_encoding = element.InnerText;
						}
					}
				}

				// Placeholders are substituted only when both the driver and the connection info
				// are present. For example, 'Server=db;User={Uid}' with Uid 'app' becomes
				// 'Server=db;User=app', and the resource manager then resolves any remaining
				// references.
				if(m_connectionInfo != null && m_driverClass != null)
				{					
					if (m_uid != null)
					{
						m_connectionInfo = m_connectionInfo.Replace("{Uid}", m_uid);
					}
					if (m_pwd != null)
					{
						m_connectionInfo = m_connectionInfo.Replace("{Pwd}", m_pwd);
					}
					m_connectionInfo = Application.currentApp.resMgr.resolve(m_connectionInfo);
				}
			}
			catch(Cmn.ReflectionException)
			{
			}
			catch(Exception)
			{
			}
		}

		#region INameAddressSupport Members

		public void put(string nameAddress, object val)
		{
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
		}

		public object get(string nameAddress, object oneArg)
		{
			return get(nameAddress, new object[]{oneArg});
		}

		public object get(string nameAddress)
		{
			return get(nameAddress, new object[]{});
		}

		/// <summary>
		/// Connections are looked up in this order: a transaction manager passed as the first
		/// argument, then one stored on the current thread's running rule when its transaction
		/// decorator asks for one, and finally a newly opened connection. The resolved
		/// m_connectionInfo string is the key under which a transaction manager shares connections.
		/// </summary>
		public object get(string nameAddress, params object[] infoArgs)
		{
			IRunningRule rr = ((IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule;
			AdoNetConnectionItem item =  null;

			ITransactionManager tranMgr = null;
			TransactionSupport ts = TransactionSupport.none;

			if(infoArgs!=null && infoArgs.Length>0 && infoArgs[0] is ITransactionManager)
			{
                
				tranMgr = (ITransactionManager)infoArgs[0];
				item = (AdoNetConnectionItem)tranMgr.getConnection(m_connectionInfo);
				//Else attempt to open a new connection below... connection will be
				//added to tran mgr, if not null
			}

			// The running rule is consulted only when no manager was passed in. A manager that was
			// passed in but holds no matching connection skips this step and leads to a new
			// connection below.
			if(item == null && tranMgr == null && rr!=null)
			{
				//Sounds terribly inefficient, but the IDictionary operator looks up
				//by key/value pairs for cost of little over 1/4 of a millisecond...
				string tsName = rr.decoratorValue("transaction");

				if(tsName!=null && tsName.Length > 0)
				{
					// Enum.Parse ignores case here, so 'Requires' maps to
					// TransactionSupport.requires, and an unknown name throws.
					ts = (TransactionSupport)Enum.Parse(typeof(TransactionSupport), tsName, true);

					if(ts != TransactionSupport.none)
					{
                        tranMgr = (ITransactionManager)rr["_transaction:" + rr.UniqueId];
						if(tranMgr != null)
						{
							item = (AdoNetConnectionItem)tranMgr.getConnection(m_connectionInfo);
						}
						//Else attempt to open a new connection below... connection will be
						//added to tran mgr, if not null
					}
				}
			}

			if(item == null)
			{
				int tryCount = 0;
				IDbConnection conn = null;

				// The loop allows m_retryCount + 1 open attempts. With a count of 2, the first two
				// failures are traced and the third throws InvalidConnectionInfoException.
				while(tryCount <= m_retryCount)
				{
					try
					{
						conn = (IDbConnection)Cmn.callCtor(m_driverClass, new Type[]{typeof(string)}, m_connectionInfo);
					}
					catch(Cmn.ReflectionException)
					{
						throw new InvalidConnectionClassException(m_driverClass, m_catalogName);
					}

					try
					{
						if(conn != null)
						{
							conn.Open();
							break;
						}
					}
					catch(Exception ex)
					{
						tryCount++;
						Application.currentApp.Trace.write(TraceLevels.resource, "Error connecting to db connection in catalog {0}. Error was {1}", m_catalogName, ex.ToString());
						if(tryCount > m_retryCount)
						{
							throw new InvalidConnectionInfoException(m_connectionInfo, m_catalogName, ex);
						}
					}
				}

				// Hooks run in configuration order on the opened connection before it is wrapped.
				// Any failure here, or while beginning the transaction, closes the connection and
				// is rethrown as InvalidConnectionInfoException.
				try
				{
					foreach(IDbConnectionHook hook in m_hooks)
					{
						hook.processOpen(conn);
					}

					item = new AdoNetConnectionItem(conn);
					if(tranMgr != null)
					{
						// Only requires, requiresNew and uses start a database transaction.
						// Whenever there is a manager, the item is registered with it whatever the
						// mode.
						if(ts == TransactionSupport.requires ||
							ts == TransactionSupport.requiresNew ||
							ts == TransactionSupport.uses )
						{
							item.beginTrans();
						}
					
						tranMgr.addConnection(m_connectionInfo, item);
					    item.closeOnForceClose();
					}
				}
				catch (Exception ex)
				{
					conn.Close();
					throw new InvalidConnectionInfoException(m_connectionInfo, m_catalogName, ex);
				}
			}
			else
			{
				//If an existing item is used, ref count it so it isn't
				//closed by its owner (like nested <select> tags within a
				//rule.  Reference counting makes sure it stays open until only
				//potentially our caller is using it...
				item.addRef();
			}
			// Retry count and encoding are copied onto the item whether it was reused or newly
			// opened.
			item.retryCount = m_retryCount;
			item.encoding = m_encoding;
			return item;
		}

		public bool isGetOnly
		{
			get
			{
				return false;
			}
		}

		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.none;
			}
		}

		public string Xml
		{
			get
			{
				return null;
			}
		}

		public string getXml(string options)
		{
			return null;
		}
		#endregion

		#region INameAddressSupport Members

		public bool containsField(string nameAddress)
		{
			return false;
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return null;
		}

		#endregion
	
		#region ICatalogItem Members

		public string catalogName
		{
			get
			{
				return m_catalogName;
			}
			set
			{
                m_catalogName = value;
			}
		}

		public string expiration
		{
			get
			{
				return m_expiration;
			}
			set
			{
				m_expiration = value;
			}
		}

		public string key
		{
			get
			{
				return m_key;
			}
			set
			{
				m_key = value;
			}
		}

		public string searchPath
		{
			get
			{
				return m_searchPath;
			}
			set
			{
				m_searchPath = value;
			}
		}

		public bool isCacheable
		{
			get
			{

				return false;
			}
		}
		#endregion
	}
}
