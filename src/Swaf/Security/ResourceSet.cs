using System;
using System.Data;
using System.Xml;
using System.Text;
using System.Collections;
using Swaf.BizObj;

using Swaf.Call;
using Swaf.Logging;
using Swaf.Mapping;
using Swaf.DataAccess;
using System.Runtime.Serialization;
using Swaf.Container;

namespace Swaf.Security
{
	/// <summary>
	/// ResourceSet preresents all resources that a user may use, with each resource having an IPrivilege attached.
	/// ResourceSet is Serailzable so can be sent over binary streams to Smart Clients.  
	/// 
	/// </summary>
	[Serializable]
	public class ResourceSet : IResourceSet, INameAddressSupport, IEnumerable, ISerializable
	{
		#region Data Members
		protected string m_name = "";
		[NonSerializedAttribute()]
		protected ICall m_resourceCall = null;
		protected INameAddressSupport m_resources = null;
		protected bool m_isPopulated = false;
		protected string m_resourceCallXml = null;
		#endregion

		#region Constructors
		protected ResourceSet()
		{
			init();
		}

		/// <summary>
		/// Reads the UseSecurityPrincipalAsParam macro into a static flag, so every construction
		/// resets it for all instances. An empty or missing macro leaves the previous value, and a
		/// value that bool.Parse rejects falls back to true.
		/// </summary>
		private void init()
		{
            string param = Application.currentApp.resMgr.getMacro("UseSecurityPrincipalAsParam");

            if (param != null && param != "")
            {
                try
                {
                     s_Pass_Sec_Principal = bool.Parse(param);
                }
                catch
                {
                     s_Pass_Sec_Principal = true;
                }
            }
		}

		public ResourceSet(string name, ICall resourceCall)
		{
			init();
			m_name = name;
			m_resourceCall = resourceCall;
			m_resources = new FlexiMap();
		}

		/// <summary>
		/// Initialize the ResourceSet from the configuration file.
		/// </summary>
		/// <param name="ele"></param>
		public ResourceSet(XmlElement ele)
		{
			init();
			initFromElement(ele);
		}
		#endregion

		/// <summary>
		/// When creating a ResourceSet from the config (appConfig.xml), this is the method that parses the XML contained in the
		/// ResourceSet element, creates class instances and populates data members.
		/// If you find that you'd like to extend the inner XML contained in a ResourceSet node you should override processAdditionNodes.
		/// </summary>
		/// <param name="ele"></param>
		protected void initFromElement(XmlElement ele)
		{
			IClassFactory factory = Application.currentApp.factories["Resources"];
			m_name = ele.GetAttribute("name");
			m_resources = new FlexiMap();
			IResource resource = null;
			foreach(XmlNode node in ele.ChildNodes)
			{
				if(node.Name.Equals("Resources"))
				{
					foreach(XmlNode resourceNode in node.ChildNodes)
					{
						if(resourceNode.NodeType == XmlNodeType.Element)
						{
							try
							{
								// A resource node that fails to build is logged and skipped, so
								// the set loads with the remaining resources.
								resource = (IResource)factory.createFromNickName(resourceNode.Name, new object[]{resourceNode});
								addInfoToResource(resource);
								m_resources.put(resource.name, resource);
							}
							catch(Exception ex)
							{
								Application.currentApp.Log.println("Unable to create resource using node {0}. The error was {1}.", resourceNode.OuterXml, ex.ToString());
							}
						}
					}
				}
				else if(node.Name.Equals("ResourceCall"))
				{
					foreach(XmlNode ruleNode in node.ChildNodes)
					{
						if(ruleNode.NodeType == XmlNodeType.Element)
						{
							m_resourceCallXml = ruleNode.OuterXml;
							// Only the first element child of ResourceCall is used. Its XML is
							// kept so the call can be rebuilt after deserialization, because
							// m_resourceCall itself is not serialized.
							m_resourceCall = (ICall)Application.currentApp.factories["CallTypes"].createFromNickName(ruleNode.Name, new object[]{((XmlElement)ruleNode).GetAttribute("name"), (XmlElement)ruleNode});
							break;//take the first one.
						}
					}
				}
				else
				{
					processAdditionNodes(node);
				}
			}//end for each
		}//end initFromElement



