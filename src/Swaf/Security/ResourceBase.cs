using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.Runtime.Serialization;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Logging;

namespace Swaf.Security {
  /// <summary>
  /// ResourceBase is the basis class for all resource based security classes in Swaf.  It defines the common
  /// functionality of a resource and it defines a subclass of ApplicationException, BaseSecurityException.
  /// </summary>
  /// <remarks>
  /// See Application for an example of a resource based security system.  ResourceBase uses a NameAddressSupport
  /// class to store its name/value pairs (children).  A descendant class should make sure to call the appropriate 
  /// constructor to properly populate the class when initializing.
  /// 
  /// ResourceBase can be initialized in one of two ways: using an XmlNode or using a INameAddressSupport class with 
  /// particular fields (children).
  /// </remarks>
  /// <example>
  /// The structure used to populate a ResourceBase is: &lt;RootName name="name" effectivePrivilege="Restricted"&gt; &lt;other resources&gt; &lt;/RootName&gt;
  /// </example>
  [Serializable]
  public abstract class ResourceBase : IResource, INameAddressSupport, IEnumerable, ISerializable {
    #region Private/protected data, abstract member declarations
    /// <summary>
    /// Privileges default to None when a constructor does not set them.
    /// </summary>
    protected Privileges  m_effectivePrivilege= Privileges.None;
    protected String      m_name= "";
    protected INameAddressSupport m_children= null;
    protected String      m_nodeName= "Resource";
    protected String      m_bizObjName = null;
    /// <summary>
    /// created an instance of this class with the given name and effective privilege
    /// </summary>
    /// <param name="name">name of the resource</param>
    /// <param name="effPrivilege">effective privilege of the resource</param>
    protected abstract IResource newInstance(String name, Privileges effPrivilege);
    #endregion Private/protected data, abstract member declarations

    /// <summary>
    /// Constructor for ResourceBase accepting a name.
    /// </summary>
    /// <param name="name">
    /// The name to use for this resource.  This is used when retrieving a resource from
    /// and INameAddressSupport class
    /// </param>
    public ResourceBase(String name)
    {
      // Children are assigned through the virtual property, so a subclass override runs here
      // before the subclass constructor body.
      m_name= name; children= new FlexiMap();
    }

    /// <summary>
    /// Internal virtual property to the children collection
    /// </summary>
    /// <remarks>
    /// Inheriting class can override this to provide customized care of children
    /// when input from the config. Typically it needs to do this because when XmlNode
    /// input is used the children are synced in the ResourceBase constructor before
    /// the custom constructor has run.
    /// </remarks>
    protected virtual INameAddressSupport children { set {m_children= value;}
      get {return m_children;} }

    /// <summary>
    /// Constructor for ResourceBase accepting a name and desired privileges.
    /// </summary>
    /// <param name="name">The name to use for this resource</param>
    /// <param name="effPrivilege">The intended Privilege level to use this resource.</param>
    public ResourceBase(String name, Privileges effPrivilege)
    {
      m_name= name; m_effectivePrivilege= effPrivilege; children= new FlexiMap();
    }
    
