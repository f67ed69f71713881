/*
 * Stands in for the security principal by fetching it through the getRemoteSecurityPrincipal rule
 * and holding it in a short-lived container node. Most members forward to Principal, which
 * refetches whenever the cache is empty or expired, so a burst of calls shares one fetch while
 * later calls see a freshly fetched principal. While a fetch is running, m_getting makes
 * additionalInfo, instanceId and userName answer without touching Principal, so those reads cannot
 * start a second fetch from inside the first.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.Security;
using Swaf.BizRule;
using Swaf.Container;
using LitJson;
using Swaf.Call;
using System.Xml;
using System.Collections;

namespace UserLogin
{
    public class LocalToRemoteSecurityPrincipal : ISecurityPrincipal
    {
        #region Nested Members

        /// <summary>
        /// Cache holding the fetched principal; it is created once in the constructor and read on
        /// each Principal access.
        /// </summary>
        protected INameAddressSupport m_cacheNode = null;
        /// <summary>
        /// Pattern passed to the container factory; it decides how long a fetched principal stays
        /// cached before the rule is called again.
        /// </summary>
        protected static string s_cacheOption = "expire in 2 sec";
        /// <summary>
        /// Shared empty argument array, used both to create the node and to read from it.
        /// </summary>
        protected static object s_emptyParams = new object[0];
        protected bool m_getting = false;

        #endregion

        #region Constructors

        public LocalToRemoteSecurityPrincipal()
        {
            // Built from the globalApp factory. The as-cast gives null if the node does not
            // support INameAddressSupport, and Principal would then fail on first use.
            m_cacheNode = Application.globalApp.factories["GeneralContainerNodes"].createFromPattern(        
                        s_cacheOption, s_emptyParams) as INameAddressSupport;
        }

        #endregion

        #region CacheProperties
        public ISecurityPrincipal Principal
        {
            get
            {
                ISecurityPrincipal principal =  (m_cacheNode.get(null, s_emptyParams) as ISecurityPrincipal);
                if( principal == null )
                {
                    m_getting = true;
                    // The finally block clears the flag even when the rule throws, so later reads
                    // are not stuck on their fetch-time answers.
                    try
                    {
                        IResults res =  Application.currentApp.ruleMgr.execute("getRemoteSecurityPrincipal");
                        // The result is cached even if it is null, so a null principal is returned
                        // to this caller now and fetched again on the next access.
                        m_cacheNode.put(null, principal = (res.CallResults as ISecurityPrincipal));
                    }
                    finally
                    {
                        m_getting = false;
                    }
                }
                return principal;
            }
        }        
        #endregion

        #region ISecurityPrincipal Members

        public INameAddressSupport additionalInfo
        {
            // Returns null during a fetch instead of calling Principal, which would find the cache
            // still empty and start a nested fetch.
            get { return (m_getting) ? null : Principal.additionalInfo; }
        }

        public void assert(string resourceName, Privileges minPrivilege)
        {
            // Each forwarding member reads Principal afresh, so two calls in a row can reach
            // different principal objects if the cache expired between them.
            Principal.assert(resourceName, minPrivilege);
        }

        public Privileges getPrivilege(string resourceName)
        {
            return Principal.getPrivilege(resourceName);
        }

        public Privileges getPrivilege(string resourceName, bool x)
        {
            return Principal.getPrivilege(resourceName, x);
        }
        public bool hasPrivilege(string resourceName)
        {
            return Principal.hasPrivilege(resourceName);
        }
        public string instanceId
        {
            get { return (m_getting) ? "" : Principal.instanceId; }
        }

        public bool isUserInRole(string roleName)
        {
            return Principal.isUserInRole(roleName);
        }

        public INameAddressSupport resourceSets
        {
            get { return Principal.resourceSets; }
        }

        public INameAddressSupport roles
        {
            get { return Principal.roles; }
        }

        public ICall rolesCall
        {
            get { return Principal.rolesCall; }
        }
        public string userName
        {
            get { return (m_getting) ? null : Principal.userName; }
        }

        public bool deepCloneResourceSets
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        #endregion

        #region INameAddressSupport Members

        public XmlSerializationSupport SerializationSupport
        {
            get { return Principal.SerializationSupport; }
        }

        public string Xml
        {
            get { return Principal.Xml; }
        }

        public bool containsField(string nameAddress)
        {
            return Principal.containsField(nameAddress);
        }

        public bool canUseField(string nameAddress)
        {
            return Principal.containsField(nameAddress);
        }

        public object get(string nameAddress)
        {
            return Principal.get(nameAddress);
        }

        public object get(string nameAddress, object oneArg)
        {
            return Principal.get(nameAddress, oneArg);
        }

        public object get(string nameAddress, params object[] infoArgs)
        {
            return Principal.get(nameAddress, infoArgs);
        }

        public string getXml(string options)
        {
            return Principal.getXml(options);
        }

        public bool isGetOnly
        {
            get { return Principal.isGetOnly; }
        }

        public void put(string nameAddress, object val, object extraInfo)
        {
            Principal.put(nameAddress, val, extraInfo);
        }

        public void put(string nameAddress, object val)
        {
            Principal.put(nameAddress, val);
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return null;
        }

        #endregion

        #region IJson Members

        public string getJson()
        {
            return null;
        }

        public string getJson(string options)
        {
            return null;
        }

        public JsonWriter getJson(string name, OutputOptions ops, JsonWriter jout)
        {
            return null;
        }

        #endregion
    }
}
