/*
 * Defines the base for a tree of security resources, each holding a name, an effective privilege,
 * an optional business object name and child resources keyed by name. A resource can be built from
 * an XML element, a business object, serialization data or, by subclasses, directly. The XML and
 * business object constructors create each child through the "Resources" factory by nickname,
 * logging and skipping any that fail. Resources are read-only: put throws, get with an empty
 * address returns the resource or its privilege and otherwise defers to the children. getXml
 * writes the tree back as nested XML, and clone copies it through newInstance.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections;
using System.Security;
using Alronex.Container;
using Alronex.BizObj;
using System.Runtime.Serialization;

namespace Alronex.Security
{
	[Serializable]
	public abstract class ResourceBase: IResource, INameAddressSupport, IEnumerable, ISerializable
	{
		/// <summary>
		/// Replaced by the XML element name or the source object's type name when built from those.
		/// </summary>
		protected string m_name="";
		protected string m_nodeName="Resource";
		protected Privileges m_effectivePrivilege;
		protected INameAddressSupport m_children;
		/// <summary>
		/// The business object that corresponds to the resource.
		/// </summary>
		protected string m_bizObjName;

		/// <summary>
		/// Hook clone uses to make an empty resource of the same concrete type.
		/// </summary>
		protected abstract IResource newInstance(string name, Privileges effPrivilege);
		
		/// <summary>
		/// m_bizObjName stays null here, so bizObjName falls back to the name.
		/// </summary>
		public ResourceBase(string name)
		{
			m_name=name;
			children=new FlexiMap();
		}

		protected virtual INameAddressSupport children { get {return m_children;} set {m_children=value;} }

		public ResourceBase(string name, Privileges effPrivilege)
		{
			m_name=name;
			m_effectivePrivilege=effPrivilege;
			children=new FlexiMap();
		}

		public ResourceBase(XmlNode ele)
		{
			m_name=getAttributeValue(ele,"name",null);
			if (m_name!=null ) m_name=m_name.Trim();
			// The default passed is m_bizObjName, still null at this point, so a missing attribute
			// leaves it null.
			m_bizObjName = getAttributeValue(ele,"bizObj",m_bizObjName);
			if (m_bizObjName!=null) m_bizObjName=m_bizObjName.Trim();
			// A missing attribute means None; Enum.Parse is case-sensitive and throws on an
			// unknown value.
			m_effectivePrivilege = (Privileges)Enum.Parse(typeof(Privileges), getAttributeValue(ele,"effectivePrivilege","None"));
			children=new FlexiMap();
			m_nodeName=ele.Name;

			IClassFactory fact = Application.currentApp.factories["Resources"];
			// Children come from the element's first child, which acts as a container, e.g.
			// <Resource name='a'><Resources><X name='b'/></Resources></Resource> yields one child
			// made by nickname "X"; non-element nodes are skipped.
			XmlNode childNodes=ele.FirstChild;
			IResource r=null;
			if ( childNodes!=null)
			{
				foreach(XmlNode n in childNodes.ChildNodes)
				{
					if ( n.NodeType == XmlNodeType.Element) 
					{
						try
						{
							r=(IResource)fact.createFromNickName(n.Name, n);
							children.put(r.name,r);
						}
						catch(Exception e)
						{
							Application.currentApp.Log.println("Unable to create resource using node {0}. The error was {1}.",n.OuterXml,e.ToString());
						}
					}
				}
			}
		}
		
		public ResourceBase(INameAddressSupport source)
		{
			m_name=(string)source.get("name");
			if (source.containsField("bizObj")) 
				m_bizObjName=(string)source.get("bizObj");
			
			if (m_name!=null) m_name=m_name.Trim();
			if (m_bizObjName!=null) m_bizObjName=m_bizObjName.Trim();

			m_effectivePrivilege = (Privileges)Enum.Parse(typeof(Privileges), (string)source.get("effectivePrivilege"));
			// The node name is the runtime type name of the source object.
			m_nodeName=source.GetType().Name;
			children=new FlexiMap();
			if (source.containsField("children"))
			{
				IBizObjList childList=(IBizObjList)source.get("children");
			
				IClassFactory fact = Application.currentApp.factories["Resources"];
				IResource r=null;
				string altName, name;
				foreach(IBizObj child in (IBizObjList)childList)
				{
					// The factory nickname is the child's "type" field, falling back to the
					// child's business object type name when that field is empty.
					name=child.type.Name;
					altName = (string)((INameAddressSupport)child).get("type");
					if (altName.Equals(String.Empty))
						altName = name;

					try
					{
						r=(IResource)fact.createFromNickName(altName, child);
						children.put(r.name,r);
					}
					catch(Exception e)
					{
						Application.currentApp.Log.println("Unable to create resource using BizObj {0}. The error was {1}.",((INameAddressSupport)child).Xml,e.ToString());
					}
				}
			}
		}

		public INameAddressSupport resources {get {return children;}}

		/// <summary>
		/// Deep copy: newInstance makes a resource with the same name and privilege, and each child
		/// is cloned recursively into it.
		/// </summary>
		public virtual IResource clone()
		{
			IResource newRes = newInstance(m_name, m_effectivePrivilege);
			
			foreach(DictionaryEntry d in (FlexiMap)resources)
			{
				IResource r = (IResource)d.Value;
				newRes.resources.put(r.name, r.clone());
			}
			return newRes;
		}

		/// <summary>
		/// A missing attribute, or an error reading the attribute collection, yields defaultVal.
		/// </summary>
		protected string getAttributeValue(XmlNode ele, string name, string defaultVal)
		{
			XmlNode attrN=null;
			try
			{
				attrN=ele.Attributes.GetNamedItem(name);
			}
			catch(Exception)
			{
			}
			if (attrN==null)
				return defaultVal;
			else
				return attrN.Value;
		}

		protected string bizObjName { get { return (m_bizObjName==null? m_name : m_bizObjName); } }

		public virtual IBizObj bizObj
		{
			get
			{
				// The business object gets the name and the privilege as text; children are not
				// included.
				IBizObj bo = Application.currentApp.bizObjMgr.create(bizObjName);
				bo.put("name",m_name);
				bo.put("effectivePrivilege",m_effectivePrivilege.ToString());
				return bo;
			}
		}

		public virtual Privileges effectivePrivilege {get {return m_effectivePrivilege;}}

		public string name { get {return m_name;} }

		public virtual bool containsField(string nameAddress)
		{
			return children.containsField(nameAddress);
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
				return XmlSerializationSupport.Full;
			}
		}

		public virtual void put(string nameAddress, object val, object extraInfo)
		{
			throw new NotImplementedException("Put is not supported for security resources.");
		}

		public virtual void put(string nameAddress, object val)
		{
			throw new NotImplementedException("Put is not supported for security resources.");		
		}

		public virtual string getXml(string options)
		{
			StringBuilder sb=new StringBuilder();
			// options is used as the element name and the name is escaped, e.g. getXml("Resource")
			// for "a&b" with no children gives "<Resource name='a&amp;b'
			// effectivePrivilege='None'></Resource>".
			sb.AppendFormat("<{0} name='{1}'  effectivePrivilege='{2}'>",options, SecurityElement.Escape(m_name),m_effectivePrivilege.ToString());
			// The children are appended inside the element.
			if (((ICollection)(IMap)children).Count!=0)
			{
				sb.Append(children.getXml("parent(Resources)"));
			}
			sb.AppendFormat("</{0}>",options);
			
			return sb.ToString();
		}

		public virtual object get(string nameAddress)
		{
			// An empty address returns the resource itself; with no children any other address
			// gives Privileges.None without a lookup.
			if (nameAddress==null || nameAddress.Equals(string.Empty)) return this;
			if (((ICollection)(IMap)children).Count==0) return Privileges.None;
			return children.get(nameAddress);
		}

		public virtual object get(string nameAddress, object oneArg)
		{
			// Unlike get(nameAddress), the overloads with arguments return the privilege, not the
			// resource, for an empty address.
			if (nameAddress==null || nameAddress.Equals(string.Empty)) return m_effectivePrivilege;
			if (((ICollection)(IMap)children).Count==0) return Privileges.None;
			return children.get(nameAddress,oneArg);
		}
		public virtual object get(string nameAddress, params object[] infoArgs)
		{
			if (nameAddress==null || nameAddress.Equals(string.Empty)) return m_effectivePrivilege;
			if (((ICollection)(IMap)children).Count==0) return Privileges.None;
			return children.get(nameAddress,infoArgs);
		}

		/// <summary>
		/// Always uses "Resource" as the element name, whatever m_nodeName holds.
		/// </summary>
		public virtual string Xml { get { return getXml("Resource"); } }

		/// <summary>
		/// A form written without the business object name leaves it null, so the deserialized
		/// resource derives its bizObjName from the name.
		/// </summary>
		public ResourceBase(SerializationInfo info, StreamingContext context)
		{
			// Keys match those written by GetObjectData.
			m_name=info.GetString("name");
			m_effectivePrivilege=(Privileges)Enum.Parse(typeof(Privileges), info.GetString("privilege"));
			children=(FlexiMap)info.GetValue("children", typeof(FlexiMap));
			m_nodeName=info.GetString("node");
			// Enumerating entries instead of calling GetString avoids the exception GetString
			// throws when "bizObj" is absent.
			foreach (SerializationEntry entry in info)
				if (entry.Name=="bizObj") m_bizObjName=(string)entry.Value;
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("name",m_name);
			info.AddValue("privilege",m_effectivePrivilege.ToString());
			info.AddValue("children",children);
			info.AddValue("node",m_nodeName);
			// Written even when null, so a round trip keeps the fallback to the name.
			info.AddValue("bizObj",m_bizObjName);
		}


		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return null;
		}

		#endregion
	}
}