		/// <summary>
		/// You can override this method to add info to a created resource during the initFromElement method.  
		/// For example, if your resources are atached to a forms DataGrid control you can set grid styles for those resources during
		/// this method.
		/// </summary>
		/// <param name="resource"></param>
		protected virtual void addInfoToResource(IResource resource)
		{
		}

		/// <summary>
		/// You can override this method to extract information from other XML nodes found in the configuration file.  
		/// For example, if you wish to programatically create a DataGrid style you would extract that information here.
		/// </summary>
		/// <param name="unknownNode"></param>
		protected virtual void processAdditionNodes(XmlNode unknownNode)
		{

		}

		#region ICloneable Members
		/// <summary>
		/// Clone this portion of the resourceSet.
		/// </summary>
		/// <returns>IResourceSet</returns>
		public IResourceSet clone()
		{
			return clone(false);
		}

		/// <summary>
		/// The copy is built through the ResourceSets factory using this set's name, so the
		/// registered subclass is recreated with the same call. A shallow clone holds only what
		/// that constructor creates: an empty map for this class. A deep clone copies every
		/// resource by clone().
		/// </summary>
		public virtual IResourceSet clone(bool deepClone)
		{
			IResourceSet newResourceSet = (IResourceSet)Application.currentApp.factories["ResourceSets"].
				createFromNickName(name, new object[]{name, resourceCall});
			if(deepClone)
			{
				foreach(DictionaryEntry de in (FlexiMap)resources)
				{
					IResource resource = (IResource)de.Value;
					newResourceSet.resources.put(resource.name, resource.clone());
				}
			}
			// Copied so that a cloned set can still be serialized and rebuild its call on the
			// other side.
			newResourceSet.resourceCallXml = resourceCallXml;

			return newResourceSet;
		}
		#endregion

		#region IResourceSet, other public methods

		/// <summary>
		/// Populate Resources at times other than application startup.
		/// </summary>
		public virtual void populateResources()
		{
			populateResources(null);
		}
		
		/// <summary>
		/// The rule is called in one of two ways. When the static flag is set, it gets the current
		/// principal and additionalInfo separately. Otherwise it gets only name/address data:
		/// additionalInfo layered over the principal's additionalInfo, or additionalInfo alone if
		/// the principal has none.
		/// </summary>
		public virtual void populateResources(INameAddressSupport additionalInfo)
		{
			object returned = null;
			if(additionalInfo != null)
			{
				// These fields are passed with forceOverwrite false, so values the caller already
				// placed in additionalInfo are kept, except for declared fields of an IBizObj (see
				// tryToAddField).
				tryToAddField(additionalInfo, "resourceSetName", m_name, false);
				addInfoForPopulateResources(additionalInfo);
				tryToAddField(additionalInfo, "AppName", Application.currentApp.resMgr.resolve("$ApplicationId$"), false);

                if (s_Pass_Sec_Principal)
                {
				    returned = m_resourceCall.call(Application.currentApp.securityMgr.currentPrincipal, additionalInfo);
                }
                else
                {
                    INameAddressSupport parent = additionalInfo;
                    INameAddressSupport secAdditionalInfo = Application.currentApp.securityMgr.currentPrincipal.additionalInfo;
                    if(secAdditionalInfo != null)
                    {
                        // Pushed after the principal's info, so caller-supplied values sit on top
                        // of the stack.
                        NameAddressStack stack = new NameAddressStack(new INameAddressSupport[]{secAdditionalInfo});
                        stack.push(additionalInfo);
                        parent = stack;
                    }

                    returned = m_resourceCall.call(parent);   
                }
			}
			else
			{
				if(s_Pass_Sec_Principal)
                {
                    returned = m_resourceCall.call(Application.currentApp.securityMgr.currentPrincipal);
                }
                else
                {
                    returned = m_resourceCall.call(Application.currentApp.securityMgr.currentPrincipal.additionalInfo);
                }
            }

            INameAddressSupport namedAddressObj = returned as INameAddressSupport;

			// The rule may return the data directly or wrapped in IResults. A wrapped exception is
			// rethrown as BaseSecurityException, and a wrapped result that is not
			// INameAddressSupport is rejected.
			if(namedAddressObj == null)
			{
				IResults iRslts = returned as IResults;
                if(iRslts != null)
                {
                    if(iRslts.ExceptionInfo != null)
                    {
                        throw new BaseSecurityException("Error executing resourceset rule.", iRslts.ExceptionInfo);
                    }

                    namedAddressObj = iRslts.CallResults as INameAddressSupport;

                    if(namedAddressObj == null)
                    {
                        throw new BaseSecurityException("ResourceSet rule either returned null or did not return an INameAddressSupport");
                    }
                }
            }

            // A list of biz objects is turned into IResource instances. Any other name/address
            // object is used as the resource map as it stands.
            IBizObjList bo = namedAddressObj as IBizObjList;
			if(bo != null)
			{
				m_resources = populateResourcesFromList(bo);
			}
			else
			{
				m_resources = namedAddressObj;
			}
			m_isPopulated = true;
		}

