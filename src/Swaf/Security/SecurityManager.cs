using System;
using System.Security.Principal;
using System.Xml;
using Swaf.Instrumentation;
using Swaf.Container;
using Swaf.Call;

namespace Swaf.Security
{
    /// <summary>
    /// The SecurityManager class manages the security for the System
    /// </summary>
    public class SecurityManager : MarshalByRefObject, ISecurityManager, Swaf.Config.IConfigPartner
    {
        /// <summary>
        /// Constructor for the SecurityManager class
        /// </summary>
        public SecurityManager()
        {
        }

        #region Member variables

        /// <summary>
        /// Member variable representing the currently executing security principal
        /// </summary>
        protected ISecurityPrincipal m_currentPrincipal;

        /// <summary>
        /// member variable storing the global default security principal class name
        /// </summary>
        protected string m_securityPrincipalClass;

        /// <summary>
        /// member variable to locally store roles call
        /// </summary>
        protected ICall m_rolesCall;

        /// <summary>
        /// member variable to store if to deep clone resource sets in the security principals
        /// that I create.
        /// </summary>
        protected bool m_deepCloneResourceSets = false;

        /// <summary>
        /// member variable to store all the resource sets in the system
        /// </summary>
        protected INameAddressSupport m_resourceSets = new FlexiMap();

        #endregion


        #region ISecurityManager  Members

        /// <summary>
        /// Property that gets and sets the current security principal
        /// </summary>
        public ISecurityPrincipal currentPrincipal
        {
            get
            {
                return m_currentPrincipal;
            }
            set
            {
                m_currentPrincipal = value;
            }
        }

        /// <summary>
        /// Property that gets all the registered ResourceSets.
        /// </summary>
        public INameAddressSupport resourceSets
        {
            get
            {
                return m_resourceSets;
            }
        }


        /// <summary>
        /// creates a new principal based on the requested properties
        /// </summary>
        /// <param name="principalInfo">additional pass through params</param>
        public ISecurityPrincipal createPrincipal(Swaf.Container.INameAddressSupport principalInfo)
        {
            // The configured principal class must have a constructor taking (string,
            // INameAddressSupport, ICall). The user name comes from the "UserName" entry, and the
            // manager's roles call is passed, which stays null until a RolesCall entry is handled.
            ISecurityPrincipal princ = (ISecurityPrincipal)(Cmn.callCtor(
                m_securityPrincipalClass,
                new Type[] { typeof(string), typeof(INameAddressSupport), typeof(ICall) },
                new Object[] { (string)principalInfo.get("UserName"), principalInfo, m_rolesCall }));

            // The flag is copied at creation; a later SecurityPrincipal entry updates only the
            // current principal.
            princ.deepCloneResourceSets = m_deepCloneResourceSets;

            return (princ);
        }


        public ISecurityPrincipal createPrincipal(
            string UserName,
            Swaf.Container.INameAddressSupport additionalInfo,
            Swaf.Call.ICall rolesCall)
        {
            // A null rolesCall falls back to the manager's default.
            ISecurityPrincipal princ = (ISecurityPrincipal)(Cmn.callCtor(
                m_securityPrincipalClass,
                new Type[] { typeof(string), typeof(INameAddressSupport), typeof(ICall) },
                new Object[] { UserName, additionalInfo, (rolesCall == null ? m_rolesCall : rolesCall) }));

            princ.deepCloneResourceSets = m_deepCloneResourceSets;

            return (princ);
        }

        /// <summary>
        /// creates a new principal based on the requested properties
        /// </summary>
        /// <param name="principalEle">xml element describing the principal</param>
        /// <returns></returns>
        public ISecurityPrincipal createPrincipal(XmlElement principalEle)
        {
            // The configured class needs a constructor taking the element's own type.
            ISecurityPrincipal princ = (ISecurityPrincipal)(Cmn.callCtor(
                m_securityPrincipalClass,
                new Type[] { principalEle.GetType() },
                new Object[] { principalEle }));

            princ.deepCloneResourceSets = m_deepCloneResourceSets;

            return (princ);
        }

        protected void addResourceSet(IResourceSet newSet)
        {
            m_resourceSets.put(newSet.name, newSet);
            // Sets added after a current principal exists are also pushed into it, so it sees
            // every configured set.
            if (m_currentPrincipal != null)
            {
                m_currentPrincipal.resourceSets.put(newSet.name, newSet);
            }
        }


        /// <summary>
        ///  Return current default roles call used by this manager
        /// </summary>
        public ICall defaultRolesCall
        {
            get
            {
                return (m_rolesCall);
            }
        }


        /// <summary>
        /// Set Current SecurityPrincipal to the user indicated by UserName, 
        /// with any additionalInfo parameters and the given instance id.
        /// </summary>
        public void setCurrentPrincipal(string UserName, Swaf.Container.INameAddressSupport additionalInfo, string instanceId)
        {   
            // The cast requires the configured class to derive from SecurityPrincipalBase; if it
            // throws, the new principal has already replaced the old one.
            m_currentPrincipal = createPrincipal(UserName, additionalInfo, m_rolesCall);
            ((SecurityPrincipalBase)m_currentPrincipal).m_instanceId = instanceId;
        }

        #endregion

