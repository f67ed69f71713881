/*
 * Holds a user's identity, roles, additional info and per-principal copies of resource sets, and
 * answers privilege queries from them. It is built in one of three ways: from a user name, an XML
 * element, or .NET serialization. With a user name, roles come from the roles call and resource
 * sets are cloned from the security manager. As a name-address container it is read only: put does
 * nothing, get with a name returns a resource-set entry, and get with arguments returns a
 * privilege. Subclasses supply getPrivilege, on which hasPrivilege and assert build.
 */
using System;
using System.Xml;
using System.Data;
using System.Collections;
using System.Text;
using System.Runtime.Serialization;

using Swaf.Call;
using Swaf.Util;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizObj.basic;

namespace Swaf.Security
{
	[Serializable]
	public abstract class SecurityPrincipalBase : ISecurityPrincipal, INameAddressSupport, IEnumerable, ISerializable
	{
		public SecurityPrincipalBase(string UserName, INameAddressSupport additionalInfo, ICall rolesCall) 
		{
			m_xmlNodeName = "SecurityPrincipal";
			m_userName = UserName;
			m_additionalInfo = additionalInfo;
			m_rolesCall = rolesCall;
			// Roles are fetched once at construction; with no roles call the principal keeps an
			// empty role map.
			if (m_rolesCall != null)
				m_roles = (INameAddressSupport) m_rolesCall.call(this);
			// This runs inside the constructor, before any caller can set deepCloneResourceSets,
			// so clone always receives false here.
			copyResourceSets();
		}
						
		public bool deepCloneResourceSets
		{
			get
			{
				return m_deepCloneResourceSets;
			}
			set
			{
				m_deepCloneResourceSets = value;
			}
		}

		private void copyResourceSets()
		{
			// The security manager's collection must be a FlexiMap holding only IResourceSet
			// values; otherwise this cast fails, or the as cast below yields null and set.name
			// throws.
			FlexiMap sets = (FlexiMap)Application.currentApp.securityMgr.resourceSets;
			IResourceSet set;

			foreach (DictionaryEntry item in sets)
			{
				set = item.Value as IResourceSet;

				// Only set names not yet present are cloned in.
				if (!m_resourceSets.containsField(set.name))
				{
					m_resourceSets.put(set.name, set.clone(m_deepCloneResourceSets));
				}
			}
		}

		public SecurityPrincipalBase(XmlElement ele)
		{
			m_xmlNodeName = ele.Name;
			m_userName = ele.GetAttribute("userName");
			m_instanceId = ele.GetAttribute("instanceId");

			// Each element child of AdditionalInfo is tried as a business-object list, keeping its
			// first item; if that throws, the element is wrapped in a FlexiMap instead. When
			// several element children exist, the last one wins.
			XmlNode info = ele.SelectSingleNode(".//AdditionalInfo");

			if (info != null)
			{
				IBizObjSource domSource;
				IBizObjList list;
								
				foreach (XmlNode node in info.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						try
						{
							domSource = new FullBizObjSource((XmlElement)node, "");
						
							list = domSource.getList(node.Name, "");
							m_additionalInfo = list[0];;
						}
						catch (Exception)
						{
							m_additionalInfo = new FlexiMap((XmlElement) node);
						}
					}
				}
			}

			IApplication app = Application.currentApp;

			// Every matched element is named ResourceSet, so the factory is always asked for that
			// nickname, with the element passed as its argument.
			XmlNodeList sets = ele.SelectNodes(".//ResourceSet");

			if (sets != null)
			{
				IResourceSet set = null;
				foreach (XmlElement node in sets)
				{
					set = (IResourceSet)app.factories["ResourceSets"].createFromNickName(node.Name, new object[]{node});

					m_resourceSets.put(set.name, set);
				}
			}
			
			// On this path roles come only from the XML, and m_rolesCall stays null.
			XmlNodeList roles = ele.SelectNodes(".//Role");

			Role role = null;
			if (roles != null)
			{	
				foreach (XmlElement node in roles)
				{
					role = new Role(node);

					m_roles.put(role.name, role);
				}
			}
		}

		public virtual ICall rolesCall
		{
			get
			{
				return m_rolesCall;
			}
		}

		public virtual bool isUserInRole(string roleName)
		{
			return m_roles.containsField(roleName);
		}


		public abstract Privileges getPrivilege(string resourceName);

		public abstract Privileges getPrivilege(string resourceName, bool useDefaultIfNeeded);

		public virtual bool hasPrivilege(string resourceName)
		{
			return getPrivilege(resourceName) != Privileges.None;
		}

		/// <summary>
		/// Relies on the numeric ordering of Privileges: any privilege below minPrivilege is
		/// denied.
		/// </summary>
		public virtual void assert(string resourceName, Privileges minPrivilege)
		{
			if (getPrivilege(resourceName) < minPrivilege)
				throw new AccessDeniedException(this, resourceName);
		}

		public virtual string userName
		{
			get
			{
				return m_userName;
			}
		}

		public virtual INameAddressSupport resourceSets
		{
			get
			{
				return m_resourceSets;
			}
		}

		public virtual INameAddressSupport roles
		{
			get
			{
				return m_roles;
			}
		}

		public virtual INameAddressSupport additionalInfo
		{
			get
			{
				return m_additionalInfo;
			}
		}

		public string instanceId
		{
			get
			{
				return m_instanceId;
			}
		}

		public virtual bool isGetOnly
		{
			get
			{
				return true;
			}
		}