		/// <summary>
		/// Add additional info to the INameAddressSupport object passed into populateResources method.  
		/// You'll also need to implement a NamedAddressRule to look for this new information.
		/// </summary>
		/// <param name="additionalInfo"></param>
		protected virtual void addInfoForPopulateResources(INameAddressSupport additionalInfo)
		{
		}

		/// <summary>
		/// Helper method that tries to put a given field in the additional info object.  Note that if the datatype of the field as determined
		/// by its BizField class is different than the datatype of the Object passed to be put into it, a exception will be thrown
		/// when attempting to serialize the INameAddressSupport object into XML.
		/// </summary>
		/// <param name="additionalInfo"></param>
		/// <param name="fieldName"></param>
		/// <param name="value"></param>
		protected void tryToAddField(INameAddressSupport additionalInfo, string fieldName, object value, bool forceOverwrite)
		{
			// A field declared on the IBizObj's type and already present is always overwritten.
			// Any other field is written only when absent or when forceOverwrite is true.
			if(additionalInfo is IBizObj && ((IBizObj)additionalInfo).type.OrderedFields.Contains(fieldName) && ((IBizObj)additionalInfo).containsField(fieldName))
			{
				additionalInfo.put(fieldName, value);
			}
			else if(forceOverwrite || !additionalInfo.containsField(fieldName))
			{
				additionalInfo.put(fieldName, value);
			}
		}

		/// <summary>
		/// Helper method for use by subclasses.
		/// If your call returns more than one IResource (a BizObjList for example) in addition to other class instances in a FlexiMap, call this method to
		///	help populate your FlexiMap.  This method will instantiate and populate and add to your FlexiMap from a BizObjList.
		/// </summary>
		/// <param name="rst"></param>
		public INameAddressSupport populateResourcesFromList(IEnumerable source)
		{
			IClassFactory factory = Application.currentApp.factories["Resources"];
			IResource resource = null;
			FlexiMap list = (FlexiMap)m_resources;
			foreach(IBizObj bo in source)
			{
				string s = bo.type.Name;
				resource = (IResource)factory.createFromNickName(s , new object[]{(IBizObj)bo});
				addInfoToResource(resource);
				list.put(resource.name, resource);
			}
			return list;
		}

		/// <summary>
		/// Returns true if resources have been populated.
		/// </summary>
		public bool isPopulated
		{
			get
			{
				return m_isPopulated;
			}
		}

		public INameAddressSupport resources
		{
			get
			{
				return m_resources;
			}
		}

		/// <summary>
		/// Get the ICall that is used to populate the resources.
		/// </summary>
		public ICall resourceCall
		{
			get
			{
				return m_resourceCall;
			}
		}

		public string resourceCallXml
		{
			get
			{
				return m_resourceCallXml;
			}
			set
			{
				m_resourceCallXml = value;
			}
		}

		public string name
		{
			get
			{
				return m_name;
			}
		}

		/// <summary>
		/// Return a BizObjList representing the BizObjs from which the populated Resources were
		/// derived from.
		/// Will return a null object if asked for a list of bizobj from a resourceset that was populated
		/// from a IBizObjList.
		/// </summary>
		public IBizObjList getBizObjList()
		{
			// The list type comes from the first resource that has a bizObj. The method returns
			// null when no resource carries one.
			IBizObjList list = null;
			IEnumerable myList = m_resources as IEnumerable;
			if(myList == null)
				return null;
			foreach(object entry in myList)
			{
				IResource resource = ((entry is DictionaryEntry) ? ((DictionaryEntry)entry).Value : entry) as IResource;
				if(resource == null)
					continue;
				IBizObj bo = resource.bizObj;
				if(bo != null)
				{
					if(list == null)
					{
						list = Application.currentApp.bizObjMgr.createList(bo.type.Name);
					}
					list.Add(bo);
				}
			}
			return list;
		}
		#endregion

