/*
 * Wraps a local INameAddressSupport in a MarshalByRefObject, so callers in another application
 * domain or remoting context work on it through a proxy instead of a serialized copy. Each call
 * forwards to the wrapped object. When get returns an INameAddressSupport, it is wrapped as well,
 * so navigating nested values stays by reference. JSON output is not offered through the wrapper.
 */
using System;
using System.Collections.Generic;
using Swaf.Container;
using LitJson;
using System.Collections;
using Swaf;
using Swaf.Security;
using Swaf.Call;
using Swaf.BizRule;

namespace UserLogin
{
    /// <summary>
    /// Acts as a remote version of an INameAddressSupport object.
    /// This object shouldn't be used unless remoting is necessary.
    /// </summary>
    /// <remarks>
    /// See the the ASP.NET version of the UserLogin rule group
    /// for a description as to why this class is necessary and when it
    /// should be used.
    /// </remarks>
    public class RemoteINameAddressSupport : MarshalByRefObject, INameAddressSupport
    {
        #region Constructors and Member Data

        /// <summary>
        /// Wrapped instance; it is set once by the constructor and used by the forwarding members.
        /// </summary>
        protected INameAddressSupport m_local;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="local">
        /// The local INameAddressSupport instance whose methods will be called remotely.
        /// </param>
        public RemoteINameAddressSupport(INameAddressSupport local)
        {
            // local must not be null, since each forwarded call dereferences it.
            m_local = local;
        }

        #endregion

        #region INameAddressSupport Members

        public XmlSerializationSupport SerializationSupport
        {
            get { return m_local.SerializationSupport; }
        }

        public string Xml
        {
            get { return m_local.Xml; }
        }

        public bool containsField(string nameAddress)
        {
            return m_local.containsField(nameAddress);
        }

        public bool canUseField(string nameAddress)
        {
            return m_local.containsField(nameAddress);
        }

        public object get(string nameAddress)
        {
            // Nested name-address values are wrapped on every read, so repeated gets return a new
            // wrapper each time around the same local value. Other values are returned as they are
            // and must be serializable to cross the remoting boundary.
            object val = m_local.get(nameAddress);
            if (val is INameAddressSupport)
                return new RemoteINameAddressSupport((INameAddressSupport)val);
            return val;
        }

        public object get(string nameAddress, object oneArg)
        {
            object val = m_local.get(nameAddress, oneArg);
            if (val is INameAddressSupport)
                return new RemoteINameAddressSupport((INameAddressSupport)val);
            return val;
        }
        public object get(string nameAddress, params object[] infoArgs)
        {
            object val = m_local.get(nameAddress, infoArgs);
            if (val is INameAddressSupport)
                return new RemoteINameAddressSupport((INameAddressSupport)val);
            return val;
        }

        public string getXml(string options)
        {
            return m_local.getXml(options);
        }

        public bool isGetOnly
        {
            get { return m_local.isGetOnly; }
        }

        public void put(string nameAddress, object val, object extraInfo)
        {
            // Values are passed to the local object unchanged, so a wrapper passed in is stored as
            // the wrapper and is not unwrapped.
            m_local.put(nameAddress, val, extraInfo);
        }
        public void put(string nameAddress, object val)
        {
            m_local.put(nameAddress, val);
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
            // All three JSON overloads throw NotSupportedException, so JSON has to be produced
            // from the local object.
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