    /// <summary>
    /// ResourceBase constructor using an XmlNode as the input.  The XmlNode supplied
    /// should have the form:
    /// <para>&lt;RootName name="name" effectivePrivilege="Restricted"&gt;</para>
    /// <para>  &lt;children&gt;</para>
    /// <para>    &lt; ----- other resource nodes ------ &gt;</para>
    /// <para>  &lt;/children&gt;</para>
    /// <para>&lt;/RootName&gt;</para>
    /// <para>Note: The root element (RootName) is used as the type for the classfactory.  For example, if a 
    /// &lt;Foo&gt; element is used, a &lt;Foo&gt; must have been registered as an IResource using the
    /// classfactory. 
    /// </para>
    /// <para>Security.xml (in the apps config dir) has a configuration portion for ClassFactories.Resources.
    /// The Resources classfactory is the standard security classfactory. The ClassFactoriesConfig class
    /// will also look in the application and its assemblies for any custom security resource elements.
    /// </para>
    /// <para> The application framework adds the following "pseudo-security" nodes to the Resources:</para>
    /// <para>&lt;DiHelper name="NetworkDrive" effectivePrivilege="Restricted" mode="Read" drive="T:"/&gt;</para>
    /// <para>&lt;DiHelper name="LocalDrive" effectivePrivilege="Restricted" mode="Read" drive="C:"/&gt;</para>
    /// <para>&lt;DiHelper name="ApplicationDrive" effectivePrivilege="Restricted" mode="Read" drive="C:/WINNT/System32/"/&gt;</para>
    /// </summary>
    /// <param name="ele">The XmlNode to use as the initialization data</param>
    public ResourceBase(XmlNode ele) {
      m_name= getAttributeValue(ele, "name",null);
      if (m_name != null) m_name = m_name.Trim();
      // The current field is null at this point, so a missing bizObj attribute leaves it null and
      // bizObjName falls back to the name.
      m_bizObjName= getAttributeValue(ele,"bizObj",m_bizObjName);
      if (m_bizObjName != null) m_bizObjName = m_bizObjName.Trim();
      // A missing attribute gives None; an unknown value makes Enum.Parse throw, which aborts
      // construction.
      m_effectivePrivilege = (Privileges)Enum.Parse(typeof(Privileges),
                               getAttributeValue(ele,"effectivePrivilege","None"));
      children= new FlexiMap();
      m_nodeName= ele.Name;
      // Requires Application.currentApp to be set up with a "Resources" class factory before any
      // resource is built from XML.
      IClassFactory f= Application.currentApp.factories["Resources"];
      // Only the first child node is treated as the container; its element children become
      // resources and other node types are skipped.
      XmlNode childCont= ele.FirstChild;
      IResource child= null;
      if (childCont != null) {
        foreach (XmlNode childNode in childCont.ChildNodes) {
          if (childNode.NodeType == XmlNodeType.Element) {
            try {
              // The child element's name picks the registered resource type, and the node itself
              // is passed to that type's XmlNode constructor.
              child= (IResource)f.createFromNickName(childNode.Name,new Object[]{childNode});
              // Children are keyed by name, so a later child with the same name goes to the same
              // key.
              children.put(child.name,child);
            } catch (Exception e) {
              // A child that cannot be created is logged and skipped; the rest of the tree still
              // loads.
              Application.currentApp.Log.println("Unable to create resource using node {0}. The error was {1}.", childNode.OuterXml, e.ToString());
            }
          }
        }
      }
    }

    #region INameAddressSupport initialization
    /// <summary>
    /// ResourceBase constructor using a INameAddressSupport class as the input.  The INameAddressSupport
    /// class should have the following fields:
    /// <para>name (string)</para>
    /// <para>effectivePrivilege (string)</para>
    /// <para>children (IBizObjList), a list of resource BizObjs. Each class listed in 
    /// "Classes of the Resource Tree" will have its own list of BizObjs. These BizObjs are defined in the 
    /// xxxResource.xaml. For example, the fields of the SecuredObject's BizObjs are defined in the 
    /// SecuredObjectResource.xaml. At runtime, the integrity of these children bizobjs need to be conformed. </para>
    /// </summary>
    /// <param name="source">The INameAddressSupport class to use as the initialization data</param>
    public ResourceBase(INameAddressSupport source) {
      m_name = (String)source.get("name");
      if (source.containsField("bizObj")) {
        m_bizObjName= (String)source.get("bizObj");
      }
      if (m_name != null) m_name = m_name.Trim();
      if (m_bizObjName != null) m_bizObjName = m_bizObjName.Trim();
      // The effectivePrivilege field is required here; unlike the XML path there is no default.
      m_effectivePrivilege = (Privileges)Enum.Parse(typeof(Privileges),(String)source.get("effectivePrivilege"));
      // The node name is the source's CLR type name, not an element name.
      m_nodeName= source.GetType().Name; children= new FlexiMap();
      if (source.containsField("children")) {
        IBizObjList childBizs = (IBizObjList)source.get("children");
        IClassFactory f= Application.currentApp.factories["Resources"];
        IResource child= null;
        String nickName, givenName;
        foreach (IBizObj child_b in childBizs) {
          nickName= child_b.type.Name;
          givenName= (String)((INameAddressSupport)child_b).get("type");
          // A non-empty "type" field overrides the bizobj's type name as the factory nickname; a
          // null type field throws before the try block.
          if (givenName.Equals(String.Empty)) givenName= nickName;
          try {
            child= (IResource)f.createFromNickName(givenName,new Object[]{child_b});
            children.put(child.name,child);
          } catch (Exception e) {
            Application.currentApp.Log.println("Unable to create resource using BizObj {0}. The error was {1}.", child_b.Xml, e.ToString());
          }
        }
      }
    }
    #endregion INameAddressSupport initialization