		public virtual XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.SupportsNoSerialization;
			}
		}

		public virtual void put(string nameAddress, object val, object extraInfo)
		{
			return;
			//put behavior for this object is readonly
		}

		public virtual void put(string nameAddress, object val)
		{
			return;
			//put behavior for this object is readonly
		}

		/// <summary>
		/// The first segment of the address picks a resource set, and the rest of the address is
		/// checked within that set; an unknown first segment gives false.
		/// </summary>
		public virtual bool containsField(string nameAddress)
		{
			INameAddressSupport s = m_resourceSets.get(NameAddress.getFirstAddress(nameAddress)) as INameAddressSupport;

			if (s == null)
			{
				return false;
			}

			return s.containsField(NameAddress.getRemainingAddress(nameAddress));
		}

		public virtual object get(string nameAddress)
		{
			if (nameAddress == null || nameAddress.Length == 0)
				return this;

			// A plain get returns a resource-set entry, whereas the overloads with arguments below
			// return a privilege and do not pass those arguments on.
			return m_resourceSets.get(nameAddress);
		}

		public virtual object get(string nameAddress, object oneArg)
		{
			if (nameAddress == null || nameAddress.Length == 0)
				return this;

			return getPrivilege(nameAddress);

		}

		public virtual object get(string nameAddress, params object[] infoArgs) 
		{
			if (nameAddress == null || nameAddress.Length == 0)
				return this;

			return getPrivilege(nameAddress); 
		}

		public virtual string getXml(string options)
		{
			StringBuilder sb = new StringBuilder();
			
			// Attribute values are XML escaped before they are inserted.
			sb.Append(string.Format("<{0} userName='{1}' instanceId='{2}'>", 
				m_xmlNodeName, 
				System.Security.SecurityElement.Escape(m_userName),
				System.Security.SecurityElement.Escape(m_instanceId)));
			
			// AdditionalInfo, ResourceSets and Roles are appended in that order, and any part that
			// is null is left out.
			if (m_additionalInfo != null)
				sb.Append(string.Format("\t<AdditionalInfo>{0}</AdditionalInfo>", 
					m_additionalInfo.Xml));
			if (m_resourceSets != null)
			{
										
				sb.Append("\t<ResourceSets>");
				
				// Requires the resource-set container to be a FlexiMap holding IResourceSet
				// values, as the constructors create it.
				FlexiMap sets = (FlexiMap) m_resourceSets;
				
				IResourceSet resSet;
				foreach (DictionaryEntry item in sets)
				{
					resSet = item.Value as IResourceSet;

					sb.Append(resSet.Xml);
				}

				sb.Append("\t</ResourceSets>");
			}
			if (m_roles != null)
					sb.Append(string.Format("\t<Roles>{0}</Roles>", m_roles.Xml));

			sb.Append(string.Format("</{0}>", m_xmlNodeName));
			
			return sb.ToString();
		}

		public virtual string Xml
		{
			get
			{
				return getXml("");
			}
		}

#region Serialization

		public SecurityPrincipalBase(SerializationInfo info, StreamingContext context) 
		{
			// Any failure while restoring the additional info, including a missing entry when none
			// was written, is swallowed and leaves it null. The roles call is not serialized, so
			// it is taken from the security manager's default.
			m_instanceId = info.GetString("id");
			m_userName = info.GetString("user");
			m_xmlNodeName = "SecurityPrincipal";
			m_roles = (FlexiMap)info.GetValue("roles", typeof(FlexiMap));
			m_resourceSets = (FlexiMap)info.GetValue("resources", typeof(FlexiMap));
			string addInfoType = null;
			try
			{
				addInfoType = info.GetString("addInfoType");
				if (addInfoType != null)
				{
					Type type = Type.GetType(addInfoType);
					m_additionalInfo = (INameAddressSupport)info.GetValue("addInfo", type);
				}
			}
			catch (Exception) {}

			m_rolesCall = Application.currentApp.securityMgr.defaultRolesCall;
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", m_instanceId);
			info.AddValue("user", m_userName);
			info.AddValue("roles", m_roles);
			info.AddValue("resources", m_resourceSets);
			if (m_additionalInfo != null)
			{
				// The type's ToString gives its full name without the assembly, which Type.GetType
				// on the reading side resolves only in the calling assembly or mscorlib.
				info.AddValue("addInfoType", m_additionalInfo.GetType().ToString());
				info.AddValue("addInfo", m_additionalInfo);
			}
		}
#endregion

		// Providing enum support
		public IEnumerator GetEnumerator()
		{
			// Enumeration walks the resource sets only; roles and additional info are not
			// included.
			return ((IEnumerable)m_resourceSets).GetEnumerator();
		}

		protected INameAddressSupport m_resourceSets = new FlexiMap();
		protected INameAddressSupport m_roles  = new FlexiMap();
		protected INameAddressSupport m_additionalInfo;
		protected string m_userName = "";
		protected string m_xmlNodeName = "";
		/// <summary>
		/// Not serialized; the deserializing constructor reassigns it.
		/// </summary>
		[NonSerialized] protected ICall m_rolesCall = null;
		/// <summary>
		/// Every new principal gets a fresh id. The XML constructor overwrites it, with an empty
		/// string when the attribute is missing, and so does deserialization.
		/// </summary>
		internal string m_instanceId = Swaf.BGuid.Guid.NewGuid().ToString();
		protected bool m_deepCloneResourceSets = false;
	}
}
