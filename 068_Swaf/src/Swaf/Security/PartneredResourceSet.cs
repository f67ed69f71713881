/*
 * A security resource set whose contents come from a partner object, found in application or
 * session data by a configured path. Population runs when configured and again on first access
 * while the set is not yet populated. Lookups by name fall back to the "DefaultPrivilege" entry.
 * The methods that take extra arguments return Privileges.None when the first argument is present
 * and is not true. Writes through put are ignored, and the XML forms are empty.
 */
using System;
using System.Collections;
using System.Xml;

using Swaf.BizObj;
using Swaf.Call;
using Swaf.Container;
using Swaf.Resource;


namespace Swaf.Security
{
	[Serializable]
	internal class PartneredResourceSet : IPartneredResourceSet
	{
		protected string m_name;
		[NonSerialized]
			protected IResourceSetPartner m_dataPartner;
		protected bool m_isPopulated;
		/// <summary>
		/// Within this class, only resetResources assigns this map.
		/// </summary>
		protected INameAddressSupport m_resources;
		protected string m_resourceCallXml;

		public PartneredResourceSet(System.Xml.XmlElement configuration)
		{
			try
				{
				this.m_name = configuration.GetAttribute("name");
				string configPartnerPath = configuration.GetAttribute("configPartnerPath");
				if((configPartnerPath != null) && (configPartnerPath.Length > 0))
					{
					// For "app.secPartner", pos is 3, the namespace is "app" and the key is
					// "secPartner". A path without a dot makes Substring throw, and the catch
					// below wraps that error.
					int pos = configPartnerPath.IndexOf('.');
			  
					string nameSpace = configPartnerPath.Substring(0, pos).ToLower();
					if(nameSpace == "app")
						{
						this.m_dataPartner = (IResourceSetPartner)Application.currentApp.appData.get(configPartnerPath.Substring(pos + 1));
						}
					else if(nameSpace == "session")
						{
						this.m_dataPartner = (IResourceSetPartner)Application.currentApp.sessionData.get(configPartnerPath.Substring(pos + 1));
						}
					else
						{
						throw(new BaseSecurityException(String.Format("If configPartnerPath is specified it must start with 'app' or 'session'.  The invalid value is: {0}", configPartnerPath)));
						}
					// Populates at once when a partner is configured; without a path the set stays
					// unpopulated.
					this.populateResources();
					}
				}
			catch(BaseSecurityException)
				{
				// Rethrows security exceptions as they are, so only other errors are wrapped in a
				// new one.
				throw;
				}
			catch(Exception ex)
				{
				throw(new BaseSecurityException("Error processing XmlElement configuration", ex));
				}
		}

		/// <summary>
		/// Copies only the name and the partner. The clone starts unpopulated, without resources or
		/// call XML, and fills itself on first access.
		/// </summary>
		protected PartneredResourceSet(PartneredResourceSet copy)
		{
			this.m_name = copy.m_name;
			this.m_dataPartner = copy.m_dataPartner;
		}

		#region IPartneredResourceSet members
		public IResourceSetPartner ResourceSetPartner
		{
			get
				{
				return this.m_dataPartner;
				}
			set
				{
				this.m_dataPartner = value;
				}
		}
		#endregion

		#region IResourceSet members
		public IResourceSet clone()
		{
			IResourceSet rez = new PartneredResourceSet(this);
			return rez;
		}

		public IResourceSet clone(bool deep)
		{
			// The deep flag has no effect.
			return this.clone();
		}
 
		public bool isPopulated
		{
			get
				{
				return this.m_isPopulated;
				}
		}

		public string name
		{
			get
				{
				return this.m_name;
				}
		}

		/// <summary>
		/// isPopulated turns true only when a partner exists. Without one, every access calls this
		/// again and the resources stay unchanged.
		/// </summary>
		public void populateResources()
		{
			if(this.m_dataPartner != null)
				{
				this.m_dataPartner.updateResources(this, Application.currentApp.securityMgr.currentPrincipal);
				this.m_isPopulated = true;
				}
		}

		public void populateResources(INameAddressSupport additionalInfo)
		{
			this.populateResources();
		}

		public INameAddressSupport populateResourcesFromList(IEnumerable source)
		{
			return this;
		}

