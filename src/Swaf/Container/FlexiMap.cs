/*
 * A name-addressable dictionary built on ContainerBase that also records, for each element it
 * creates from a type pattern, the pattern and key that produced it, so the contents can be
 * written to XML and read back. createNewElement records entries in m_createPatterns keyed by the
 * created object, getXml turns each recorded entry into an Entry element, and populateFromXml
 * reads Entry or Element children back through put. remove, Clear and clearXmlCreationPatterns
 * keep the two tables aligned. The IDictionary and ICollection members forward to the underlying
 * field table, converting object keys to strings.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

using System.Runtime.Serialization;
using Swaf;

namespace Swaf.Container {
    [Serializable]
    public class FlexiMap : ContainerBase, IMap, IFlexiMap, INameAddressSupport, IDictionary, ICollection, IEnumerable, ISerializable {
        #region Data
        /// <summary>
        /// Maps each stored object to a string of the form pattern.key; the text after the last dot
        /// is the field name and the text before it is the node type, which may be empty.
        /// </summary>
        protected IDictionary m_createPatterns = new ThreadSafeHashtable();
        /// <summary>
        /// Matches options such as parent(Resources), case-insensitively, capturing the name of the
        /// wrapper element.
        /// </summary>
        protected static Regex pat = new Regex(@"parent\(([^\)]+)\)", RegexOptions.IgnoreCase);
        #endregion

        #region Private Classes

        /// <summary>
        /// Walks the underlying field table directly, so each item is a DictionaryEntry of field
        /// name and value.
        /// </summary>
        protected class FlexiMapEnumerator : IDictionaryEnumerator {
            protected IDictionaryEnumerator m_enum;

            public FlexiMapEnumerator(FlexiMap map) {
                m_enum = map.m_fields.GetEnumerator();
            }

            #region IDictionaryEnumerator Members

            public void Reset() {
                m_enum.Reset();
            }

            #endregion

            #region IEnumerator Members

            public object Current {
                get { return m_enum.Current; }
            }

            public bool MoveNext() {
                return m_enum.MoveNext();
            }

            #endregion

            #region IDictionaryEnumerator Members

            public DictionaryEntry Entry {
                get { return m_enum.Entry; }
            }

            public object Key {
                get { return m_enum.Key; }
            }

            public object Value {
                get { return m_enum.Value; }
            }

            #endregion
        }
        #endregion

        #region Constructors

        public FlexiMap()
            : base() {
        }

        public FlexiMap(IDictionary map)
            : base(map, false) {
        }

        public FlexiMap(IDictionary map, bool reuseMap)
            : base(map, reuseMap) {
        }

        public FlexiMap(string xml)
            : this() {
            if(xml != null && xml.Length != 0) {
                populateFromXml(xml);
            }
        }

        public FlexiMap(XmlElement xml)
            : this() {
            if(xml != null) {
                populateFromXml(xml);
            }
        }

        public FlexiMap(Uri xmlLocation)
            : this() {
        }

        #endregion

        #region IXmlSupport Members
        public override XmlSerializationSupport SerializationSupport {
            get { return XmlSerializationSupport.AsElement; }
        }

        public override string Xml {
            get { return getXml("Parent(cache)"); }
        }

        /// <summary>
        /// Only objects recorded in m_createPatterns are written, one Entry each; with no
        /// parent(...) option the wrapper element is cache.
        /// </summary>
        public override string getXml(string options) {
            string startNode = "cache";

            Match m = pat.Match(options);
            if(m.Success) {
                startNode = m.Groups[1].Value;
            }

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            xw.WriteStartElement(startNode);
            xw.WriteString("\n");
            foreach(DictionaryEntry ent in m_createPatterns) {
                if(ent.Value == null) {
                    continue;
                }
                string val = ent.Value.ToString();
                xw.WriteStartElement("Entry");
                // Every pattern this class stores holds a dot, so dotIdx is at least 0. E.g.
                // Swaf.Foo.user gives name user and nodeType Swaf.Foo, while .user gives an empty
                // nodeType that is not written.
                int dotIdx = val.LastIndexOf('.');
                string nodeType = val.Substring(dotIdx + 1);
                val = val.Substring(0, dotIdx);

                object v = null;
                // Keys that support name addressing are asked for their own value with a null
                // address; any exception leaves v null, so the type is written as System.Object.
                INameAddressSupport nas = ent.Key as INameAddressSupport;
                if(nas != null) {
                    try {
                        v = ((INameAddressSupport)ent.Key).get(null);
                    } catch (Exception e) {
                    }
                } else {
                    v = ent.Key;
                }

                xw.WriteAttributeString("name", nodeType);
                xw.WriteAttributeString("type", v == null ? "System.Object" : v.GetType().FullName);
                if(val != null && val.Length != 0) {
                    xw.WriteAttributeString("nodeType", val);
                }
                if(v != null) {
                    // Name-addressable values are written raw as markup, other values as escaped
                    // text.
                    if(nas != null) {
                        xw.WriteRaw(v.ToString());
                    } else {
                        xw.WriteString(v.ToString());
                    }
                }

                xw.WriteEndElement();
                xw.WriteString("\n");
            }

            xw.WriteEndElement();

            xw.Close();
            sw.Close();
            return sw.ToString();
        }

        #endregion

        #region INameAddressSupport Members

        /// <summary>
        /// Multi-part addresses are ignored silently; for a single name, the stored object's
        /// creation record is dropped with it.
        /// </summary>
        public void remove(string name) {
            // Only valid to remove if it's a single address.  Otherwise it's time consuming
            // to actually find the address (this is where if we get to using containerssvc.dll i
            // can just do native cpu operations)
            if(NameAddress.isSingleAddress(name)) {
                object createPattern = m_fields[name];
                if(createPattern != null) {
                    m_createPatterns.Remove(m_fields[name]);
                }
                m_fields.Remove(name);
            }
        }

        /// <summary>
        /// Records every current field with an empty node type, so getXml afterwards writes all
        /// fields, none carrying a nodeType attribute.
        /// </summary>
        public void clearXmlCreationPatterns() {
            m_createPatterns.Clear();

            // Go through anything in the cache and make an entry in the create patterns
            // as if it were declared in a parent.
            foreach(DictionaryEntry entry in m_fields) {
                m_createPatterns[entry.Value] = "." + entry.Key;
            }
        }
        #endregion

        #region ContainerBase Members

        /// <summary>
        /// Any field name is accepted and its type may be changed.
        /// </summary>
        protected override bool canUseField(string name) {
            return true;
        }

        protected override bool canChangeBizFieldType(string name) {
            return true;
        }

        #endregion

        #region ContainerBase Members

        public void populateFromXml(string xml) {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            populateFromXml(doc.DocumentElement);
        }

        /// <summary>
        /// Root attributes become plain string fields; child elements named Element or Entry become
        /// fields, and any other child is skipped because its name stays empty.
        /// </summary>
        protected void populateFromXml(XmlElement docEl) {
            // Any attributes are defaults for this container
            foreach(XmlAttribute attr in docEl.Attributes) {
                put(attr.Name, attr.Value);
            }

            foreach(XmlNode n in docEl.ChildNodes) {
                if(n is XmlElement) {
                    XmlElement entryEl = (XmlElement)n;
                    string name = "";
                    string nodeType = "";
                    string val = null;
                    object valObj = null;
                    if(entryEl.Name == "Element") {
                        name = entryEl.GetAttribute("name");
                        val = entryEl.GetAttribute("type");

                        valObj = null;
                        // An Element whose first child is a non-text node stores that node itself;
                        // otherwise its text is stored.
                        if ((entryEl.FirstChild != null) && !(entryEl.FirstChild is XmlText)) {
                            valObj = entryEl.FirstChild;
                        } else {
                            valObj = entryEl.InnerText;
                        }
                    } else if(entryEl.Name == "Entry") {
                        name = entryEl.GetAttribute("name");
                        nodeType = entryEl.GetAttribute("type");
                        bool isString = (nodeType.ToLower().CompareTo("string") == 0);
                        val = entryEl.GetAttribute("nodeType");
                        // A type of string (any case) takes the inner text; other types are
                        // deserialized from the inner markup.
                        valObj = Serialization.deserialize(nodeType, isString ? entryEl.InnerText : entryEl.InnerXml);
                    }
                    if(name != null && name.Length > 0) {
                        // GetAttribute returns an empty string for a missing attribute, so val is
                        // never null here and an empty type or nodeType is passed as null.
                        put(name, valObj, val.Length == 0 ? null : val);
                    }
                }

            }
        }

        /// <summary>
        /// Returns the created object, or extraInfo when nothing could be created, and records in
        /// m_createPatterns how the result was made.
        /// </summary>
        protected override object createNewElement(string keyName, string pattern, object extraInfo) {
            // Macros are resolved for creation, but the unresolved pattern is what gets recorded,
            // so reloaded XML resolves them again.
            string pat = Application.currentApp.resMgr.resolve(pattern);

            object extra = extraInfo;
            string oldPattern = null;
            object newEl = null;

            // Let any previously created objects in the cache with names of
            // keys used to create the pattern go away
            if(m_fields.Contains(keyName) && m_fields[keyName] != null && m_createPatterns.Contains(m_fields[keyName])) {
                oldPattern = m_createPatterns[m_fields[keyName]].ToString();
                m_createPatterns.Remove(m_fields[keyName]);
            }

            // Try base method first
            try {
                newEl = base.createNewElement(keyName, pat, extra);
            } catch(ClassFactoryCreateException) {
            }

            // As a fallback the pattern is taken as a type name and its constructor is called with
            // extraInfo, matched on extraInfo's runtime type, or on object when it is null.
            if(newEl == null && pat != null && pat.Length > 0) {
                try {
                    newEl = Cmn.callCtor(pat,
                        extra != null
                        ? new Type[] { extra.GetType() }
                        : new Type[] { typeof(object) },
                        new object[] { extra });
                } catch (Exception e) {
                    throw new ContainerException(string.Format("Unable to create container node for pattern {0}", pat), e);
                }
            }

            // E.g. pattern Swaf.Foo and key user record Swaf.Foo.user. A name-addressable
            // extraInfo returned in place of a new object is still recorded; otherwise the
            // replaced object's pattern carries over to the new value.
            string fieldPattern = pattern + "." + keyName;
            if(newEl != null) {
                // Work out some way to keep track of how these got created
                // so reload will function...going backwards from object
                // to name seems wrong...but is faster...
                m_createPatterns[newEl] = fieldPattern;
            } else if(extraInfo is INameAddressSupport) {
                m_createPatterns[extraInfo] = fieldPattern;
            } else if(oldPattern != null) {
                m_createPatterns[extraInfo] = oldPattern;
            }

            // Must return something, if couldn't create what was asked for
            // return the extra info
            return (newEl != null) ? newEl : extraInfo;

        }

        #endregion

        #region IDictionary Members

        public bool IsReadOnly {
            get { return isGetOnly; }
        }

        public void Remove(object key) {
            remove(key.ToString());
        }

        public IDictionaryEnumerator GetEnumerator() {
            return new FlexiMapEnumerator(this);
        }

        /// <summary>
        /// The setter ignores oneArg and stores under nameAddress alone.
        /// </summary>
        public object this[string nameAddress, object oneArg]
        {
            get { return get(nameAddress, oneArg); }
            set { put(nameAddress, value); }
        }

        /// <summary>
        /// A null key reads as null and a write under a null key is ignored; other keys go through
        /// ToString.
        /// </summary>
        public object this[object key] {
            get {
                if(key == null) {
                    return null;
                }
                return get(key.ToString());
            }
            set {
                if(key != null) {
                    put(key.ToString(), value);
                }
            }
        }

        /// <summary>
        /// Contains, Remove and Add call ToString on the key, so unlike the indexer they need a
        /// non-null key.
        /// </summary>
        public bool Contains(object key) {
            return containsField(key.ToString());
        }

        /// <summary>
        /// The values are cleared along with their creation patterns in m_createPatterns.
        /// </summary>
        public void Clear() {
            m_fields.Clear();
            m_createPatterns.Clear();
        }

        public ICollection Values {
            get { return m_fields.Values; }
        }

        public void Add(object key, object value) {
            put(key.ToString(), value);
        }

        public ICollection Keys {
            get { return m_fields.Keys; }
        }

        #endregion

        #region ICollection Members

        public bool IsFixedSize {
            get { return m_fields.IsFixedSize; }
        }

        public bool IsSynchronized {
            get { return false; }
        }

        public int Count {
            get { return m_fields.Count; }
        }

        public void CopyTo(Array array, int index) {
            m_fields.CopyTo(array, index);
        }

        public object SyncRoot {
            get { return m_fields.SyncRoot; }
        }
        #endregion

        #region IEnumerable Members

        IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new FlexiMapEnumerator(this);
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Only the field table is restored, read as a ThreadSafeHashtable; creation records start
        /// empty, so getXml writes only the wrapper element until new elements are created or
        /// clearXmlCreationPatterns is called.
        /// </summary>
        public FlexiMap(SerializationInfo info, StreamingContext context)
            : this() {
            m_fields = (IDictionary)info.GetValue("fields", typeof(ThreadSafeHashtable));
        }

        /// <summary>
        /// Creation patterns are not saved; the serialization constructor above restores only the
        /// fields.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("fields", m_fields);
        }

        #endregion
    }
}