    #region IResource Members
    /// <summary>
    /// The children as a INameAddressSupport interface instead of as a simple FlexiMap.
    /// </summary>
    public INameAddressSupport resources { get { return children; } }

    /// <summary>
    /// Every class descending from ResourceBase needs to implement this method.  This copies the
    /// class to a new instance of that class.  IE- a copy of "FooResource" would be a new instance
    /// of class "FooResource".
    /// </summary>
    /// <returns>A new instance of IResource that copies all the values and attributes of this ResourceBase</returns>
    public virtual IResource clone()
    {
      IResource copy= this.newInstance(m_name,m_effectivePrivilege);
      // Children are cloned recursively, so the copy shares no child resources with the original;
      // this assumes the children map is a FlexiMap.
      foreach (DictionaryEntry child in (FlexiMap)resources) {
        IResource childRes= (IResource)child.Value;
        copy.resources.put(childRes.name, childRes.clone());
      }
      return copy;
    }
    #endregion IResource Members
    /// <summary>
    /// Helper method used to safely retrieve attribute information from an XmlNode.
    /// </summary>
    /// <param name="ele">The XmlNode to look at for the attribute</param>
    /// <param name="name">Name of the attribute to retrieve</param>
    /// <param name="defaultVal">The default value other function results should be defaulted to</param>
    protected String getAttributeValue(XmlNode ele, String name, String defaultVal) {
      XmlNode attr= null;
      // Any failure to look up the attribute, including a node with no attributes, falls back to
      // the default.
      try { attr = ele.Attributes.GetNamedItem(name); } catch (Exception) {}
      if (attr == null) return defaultVal;
        else return attr.Value;
    }

    protected String bizObjName {
      get {
        if (m_bizObjName == null) {
          // With no explicit bizObj name, the resource name doubles as the bizobj type to create.
          return m_name;
        } else {
          return m_bizObjName;
        }
      }
    }
    /// <summary>
    /// An BizObj that represents this resource.  The bizobj will have name-addresses
    /// like name and effectivePrivilege.
    /// </summary>
    public virtual IBizObj bizObj {
      get {
        IBizObj o= Application.currentApp.bizObjMgr.create(bizObjName);
        o.put("name",m_name);
        o.put("effectivePrivilege",m_effectivePrivilege.ToString());
        return o;
      }
    }
    /// <summary>
    /// The Effective Privilege level of this Resource.
    /// </summary>
    public virtual Privileges effectivePrivilege { get { return m_effectivePrivilege; } }

    /// <summary>
    /// The name of this Resource.
    /// </summary>
    public String name { get { return m_name; } }

    #region INameAddressSupport Members
    /// <summary>
    /// See if a particular nameAddress is contained within this class.
    /// </summary>
    /// <param name="nameAddress">string representation of a field in the Resource</param>
    public virtual bool containsField(string nameAddress)
    { return children.containsField(nameAddress); }

    /// <summary>
    /// All Resources are get-only right now.  Descendants can override this to offer more flexibility.
    /// </summary>
    public virtual bool isGetOnly { get { return true; } }

    /// <summary>
    /// All resources will default to serializing as element until overridden.
    /// </summary>
    public virtual XmlSerializationSupport SerializationSupport { get { return XmlSerializationSupport.AsElement; } }
                 
    /// <summary>
    /// Set a nameAddress with a value.  Currently is unimplemented, but could be implemented
    /// in a child class to provide functionality
    /// </summary>
    /// <param name="nameAddress">the nameAddress to set</param>
    /// <param name="val">the value to set the nameAddress to</param>
    /// <param name="extraInfo">any extra parameters used as the set mechanism</param>
    public virtual void put(string nameAddress, object val, object extraInfo) {
      throw new NotImplementedException("Put is not supported for security resources.");
    }
    /// <summary>
    /// Set a nameAddress with a value.  Currently is unimplemented, but could be implemented
    /// in a child class to provide functionality
    /// </summary>
    /// <param name="nameAddress">the nameAddress to set</param>
    /// <param name="val">the value to set the nameAddress to</param>
    public virtual void put(string nameAddress, object val) {
      throw new NotImplementedException("Put is not supported for security resources.");
    }

