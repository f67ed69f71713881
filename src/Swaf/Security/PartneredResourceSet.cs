using System;
using System.Xml;
using System.Collections;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.Security
{
    /// <summary>
    /// Specialized IResourceSet that conforms to the IPartneredResourceSet interface. 
    /// </summary>
    /// <remarks>
    /// <p>This class takes its' own configuration and establishes a relationship with
    /// a partner object via the IResourceSetPartner interface.  This interface defines
    /// the contract between this resource set and it's caching mechanism, loader, etc.</p>
    /// <p>This class has the significant concept of error resilience.  An exception thrown
    /// during the loading process will result in the resources in the resource set being
    /// empty and throwing BaseSecurityException, etc. RESOURCES WILL BE DENIED.</p>
    /// </remarks>
    [Serializable]
    internal class PartneredResourceSet : IPartneredResourceSet
    {
        protected String m_name;
        /// <summary>
        /// The partner is not serialized, so after deserializing it is null until
        /// ResourceSetPartner is set, and population does nothing.
        /// </summary>
        [NonSerialized]
        protected IResourceSetPartner m_dataPartner;
        protected String m_resourceCallXml;
        protected bool m_isPopulated = false;
        protected INameAddressSupport m_resources = null;

        /// <summary>
        /// Constructor to use when populating from configuration.
        /// </summary>
        /// <param name="configuration"></param>
        public PartneredResourceSet(XmlElement configuration)
        {
            try
            {
                m_name = configuration.GetAttribute("name");
                string path = configuration.GetAttribute("configPartnerPath");
                // Without configPartnerPath, no partner is set and nothing is loaded here.
                if (path !=null && path.Length > 0 )
                {
                    // The path must be "scope.key" with scope "app" or "session", e.g.
                    // "app.mySecurity" looks up "mySecurity" in application data. A path with no
                    // dot makes Substring throw, which is wrapped below.
                    int pos = path.IndexOf('.');
                    string type = path.Substring(0,pos).ToLower();
                    if (type == "app")
                        m_dataPartner = (IResourceSetPartner)Application.currentApp.appData.get(path.Substring(pos+1));
                    else if (type == "session")
                        m_dataPartner = (IResourceSetPartner)Application.currentApp.sessionData.get(path.Substring(pos+1));
                    else
                        throw new BaseSecurityException(String.Format("If configPartnerPath is specified it must start with 'app' or 'session'.  The invalid value is: {0}",path));
                    populateResources();
                }
            }
            catch (BaseSecurityException)
            {
                // Rethrown as is so a security error is not wrapped a second time by the general
                // handler.
                throw;
            }
            catch (Exception e)
            {
                throw new BaseSecurityException("Error processing XmlElement configuration",e);
            }
        }

        /// <summary>
        /// Copies only the name and partner; the copy starts unpopulated and reloads from the
        /// partner when first used.
        /// </summary>
        protected PartneredResourceSet(PartneredResourceSet copy)
        {
            m_name = copy.m_name;
            m_dataPartner = copy.m_dataPartner;
        }

        /// <summary>
        /// Allows for setting of the configuration partner.  Typically, you should use
        /// configPartnerPath within the security configuration file, but this property is
        /// available for people that want ultimate flexibility.
        /// </summary>
        public IResourceSetPartner ResourceSetPartner { get { return m_dataPartner; } set { m_dataPartner = value; } }

        /// <summary>
        /// Creates a copy of this resource set with the same name and partner.  The resources are not copied.
        /// </summary>
        /// <returns></returns>
        public IResourceSet clone()
        {
            return new PartneredResourceSet(this);
        }

        /// <summary>
        /// Just calls clone()
        /// </summary>
        /// <param name="deep"></param>
        /// <returns></returns>
        public IResourceSet clone(bool deep) {
            return clone();
        }

        /// <summary>
        /// Indicates if the resource set has been intiialized .  This is necessary because
        /// there is no way to determine using 'resources' exactly.
        /// </summary>
        public bool isPopulated { get { return m_isPopulated; } }
        /// <summary>
        /// getter to the name associated with this resource set
        /// </summary>
        public String name { get { return m_name; } }

        /// <summary>
        /// Get the resources out of the data store.
        /// </summary>
        /// <remarks>
        /// In error conditions, the target resource set will not be populated.
        /// </remarks>
        public void populateResources() {
            if (m_dataPartner != null)
            {
                // The partner fills this set for the current principal, normally by calling
                // resetResources.
                m_dataPartner.updateResources(this,Application.currentApp.securityMgr.currentPrincipal);
                // Marked populated even if the partner supplied nothing, so population is not
                // retried.
                m_isPopulated = true;
            }
        }

        /// <summary>
        /// Not applicable to security resource set. If reinstated, what would it mean?
        /// </summary>
        /// <param name="additionalInfo"></param>
        public void populateResources(INameAddressSupport additionalInfo)
        {
            populateResources();
        }

        public INameAddressSupport populateResourcesFromList(System.Collections.IEnumerable source)
        {
            return this;
        }

        /// <summary>
        /// needed for ResourceSet interface
        /// </summary>
        public Call.ICall resourceCall { get { return null; } }

        /// <summary>
        /// required for IResourceSet
        /// </summary>
        public String resourceCallXml { get { return m_resourceCallXml; } set { m_resourceCallXml = value; } }
        /// <summary>
        /// access to the low-basis resources found in the resource set after get/render calls
        /// </summary>
        public INameAddressSupport resources { 
            get { 
                // Loads lazily; with no partner, this stays unpopulated and returns null.
                if (!isPopulated)
                    populateResources();
                return m_resources; } }

        /// <summary>
        /// format the resources into a BizObjList
        /// </summary>
        /// <returns></returns>
        public IBizObjList getBizObjList() {
            IBizObjList secList = null;
            // Loads lazily like the other accessors; it returns null when no resource yields a
            // bizobj.
            FlexiMap sec = (FlexiMap)resources;
            IBizObj o;
            if (sec == null)
                return secList;
            foreach(IResource value in sec ) {
                o= value.bizObj;
                if (o!=null) {
                    if (secList==null) {
                        // The list type is taken from the first bizobj, so every resource is
                        // expected to give the same type.
                        secList= Application.currentApp.bizObjMgr.createList(o.type.Name);
                    }
                    secList.Add(o);
                }
            }
            return secList;
        }


        #region for passing a INameAddressSupport interface
        public XmlSerializationSupport SerializationSupport { get { return XmlSerializationSupport.AsElement; } }
        public string Xml { get { return ""; } }
        /// <summary>
        /// Throws when nothing has been loaded, because m_resources is then null.
        /// </summary>
        public bool containsField(string nameAddress) { if (!isPopulated) populateResources(); return m_resources.containsField(nameAddress);} 
        public object get(string nameAddress) { 
            if (nameAddress == null)
                return this;
            if (!isPopulated) populateResources();
            Object o= m_resources.get(nameAddress);
            // An unknown address falls back to the "DefaultPrivilege" entry.
            if (o == null)
                o= m_resources.get("DefaultPrivilege");
            return o;
        }
        public object get(string nameAddress,object oneArg) { 
            if (nameAddress == null)
                return this;
            if (!isPopulated) populateResources();
            Object o= m_resources.get(nameAddress,oneArg);
            // The default applies only when the argument is null or true; false turns an unknown
            // address into NotSet.
            if (o == null && (oneArg == null || (oneArg is Boolean && (Boolean)oneArg)))
                o= m_resources.get("DefaultPrivilege");
            else if (o == null)
                o = Privileges.NotSet;
            return o; 
        }
        public object get(string nameAddress, params object[] infoArgs) { 
            if (nameAddress == null)
                return this;
            if (!isPopulated) populateResources();
            // infoArgs only steer the fallback; the lookup itself ignores them, unlike the
            // one-argument overload.
            Object o= m_resources.get(nameAddress);
            if (o == null && (infoArgs == null || infoArgs.Length == 0 || infoArgs[0] == null || (infoArgs[0] is Boolean && (Boolean)infoArgs[0])))
                o= m_resources.get("DefaultPrivilege");
            else if (o == null)
                o = Privileges.NotSet;
            return o;
        }
        public string getXml(string options) {
            return "";}
        public bool isGetOnly { get { return false; } }
        #region Write-access to the data set
        /// <summary>
        /// Sets the name's value to the specified val.
        /// </summary>
        /// <param name="nameAddress"></param>
        /// <param name="val"></param>
        /// <param name="extraInfo"></param>
        /// <remarks>
        /// Not implemented for the Security Resource Set - do not use.
        /// </remarks>
        public void put(string nameAddress,object val,object extraInfo) { }
        /// <summary>
        /// Sets the name's value to the specified val.
        /// </summary>
        /// <param name="nameAddress"></param>
        /// <param name="val"></param>
        /// <remarks>
        /// Not implemented for the Security Resource Set - do not use.
        /// </remarks>
        public void put(string nameAddress,object val) {}
        #endregion
        #endregion
        /// <summary>
        /// Reset the internal resource limits set.
        /// </summary>
        /// <remarks>
        /// This is an internal function used by the resource set partner. DO NOT USE
        /// </remarks>
        public void resetResources(INameAddressSupport newResources) {
            // Replaces the stored set without changing isPopulated.
            m_resources= newResources;
        }
        public IEnumerator GetEnumerator() { return null; }

    }
}