		#region INameAddressSupport
		/// <summary>
		/// Lookups populate the set on first use, so they may run the resource rule.
		/// </summary>
		public bool containsField(string nameAddress)
		{
			if(!this.isPopulated)
                this.populateResources();
			return m_resources.containsField(nameAddress);
		}

		public bool isGetOnly
		{
			get
			{
				return true;
			}
		}

		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.AsElement;
			}
		}

		public void put(string nameAddress, object val, object extraInfo)
		{

		}

		void INameAddressSupport.put(string nameAddress, object val)
		{

		}

		public string getXml(string options)
		{
			//  <ResourceSet>
			//	  <Resources>
			//		  From resources.getXml
			//	  </Resources>
			//  </ResourceSet>
			if(!isPopulated)
				populateResources();
			// The name is inserted without escaping, so it must not hold quotes or markup
			// characters.
			StringBuilder sb = new StringBuilder("<ResourceSet name='" + m_name + "'>");
			// The "parent(Resources)" option wraps the resource XML in a Resources element, giving
			// ResourceSet/Resources as sketched above.
			sb.Append(m_resources.getXml("parent(Resources)"));
			sb.Append("</ResourceSet>");

			return sb.ToString();
		}

        public virtual object get(string nameAddress)
        {
			// A null or empty address returns the set itself, so a name/address path can stop at
			// this object.
			if(nameAddress == null || nameAddress.Equals(""))
				return this;
			// Locking on this makes concurrent first calls to get run the rule once.
			lock(this)
			{
				if(!this.isPopulated)
					this.populateResources();
			}


			object val = m_resources.get(nameAddress);
			// A resource absent from the set reads as Privileges.None, never null.
			if(val == null)
			{
				return Privileges.None;
			}

			return val;
        }

		object INameAddressSupport.get(string nameAddress, object oneArg)
		{
			return get(nameAddress);
		}

		object INameAddressSupport.get(string nameAddress, params object[] infoArgs)
		{
			return get(nameAddress);
		}

		public string Xml
		{
			get
			{
				return getXml("");
			}
		}
		#endregion

		#region Serialization Support
		/// <summary>
		/// The flag is static and comes from configuration on each side, so it is never part of the
		/// stream.
		/// </summary>
		[NonSerializedAttribute()]
        private static bool s_Pass_Sec_Principal = true;

		/// <summary>
		/// Initialize from a SeralizableInfo
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public ResourceSet(SerializationInfo info, StreamingContext context)
		{
            init();

			m_name = info.GetString("name");
			m_isPopulated = info.GetBoolean("populated");
			// Resources are read back as a FlexiMap, matching the cast that
			// populateResourcesFromList and getBizObjList make.
			m_resources = (INameAddressSupport)info.GetValue("resources", typeof(FlexiMap));
			m_resourceCallXml = info.GetString("resourceCallXml");
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading the call XML cannot fetch external entities or DTDs.
                doc.XmlResolver = null;
                doc.LoadXml(m_resourceCallXml);
                // The first child is taken as the call element, as written by GetObjectData from
                // the stored OuterXml.
                XmlElement ele = (XmlElement)doc.FirstChild;
                m_resourceCall = (ICall)Application.currentApp.factories["CallTypes"].
                    createFromNickName(ele.Name, new object[]{ele.GetAttribute("name"), ele});
            }
            catch (Exception ex)
            {
                Application.currentApp.Log.write("Unable to create the resourceCall class during deserialization of ResourceSet class.  The exception was {0}", ex.ToString());
            }
		}

        
		/// <summary>
		/// The call object is left out. Only its XML travels, and the deserializing constructor
		/// rebuilds the call from it.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("name", m_name);
			info.AddValue("populated", m_isPopulated);
			info.AddValue("resources", m_resources);
			info.AddValue("resourceCallXml", m_resourceCallXml);
		}

		#endregion

        public IEnumerator GetEnumerator()
        {
            return null;
        }
	}
}