    /// <summary>
    /// Retrieve the contents of the object as an XML string.
    /// </summary>
    /// <param name="options">node name used for the xml parent</param>
    /// <returns>
    /// XML defining this Resource and any children.  It will be in the form:
    /// <para>&lt;ResourceName name="name" effectivePrivilege="privilege"&gt;</para>
    /// <para>   &lt; -- any child resources -- &gt;</para>
    /// <para>&lt;/ResourceName</para>
    /// </returns>
    /// <remarks>
    /// Used in deep copy
    /// </remarks>
    public virtual string getXml(string options) {
      StringBuilder result= new StringBuilder();
      // Children are appended inside the opening and closing elements.
      // Attribute values are escaped.
      result.AppendFormat("<{0} name='{1}'  effectivePrivilege='{2}'>",
                          options, global::System.Security.SecurityElement.Escape(m_name), m_effectivePrivilege.ToString());
      if (((IMap)children).Count != 0)
        result.Append(children.getXml("parent(Resources)"));
      result.AppendFormat("</{0}>", options);
      return result.ToString();
    }
    /// <summary>
    /// Retrieve the access rights of the current resource.
    /// </summary>
    /// <param name="nameAddress">By default, it's null.</param>
    /// <returns>The access rights of the current resource.</returns>
    public virtual object get(string nameAddress) {
      // An empty address returns the resource itself.
      if (nameAddress == null || nameAddress.Equals(String.Empty))
        return this;
      // A resource with no children reports None for any address.
      if (((IMap)children).Count == 0) return Privileges.None;
      return children.get(nameAddress);
    }

    public virtual object get(string nameAddress, object oneArg) {
      if (nameAddress == null || nameAddress.Equals(String.Empty))
        return m_effectivePrivilege;
      if (((IMap)children).Count == 0) return Privileges.None;
      return children.get(nameAddress, oneArg);
   }

    public virtual object get(string nameAddress, params object[] infoArgs) {
      if (nameAddress == null || nameAddress.Equals(String.Empty)) 
        return m_effectivePrivilege;

      if (((IMap)children).Count == 0) 
        return Privileges.None;
 
      return children.get(nameAddress, infoArgs);
    }
    /// <summary>
    /// Returns the xml of the object.  This method calls getXml using "Resource" as the root
    /// elements node name.
    /// </summary>
    public virtual String Xml { get { return getXml("Resource"); } }
    #endregion INameAddressSupport Members
    #region ISerializable
    /// <summary>
    /// Instantiate the BizObj through Serialization.
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    /// <remarks>
    /// This function is used when pulling the object out of a table or serialized form.
    /// save all the other values for future pull out
    /// </remarks>
    public ResourceBase(SerializationInfo info, StreamingContext context) {
      m_name = info.GetString("name");
      m_effectivePrivilege = (Privileges)Enum.Parse(typeof(Privileges),info.GetString("privilege"));
      // The serialized children are expected to be a FlexiMap; a form written without bizObj leaves
      // m_bizObjName null.
      children = (FlexiMap)info.GetValue("children",typeof(FlexiMap));
      m_nodeName = info.GetString("node");
      foreach (SerializationEntry entry in info)
        if (entry.Name == "bizObj") m_bizObjName = (String)entry.Value;
    }

    /// <summary>
    /// Store this BizObj into a Serialized format
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    /// <remarks>
    /// This function is used to push the object into a serialized form.
    /// </remarks>
    public void GetObjectData(SerializationInfo info, StreamingContext context) {
      info.AddValue("name",m_name);
      info.AddValue("privilege",m_effectivePrivilege.ToString());
      info.AddValue("children", children); info.AddValue("node",m_nodeName);
      info.AddValue("bizObj",m_bizObjName);
    }
    #endregion ISerializable

    /// <summary>
    /// Returns null, so a foreach over a resource fails.
    /// </summary>
    public IEnumerator GetEnumerator() { return null; }
  }
}
