using System;
using System.Collections;
using System.Diagnostics;

namespace Swaf.Container
{
    /// <summary>
    /// This class is a wrapper around any object, it implements INameAddressSupport for any object.
    /// It's useful when you want to change what your "this" pointer points to at run time.
    /// </summary>
    public class ModelReferenceNode : INameAddressSupport, IEnumerable
    {
        #region private/protected attributes

        /// <summary>
        /// The root is kept and resolved lazily, so a node can be built before the root holds the
        /// referenced item.
        /// </summary>
        protected INameAddressSupport m_root;
        protected string m_rootReference;
        protected object m_referenced;

        #endregion

        #region constructors

        /// <summary>
        /// Create a reference node based on the given root object and the name address of the referenced item within it.
        /// </summary>
        /// <param name="root">The root object we will use to get a reference</param>
        /// <param name="rootReference">The name address of the referenced item within the root</param>
        public ModelReferenceNode(INameAddressSupport root, string rootReference)
        {
            m_root = root;
            m_rootReference = rootReference;
        }

        /// <summary>
        /// Create a reference node out of the given INameAddressSupport object.  
        /// This is the same as calling the other constructor, and passing in null as the root reference.
        /// </summary>
        /// <param name="root">Root object</param>
        public ModelReferenceNode(INameAddressSupport root)
        {
            m_root = root;
        }

        #endregion

        #region protected methods

        /// <summary>
        /// This is the abstracted method of figuring out our reference node
        /// </summary>
        protected object Reference
        {
            get
            {
                // Only a non-null result is cached. A lookup that returns null is retried on every
                // access, and a cached value is never refreshed even if the root later changes.
                if (m_referenced == null)
                    if (m_rootReference != null)
                        m_referenced = m_root.get(m_rootReference);
                    else
                        m_referenced = m_root;
                return m_referenced;
            }
        }

        #endregion

        #region public EntityExtInfo methods

        /// <summary>
        /// Whether the container has the named item in it.
        /// </summary>
        /// <param name="nameAddress">The named item to lookup.</param>
        /// <returns>Whether or not an item with the given name is found in the container.</returns>
        public bool containsField(string nameAddress)
        {
            object o = Reference;
            INameAddressSupport extInfo = null;

            if (o is INameAddressSupport)
                extInfo = (INameAddressSupport)o;

            // An empty or null address asks about the referenced object itself, so it is true
            // whenever the reference resolved to something.
            if (nameAddress == null || nameAddress.Length == 0)
                return (o != null);
            else if (extInfo != null)
                return extInfo.containsField(nameAddress);

            // A non-null reference that does not support name addressing contains no named fields.
            return false;
        }

        #endregion

        #region INameAddressSupport Members

        /// <summary>
        /// The node always reports itself writable, even though put silently does nothing when the
        /// reference cannot take values.
        /// </summary>
        public bool isGetOnly { get { return false; } }
        public XmlSerializationSupport SerializationSupport { get { return XmlSerializationSupport.None; } }

        /// <summary>
        /// This method is not implemented in this wrapper class.  It just passes the buck onto the object that this class is wrapping.
        /// </summary>
        /// <param name="nameAddress">the object to lookup</param>
        /// <param name="val">The value to put</param>
        /// <param name="extraInfo">extra information</param>
        public void put(string nameAddress, object val, object extraInfo)
        {
            Debug.Assert(nameAddress != null && nameAddress.Length > 0);
            // Reference is evaluated twice here. The second read normally returns the cached
            // value, but re-resolves if the first came back null.
            if (this.Reference is INameAddressSupport)
                ((INameAddressSupport)this.Reference).put(nameAddress, val, extraInfo);
        }

        void INameAddressSupport.put(string nameAddress, object val)
        {
            Debug.Assert(nameAddress != null && nameAddress.Length > 0);
            if (this.Reference is INameAddressSupport)
                ((INameAddressSupport)this.Reference).put(nameAddress, val);
        }

        /// <summary>
        /// Get Entity Ext Info Object as Xml
        /// </summary>
        /// <param name="options">Options</param>
        /// <returns>Xml version of Entity Ext Info Object</returns>
        public string getXml(string options)
        {
            if (this.Reference is INameAddressSupport)
                return ((INameAddressSupport)this.Reference).getXml(options);

            // A reference without name addressing serializes to an empty string, not null.
            return "";
        }
        public object get(string nameAddress, object oneArg)
        {
            // The single argument is wrapped in an array so it reaches the params overload as one
            // element, even if it is itself an array.
            return get(nameAddress, new object[] { oneArg });
        }
        public object get(string nameAddress)
        {
            return get(nameAddress, new object[0]);
        }
        /// <summary>
        /// Get a value given a NameAddress (see ApplicationContext.cs for info on NameAddress) 
        /// </summary>
        /// <param name="nameAddress">NameAddress to value to get</param>
        /// <returns>The value at the given address</returns>
        public object get(string nameAddress, params object[] infoArgs)
        {
            // An empty address returns the wrapped object itself. This is how callers retrieve
            // whatever "this" currently points to.
            if (nameAddress == null || nameAddress.Length == 0) return Reference;
            if (Reference is INameAddressSupport)
                return ((INameAddressSupport)Reference).get(nameAddress, infoArgs);
            // Addressing into a plain object yields null rather than throwing.
            return null;
        }

        /// <summary>
        /// Get Container Object as Xml
        /// </summary>
        /// <returns>Xml version of Container Object</returns>
        public string Xml
        {
            get
            {
                if (this.Reference is INameAddressSupport)
                    return ((INameAddressSupport)this.Reference).Xml;

                return "";
            }
        }


        #endregion

        /// <summary>
        /// Enumeration is not supported. Callers receive a null enumerator, so a foreach over this
        /// node throws.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return null;
        }
    }
}