        public void checkConfigStatus()
        {
            // A missing SecurityPrincipal entry is reported here instead of at the first
            // createPrincipal call.
            if (m_securityPrincipalClass == null)
            {
                throw new System.Configuration.ConfigurationException("No SecurityPrincipal configuration entry was found.  Please make sure you have the latest BaseFrameworkFeature file loaded.");
            }

            //
            // make sure we can use instrumentation
            //
            IAppInstrumentation appInst = Application.currentApp.appData["sysObjs-AppInstrumentation"] as IAppInstrumentation;
            // Without instrumentation the failed-assertion counter is left as it was.
            if (appInst != null)
            {
                AccessDeniedException.s_securityCounter = appInst.registerCounterHandler("FailedSecurityAssertions", "counter");
            }
        }
        #region IConfigPartner Members

      /// <summary>
      /// The DefaultPrincipal handler depends on the SecurityPrincipal one having run, because it
      /// creates a principal of the configured class.
      /// </summary>
      public void registerForConfig(Swaf.Config.IConfigManager config)
      {
         config.registerHandler(
            "...<SecurityPrincipal>",
            new SecurityPrincipalConfigHandler(this));

         config.registerHandler(
             "...<DefaultPrincipal>",
             new DefaultPrincipalConfigHandler(this));

         config.registerHandler(
            "...<ResourceSets>",
            new SecurityResourceSetConfigHandler(this));

			config.registerHandler(
            "...<RolesCall>",
				new SecurityRolesCallConfigHandler(this));
        }

        #endregion


        #region SecurityPrincipalConfigHandler class definition

      /// <summary>
      /// used to handle the class of the security principal
      /// </summary>
      public class SecurityPrincipalConfigHandler : Swaf.Config.ConfigHandler
      {
         SecurityManager m_mgr;

         public SecurityPrincipalConfigHandler(SecurityManager parent)
         {
            m_mgr = parent;
         }

         public override void executeBefore(Swaf.Config.IConfigElement configInfo)
         {
            m_mgr.m_securityPrincipalClass = configInfo.getAttribute("class");

            // Defaults to false; bool.Parse throws on anything but "true" or "false" in any case.
            string cloneRes = configInfo.getAttribute("deepCloneResourceSets", "false");
            m_mgr.m_deepCloneResourceSets = (bool.Parse(cloneRes));

            // A principal created before this entry, such as the default one, would otherwise keep
            // the old flag.
            if (m_mgr.currentPrincipal != null)
            {
               m_mgr.currentPrincipal.deepCloneResourceSets = m_mgr.m_deepCloneResourceSets;
            }

            Application.currentApp.Log.println(99998,
               "Defined Security Principal class {0}",
               m_mgr.m_securityPrincipalClass);
         }
      }
      #endregion



      public class SecurityRolesCallConfigHandler : Swaf.Config.ConfigHandler
      {
			SecurityManager m_mgr;

        public SecurityRolesCallConfigHandler(SecurityManager parent)
        {
            m_mgr = parent;
        }

        public override void executeBefore(Swaf.Config.IConfigElement configInfo)
        {
            XmlNode node = configInfo.Element;
            // Optional; null is passed as the call name when absent.
            string name = configInfo.getAttribute("name", null);
            
            // look for new child call
            foreach (XmlNode childNode in node.ChildNodes) 
            {
               // Only the first element child becomes the roles call; text and comments are
               // skipped, and with no element child the previous roles call stays.
               if (childNode.NodeType == XmlNodeType.Element) 
					{
						// The child element's name picks the call type in the CallTypes factory.
						m_mgr.m_rolesCall = (ICall)Application.currentApp.factories["CallTypes"].createFromNickName(childNode.Name, name, (XmlElement)childNode);

                Application.currentApp.Log.println(99999,
                    "Set RolesCall instance to {0}",
                    childNode.OuterXml);
                break;
					}
            }
        }

      }

        #region DefaultPrincipalConfigHandler class definition

      /// <summary>
      /// used to handle a 'DefaultPrincipal' declaration
      /// </summary>
      public class DefaultPrincipalConfigHandler : Swaf.Config.ConfigHandler
      {
         SecurityManager m_mgr;

         public DefaultPrincipalConfigHandler(SecurityManager parent)
         {
            m_mgr = parent;
         }

         public override void executeBefore(Swaf.Config.IConfigElement configInfo)
         {
            // Needs the SecurityPrincipal entry to have been handled first, since createPrincipal
            // uses the configured class name. Replaces any current principal, and the XML
            // constructor receives no roles call.
            m_mgr.m_currentPrincipal = m_mgr.createPrincipal(configInfo.Element);

            Application.currentApp.Log.println(99999,
               "Set Default Security Principal to user {0}",
               m_mgr.currentPrincipal.userName);
         }
      }
      #endregion

        #region SecurityResourceSetConfigHandler class definition

      /// <summary>
      /// used to handle the member elements of a 'ResourceSets' declaration
      /// </summary>
      public class SecurityResourceSetConfigHandler : Swaf.Config.ConfigHandler
      {
         SecurityManager m_mgr;

         public SecurityResourceSetConfigHandler(SecurityManager parent)
         {
            m_mgr = parent;
         }

         public override void executeBefore(Swaf.Config.IConfigElement configInfo)
         {
            // Each element child becomes one resource set, created through the ResourceSets
            // factory by element name; other nodes are skipped.
            foreach (XmlNode childNode in configInfo.Element.ChildNodes)
            {
               if (childNode is XmlElement)
               {
                  XmlElement rs = (XmlElement)childNode;
						// The factory result must implement IResourceSet or the cast throws.
						IResourceSet newRs = (IResourceSet)Application.currentApp.factories["ResourceSets"].createFromNickName(rs.Name, rs);

                  // add the new resource set
                  m_mgr.addResourceSet(newRs);

                  Application.currentApp.Log.println(99998,
                     "Defined ResourceSet {0}",
                     newRs.name);
               }
            }
         }
      }
        #endregion


	}
}
