using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Data;

using System.Runtime.Serialization;

using Swaf;
using Swaf.Call;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.Security {
    /// <summary>
    /// Serialized through ISerializable: only the name, populated flag, resources and call XML
    /// travel; the call itself is rebuilt from the XML on arrival.
    /// </summary>
    [Serializable]
    public class ResourceSet : IResourceSet, INameAddressSupport, IEnumerable, ISerializable {

        protected string m_name = "";

        [NonSerialized]
        protected ICall m_resourceCall;
        protected INameAddressSupport m_resources;
        protected bool m_isPopulated;

        protected string m_resourceCallXml;

        [NonSerialized]
        static bool s_Pass_Sec_Principal = true;

        protected ResourceSet() {
            init();
        }

        /// <summary>
        /// Reads the macro on every construction, so the static flag follows the latest
        /// configuration; an empty or missing macro keeps the current value, and an unparsable one
        /// resets it to true.
        /// </summary>
        private void init() {
            // This should work for either web or winconsole/exe immediately as
            // it reads configs, but put in try catch just in case.
            string shouldPassIt = Application.currentApp.resMgr.getMacro("UseSecurityPrincipalAsParam");

            // If it's not specified just keep it at default true (pass it in)
            if(shouldPassIt != null && shouldPassIt != "") {
                try {
                    // The flag is static, so this choice applies to every ResourceSet in the
                    // process, not just this instance.
                    s_Pass_Sec_Principal = bool.Parse(shouldPassIt);
                } catch {
                    s_Pass_Sec_Principal = true;
                }
            }
        }

        public ResourceSet(string name, ICall resourceCall) {
            init();

            m_name = name;
            m_resourceCall = resourceCall;
            m_resources = new FlexiMap();
        }

        public ResourceSet(XmlElement ele) {
            init();

            initFromElement(ele);
        }

        /// <summary>
        /// Each element under Resources becomes one resource keyed by its name; a node that fails
        /// to build is logged and skipped, so one bad entry does not stop the rest loading.
        /// </summary>
        protected void initFromElement(XmlElement ele) {
            IClassFactory resFactory = Application.currentApp.factories["Resources"];

            m_name = ele.GetAttribute("name");
            m_resources = new FlexiMap();
            IResource res = null;

            foreach(XmlNode child in ele.ChildNodes) {
                if(child.Name.Equals("Resources")) {
                    foreach(XmlNode node in child.ChildNodes) {
                        if(node.NodeType == XmlNodeType.Element) {
                            try {
                                res = (IResource)resFactory.createFromNickName(node.Name, node);
                                addInfoToResource(res);
                                m_resources.put(res.name, res);
                            } catch(Exception e) {
                                Application.currentApp.Log.println(
                                    "Unable to create resource using node {0}. The error was {1}.",
                                    node.OuterXml, e.ToString());
                            }
                        }
                    }
                } else if(child.Name.Equals("ResourceCall")) {
                    // If multiple exist use first one.  Shouldn't be more than one.
                    foreach(XmlNode node in child.ChildNodes) {
                        if(node.NodeType == XmlNodeType.Element) {
                            // The XML is kept so the call can be rebuilt after deserialization,
                            // since the call object itself is not serialized.
                            m_resourceCallXml = node.OuterXml;

                            m_resourceCall = (ICall)Application.currentApp.factories["CallTypes"].createFromNickName(node.Name,
                                    ((XmlElement)node).GetAttribute("name"),
                                    (XmlElement)node);
                            // Only the first element child is used as the call.
                            break;
                        }
                    }
                } else {
                    // Any other child node is handed to derived classes to interpret.
                    processAdditionNodes(child);
                }
            }
        }

        protected virtual void addInfoToResource(IResource resource) {
        }

        protected virtual void processAdditionNodes(XmlNode unknownNode) {
        }
                
        public IResourceSet clone() {
            return clone(false);
        }

        /// <summary>
        /// Built through the factory by name so derived resource set types are recreated as their
        /// own type; the call object is shared with the original, not copied.
        /// </summary>
        public virtual IResourceSet clone(bool deepClone) {
            // Need a factory for this to copy derived versions...
            IResourceSet resSet = (IResourceSet)Application.currentApp.factories["ResourceSets"].createFromNickName(name, name, resourceCall);

            // A shallow clone keeps only what the factory sets up; resources are copied only on a
            // deep clone, each through its own clone.
            if(deepClone) {
                // Should I clone the call?  resulting clone wouldn't be registered in InstanceCollection so
                // may confuse more than help...
                foreach(DictionaryEntry ent in (FlexiMap)this.resources) {
                    IResource res = (IResource)ent.Value;
                    resSet.resources.put(res.name, res.clone());
                }
            }

            resSet.resourceCallXml = resourceCallXml;

            return resSet;
        }

        public virtual void populateResources() {
            populateResources(null);
        }

        /// <summary>
        /// The rule result may be an INameAddressSupport directly or one wrapped in IResults; a
        /// list of business objects is turned into resources, anything else becomes the resource
        /// map as is.
        /// </summary>
        public virtual void populateResources(INameAddressSupport additionalInfo) {
            object tmp = null;

            // This gets a little goofy since the security rules being used here actually passes its info along
            // encapsulated in a Results object.  For old way using util.call and xml coded rules this is
            // the appropriate way to code things.  For the new style rules that use functions (like isUserInRole())
            // we can't pass things this way; they truly need to only get the SecurityPrincipalBase.  We want
            // to keep the old way working for a while, so we're going to have an option to know which way
            // we should be passing things.

            if(additionalInfo != null) {
                // Added without overwriting, so a caller-supplied value of the same name wins.
                tryToAddField(additionalInfo, "resourceSetName", m_name, false);
                addInfoForPopulateResources(additionalInfo);
                tryToAddField(additionalInfo, "AppName", Application.currentApp.resMgr.resolve("$ApplicationId$"), false);

                if(s_Pass_Sec_Principal) {
                    // Note: if either additionalInfo or principal.additionalInfo implemented
                    // IBizObj, then all fields added via tryToAddField will be added
                    // to the IBizObj--meaning will only work for
                    // fields that have already been added to the IBizObj objects base xml.
                    // otherwise, the field will get added to the IBizObj.
                    tmp = m_resourceCall.call(Application.currentApp.securityMgr.currentPrincipal, additionalInfo);
                } else {

                    // If the current users additionalInfo implemented IBizObj, the only
                    // way we can add to the *incoming* additionalInfo is if the field
                    // was already defined in the base xml... otherwise we'll need to create
                    // a NameAddressStack that includes the incoming additionalInfo and
                    // the user's additional info to call with, since the ResourceSet rules
                    // now use currentPrincipal.additionalInfo for its fields!
                    INameAddressSupport naInfo = additionalInfo;
                    INameAddressSupport currPrincAdditionalInfo = Application.currentApp.securityMgr.currentPrincipal.additionalInfo;
                    if(currPrincAdditionalInfo != null) {
                        // Pushing the caller's info on top of the principal's info lets caller
                        // fields shadow the principal's without changing either object.
                        NameAddressStack stack = new NameAddressStack(currPrincAdditionalInfo);
                        stack.push(additionalInfo);

                        naInfo = stack;
                    }

                    tmp = m_resourceCall.call(naInfo);
                }
            } else {
                if(s_Pass_Sec_Principal) {
                    tmp = m_resourceCall.call(Application.currentApp.securityMgr.currentPrincipal);
                } else {
                    tmp = m_resourceCall.call(Application.currentApp.securityMgr.currentPrincipal.additionalInfo);
                }
            }

            // If the result is neither INameAddressSupport nor IResults, returnedInfo stays null
            // and m_resources becomes null.
            INameAddressSupport returnedInfo = tmp as INameAddressSupport;

            if(returnedInfo == null) {
                IResults returnedResults = tmp as IResults;
                if(returnedResults != null) {
                    if(returnedResults.ExceptionInfo != null) {
                        // A failure inside the rule surfaces here as a security exception carrying
                        // the original error.
                        throw new BaseSecurityException("Error executing resourceset rule.", returnedResults.ExceptionInfo);
                    }
                    returnedInfo = returnedResults.CallResults as INameAddressSupport;
                    if(returnedInfo == null) {
                        throw new BaseSecurityException("ResourceSet rule either returned null or did not return an INameAddressSupport");
                    }
                }
            }

            IBizObjList bizObjs = returnedInfo as IBizObjList;
            if(bizObjs != null) {
                m_resources = populateResourcesFromList(bizObjs);
            } else {
                m_resources = returnedInfo;
            }

            // Set only after a successful call; a throw leaves the set unpopulated so the next
            // access retries.
            m_isPopulated = true;
        }

        protected virtual void addInfoForPopulateResources(INameAddressSupport additionalInfo) {
        }

        /// <summary>
        /// A business object only takes fields its type defines, so such a field is always
        /// overwritten; for other containers the value is added only when absent or when
        /// forceOverwrite is set.
        /// </summary>
        protected void tryToAddField(INameAddressSupport additionalInfo, string fieldName, object value, bool forceOverwrite) {
            // Special cases, some of our internal resource sets add critereas to the current principals additional info.
            // If the additional field is actually a IBizObj (on the incoming object),
            // we need to add things in a slightly different manner since add or put
            // on a bizobj will fail if the field wouldn't already exist in the xml.
            if((((additionalInfo as IBizObj) != null) && ((IBizObj)additionalInfo).type.OrderedFields.Contains(fieldName)
                        && ((IBizObj)additionalInfo).containsField(fieldName))) {
                additionalInfo.put(fieldName, value);
            } else if(forceOverwrite || !additionalInfo.containsField(fieldName)) {
                additionalInfo.put(fieldName, value);
            }
        }

        /// <summary>
        /// Adds into the current m_resources, which must be a FlexiMap; existing entries are kept
        /// and same-named ones replaced. Each business object's type name picks the resource
        /// factory nickname.
        /// </summary>
        public INameAddressSupport populateResourcesFromList(IEnumerable source) {
            IClassFactory resFactory = Application.currentApp.factories["Resources"];
            IResource tmpRez = null, res = null;
            FlexiMap ncls = (FlexiMap)m_resources;
            string tmpName = string.Empty;

            foreach(IBizObj obj in source) {
                tmpName = obj.type.Name;
                tmpRez = (IResource)resFactory.createFromNickName(tmpName, obj);
                res = tmpRez as IResource;
                addInfoToResource(res);
                ncls.Add(res.name, res);
            }
            return ncls;
        }

        #region IResourceSet Members

        public bool isPopulated {
            get { return m_isPopulated; }
        }

        public INameAddressSupport resources {
            get { return m_resources; }
        }

        public ICall resourceCall {
            get { return m_resourceCall; }
        }

        public string resourceCallXml {
            get { return m_resourceCallXml; }
            set { m_resourceCallXml = value; }
        }


        public string name {
            get {
                return m_name;
            }
        }

        /// <summary>
        /// Returns null when there are no resources or none carries a business object; the list
        /// type is taken from the first business object found.
        /// </summary>
        public IBizObjList getBizObjList() {
            IBizObjList list = null;
            IEnumerable m = m_resources as IEnumerable;
            if(m == null) {
                return null;
            }

            foreach(object entry in m) {
                IResource res = ((entry is DictionaryEntry) ? ((DictionaryEntry)entry).Value : entry) as IResource;
                if(res == null) {
                    continue;
                }
                IBizObj obj = res.bizObj;
                if(obj != null) {
                    if(list == null) {
                        list = Application.currentApp.bizObjMgr.createList(obj.type.Name);
                    }
                    ((IList)list).Add(obj);
                }
            }

            return list;
        }

        #endregion

        #region INameAddressSupport Members

        /// <summary>
        /// Reading membership triggers the populate call if it has not run yet.
        /// </summary>
        public bool containsField(string nameAddress) {
            if(!isPopulated) {
                populateResources();
            }
            return m_resources.containsField(nameAddress);
        }

        /// <summary>
        /// Writes are ignored: both put overloads do nothing.
        /// </summary>
        public bool isGetOnly {
            get { return true; }
        }

        public XmlSerializationSupport SerializationSupport {
            get { return XmlSerializationSupport.Nodes; }
        }

        public void put(string nameAddress, object val, object extraInfo) {
        }

        void INameAddressSupport.put(string nameAddress, object val) {
        }

        public string getXml(string options) {
            if(!isPopulated) {
                populateResources();
            }

            StringBuilder sb = new StringBuilder("<ResourceSet name='" + m_name + "'>");
            sb.Append(m_resources.getXml("parent(Resources)"));
            sb.Append("</ResourceSet>");

            return sb.ToString();
        }

        /// <summary>
        /// A missing resource comes back as Privileges.None rather than null, so callers always get
        /// a deny for unknown names.
        /// </summary>
        public virtual object get(string nameAddress) {
            // No name passed, return ourself.
            if(nameAddress == null || nameAddress.Equals("")) {
                return this;
            }

            // Getting access to the resources requires we do an expensive
            // populate if we haven't done it yet
            lock(this) {
                if(!isPopulated) {
                    populateResources();
                }
            }
            object ret = m_resources.get(nameAddress);

            // If nothing was found, return a Privilege of none, always indicating deny.
            if(ret == null) {
                return (Privileges)Privileges.None;
            }

            return ret;
        }

        object INameAddressSupport.get(string nameAddress, object oneArg) {
            return get(nameAddress);
        }

        object INameAddressSupport.get(string nameAddress, params object[] infoArgs) {
            return get(nameAddress);
        }

        #endregion

        #region IXmlSupport Members

        public string Xml {
            get {
                return getXml("");
            }
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// If the call cannot be rebuilt, the error is logged and m_resourceCall stays null, so a
        /// later populate on this instance will fail.
        /// </summary>
        public ResourceSet(SerializationInfo info, StreamingContext context) {
            init();

            m_name = info.GetString("name");
            m_isPopulated = info.GetBoolean("populated");
            m_resources = (INameAddressSupport)info.GetValue("resources", typeof(FlexiMap));
            m_resourceCallXml = info.GetString("resourceCallXml");

            try {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading the stored XML never fetches external entities or
                // DTDs.
                doc.XmlResolver = null;
                doc.LoadXml(m_resourceCallXml);
                XmlElement ele = (XmlElement)doc.FirstChild;

                m_resourceCall = (ICall)Application.currentApp.factories["CallTypes"].createFromNickName(
                    ele.Name,
                    ele.GetAttribute("name"),
                    ele);
            } catch(Exception e) {
                Application.currentApp.Log.write(
                    "Unable to create the resourceCall class during deserialization of ResourceSet class.  The exception was {0}",
                    e.ToString());
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("name", m_name);
            info.AddValue("populated", m_isPopulated);
            info.AddValue("resources", m_resources);
            info.AddValue("resourceCallXml", m_resourceCallXml);
        }


        public IEnumerator GetEnumerator() {
            // resource set not really enumerable, not one thing
            return null;
        }

        #endregion
    }
}
