/*
 * RemoteSecurityPrincipal wraps a local ISecurityPrincipal and forwards each member call to it,
 * adding no state beyond that one reference. Because it derives from MarshalByRefObject, a caller
 * in another application domain gets a proxy, and every call runs against the wrapped principal
 * where it lives. Only additionalInfo is wrapped again, in a RemoteINameAddressSupport, so that
 * object is also reached by reference. Everything else is returned just as the wrapped principal
 * returns it. Enumeration yields null, and every JSON overload throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.Security;
using Swaf.Call;
using Swaf.Container;
using LitJson;
using Swaf.BizRule;
using System.Collections;

namespace UserLogin
{
    /// <summary>
    /// A remote version of an ISecurityPrincipal object.
    /// </summary>
    /// <remarks>
    /// See the the ASP.NET version of the UserLogin rule group
    /// for a description as to why this class is necessary and when it
    /// should be used.
    /// </remarks>
    public class RemoteSecurityPrincipal : MarshalByRefObject, ISecurityPrincipal
    {
        #region Constructors and Member Data

        /// <summary>
        /// Set once by the constructor and never replaced; nothing checks it for null, so a null
        /// principal makes the forwarding members fail when they are called.
        /// </summary>
        protected ISecurityPrincipal m_localPrincipal;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="localPrincipal">
        /// The local ISecurityPrincipal object whose methods will be
        /// called remotely.
        /// </param>
        public RemoteSecurityPrincipal(ISecurityPrincipal localPrincipal)
        {
            m_localPrincipal = localPrincipal;
        }

        #endregion

        #region ISecurityPrincipal Members

        public INameAddressSupport additionalInfo
        {
            // A new wrapper is built on every read, so two reads give two distinct objects over
            // the same info. A null additionalInfo is still wrapped rather than returned as null.
            get { return new RemoteINameAddressSupport(m_localPrincipal.additionalInfo); }
        }
        public void assert(string resourceName, Privileges minPrivilege)
        {
            m_localPrincipal.assert(resourceName, minPrivilege);
        }
        public Privileges getPrivilege(string resourceName)
        {
            return m_localPrincipal.getPrivilege(resourceName);
        }
        /// <summary>
        /// The bool is passed through unchanged; what it means is decided by the wrapped principal.
        /// </summary>
        public Privileges getPrivilege(string resourceName, bool x)
        {
            return m_localPrincipal.getPrivilege(resourceName, x);
        }
        public bool hasPrivilege(string resourceName)
        {
            return m_localPrincipal.hasPrivilege(resourceName);
        }
        public string instanceId
        {
            get { return m_localPrincipal.instanceId; }
        }
        public bool isUserInRole(string roleName)
        {
            return m_localPrincipal.isUserInRole(roleName);
        }

        public INameAddressSupport resourceSets
        {
            // resourceSets and roles are returned unwrapped, unlike additionalInfo, so any remote
            // caller gets whatever the local principal returns.
            get { return m_localPrincipal.resourceSets; }
        }

        public INameAddressSupport roles
        {
            get { return m_localPrincipal.roles; }
        }

        public ICall rolesCall
        {
            get { return m_localPrincipal.rolesCall; }
        }
        public string userName
        {
            get { return m_localPrincipal.userName; }
        }

        /// <summary>
        /// deepCloneResourceSets always throws, on both get and set.
        /// </summary>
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
            get { return m_localPrincipal.SerializationSupport; }
        }

        public string Xml
        {
            get { return m_localPrincipal.Xml; }
        }

        public bool containsField(string nameAddress)
        {
            return m_localPrincipal.containsField(nameAddress);
        }

        public bool canUseField(string nameAddress)
        {
            // canUseField forwards to containsField, so it gives the same answer as containsField
            // for any name.
            return m_localPrincipal.containsField(nameAddress);
        }

        public object get(string nameAddress)
        {
            // Unlike RemoteINameAddressSupport, nested results here are not wrapped.
            return m_localPrincipal.get(nameAddress);
        }

        public object get(string nameAddress, object oneArg)
        {
            return m_localPrincipal.get(nameAddress, oneArg);
        }

        public object get(string nameAddress, params object[] infoArgs)
        {
            return m_localPrincipal.get(nameAddress, infoArgs);
        }

        public string getXml(string options)
        {
            return m_localPrincipal.getXml(options);
        }

        public bool isGetOnly
        {
            get { return m_localPrincipal.isGetOnly; }
        }

        public void put(string nameAddress, object val, object extraInfo)
        {
            m_localPrincipal.put(nameAddress, val, extraInfo);
        }

        public void put(string nameAddress, object val)
        {
            m_localPrincipal.put(nameAddress, val);
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// A null enumerator rather than an empty one means a foreach over this object throws
        /// NullReferenceException.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return null;
        }

        #endregion


        #region IJson Members

        /// <summary>
        /// Each JSON overload throws here, whereas LocalToRemoteSecurityPrincipal returns null from
        /// the same members.
        /// </summary>
        public string getJson()
        {
            throw new NotSupportedException();
        }

        public string getJson(string options)
        {
            throw new NotSupportedException();
        }

        public JsonWriter getJson(string name, OutputOptions ops, JsonWriter jout)
        {
            throw new NotSupportedException();
        }

        #endregion

    }
}