		public ICall resourceCall
		{
			get
				{ 
				return null;
				}
		}
 
		public string resourceCallXml
		{
			get
				{
				return this.m_resourceCallXml;
				}
			set
				{
				this.m_resourceCallXml = value;
				}
		}
 
		public INameAddressSupport resources
		{
			get
				{
				if(!isPopulated)
					{
					populateResources();
					}
				
				return this.m_resources;
				}
		}

		public IBizObjList getBizObjList()
		{
			IBizObjList newList = null;
			if(!isPopulated)
				{
				populateResources();
				}
			if(this.m_resources == null)
				{
				return(newList);
				}
			// Treats the resources as a FlexiMap and collects each resource's business object,
			// skipping resources that have none.
			foreach(IResource resource in (FlexiMap)this.m_resources)
				{
				IBizObj bizObj = resource.bizObj;
				
				if(bizObj != null)
					{
					if(newList == null)
						{
						// The list's type comes from the first business object found; the method
						// returns null when there are no resources or none have a business object.
						newList = Application.currentApp.bizObjMgr.createList(bizObj.type.Name);
						}
					newList.Add(bizObj);
					}
				}
			return(newList);
		}
		#endregion

		#region INameAddressSupport members
		public XmlSerializationSupport SerializationSupport
		{ 
			get
				{
				return XmlSerializationSupport.readWrite;
				}
		}

		public string Xml
		{
			get
				{
				return "";
				}
		} 

		public bool containsField(string nameAddress)
		{
			if(!isPopulated)
		  {
			  populateResources();
			}

			return this.m_resources.containsField(nameAddress);
		}

		public object get(string nameAddress)
		{
		    // A null name returns the set itself.
		    if (nameAddress == null)
		    {
				return this;
			}

		    // check to see if resources have been pulled
		    if (!isPopulated)
		      {
				populateResources();
			  }

		    // search by full name first
		    object rez = this.m_resources.get(nameAddress);
		    if (rez==null)
		    {
				// if not found, try for a default privilege
		        rez=this.m_resources.get("DefaultPrivilege");
			}
		    return rez;
		}
	
		public object @get (string nameAddress, object oneArg)
		{
			 if (nameAddress == null)
		    {
				return this;
			}

		    if (!isPopulated)
		    {
				populateResources();
			}

		    // search by full name first
		    object rez =  m_resources.get(nameAddress,oneArg);

		    // if not found, try for a default privilege
		    if (rez==null)
		    {
				// Example: when nothing is found, a null or true argument gives the
				// "DefaultPrivilege" entry, while false or any non-bool value gives
				// Privileges.None.
				if(oneArg==null || ((oneArg is bool) && ((bool)oneArg)))
				{
					rez=this.m_resources.get("DefaultPrivilege");
				}
				else
					{
					rez=Privileges.None;
					}
			}
		    return rez;
		}

		public object @get (string nameAddress, params object[] infoArgs)
		{
		    if (nameAddress == null)
		    {
				return this;
			}

		    if (!isPopulated)
		    {
				populateResources();
			}

		    // search by full name first
		    object rez =  this.m_resources.get(nameAddress);

		    // if not found, try for a default privilege
		    if (rez==null)
		    {
				// Follows the same fallback rule using only the first argument; the lookup itself
				// ignores infoArgs.
				if(infoArgs==null || infoArgs.Length==0 || infoArgs[0]==null || 
								((infoArgs[0] is bool) && ((bool)infoArgs[0])))
				{
					rez=this.m_resources.get("DefaultPrivilege");
				}
				else
				{
					rez=Privileges.None;
				}
			}
		    return rez;
		}

		public string getXml(string options)
		{
			return "";
		}

		public bool isGetOnly
		{
			get{return false;}
		}

		/// <summary>
		/// Both put overloads discard their arguments.
		/// </summary>
		public void put(string nameAddress, object val, object extraInfo)
		{
		}

		public void put(string nameAddress, object val)
		{
		}
		#endregion

		public void resetResources(INameAddressSupport newResources)
		{
			this.m_resources = newResources;
		}

		#region IEnumerable implementaion
		public IEnumerator GetEnumerator()
		{
			return null;
		}
		#endregion
	}
}
