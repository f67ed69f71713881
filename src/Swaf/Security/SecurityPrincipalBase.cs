using System;
using System.Collections;
using System.Text;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Call;
using System.Runtime.Serialization;
using System.Xml;


namespace Swaf.Security
{
	/// <summary>
	/// Base security principal implementation.
	/// </summary>
	[ Serializable ]
	public abstract class SecurityPrincipalBase
		:	ISecurityPrincipal, ISerializable
	{
		/// <summary>
		/// Gets the current privilege level of this security principal acting in the context of the 
		/// current role(s) for the specified resource. 
		/// </summary>
		/// <param name="resourceName"></param>
		/// <returns></returns>
		public abstract Privileges getPrivilege( string resourceName );
		/// <summary>
		/// Overload of getPrivilege; the flag passed selects whether a default privilege may be
		/// used when none is found for the resource.
		/// </summary>
		public abstract Privileges getPrivilege( string resourceName, bool useDefaultIfNeeded );

		/// <summary>
		/// The highest privilege, which a principal with full rights has on every resource.
		/// </summary>
		public const Privileges TOTAL_PRIV = Privileges.Delete;

		//== Additional fields
		protected INameAddressSupport m_resourceSets = new FlexiMap();
		/// <summary>
		/// Role map keyed by role name; isUserInRole only checks that a key is present, so the
		/// stored value does not matter for that test.
		/// </summary>
		protected INameAddressSupport m_roles = new FlexiMap();
		protected INameAddressSupport m_additionalInfo = null;
		/// <summary>
		/// Not marked as written: GetObjectData never stores the roles call, and the deserializing
		/// constructor takes the application's default roles call instead.
		/// </summary>
		[ NonSerialized ]
		protected ICall m_rolesCall = null;
		protected string m_userName = "";
		protected string m_xmlNodeName = "";
		protected bool m_deepCloneResourceSets = false;
		/// <summary>
		/// A new GUID for each instance; the XML and binary constructors replace it with the stored
		/// id, so a principal keeps its id across a round trip.
		/// </summary>
		internal string m_instanceId = BGuid.Guid.NewGuid().ToString();

		/// <summary>
		/// Constructor requiring all parts of the security principal be specified manually.
		/// </summary>
		/// <param name="UserName"></param>
		/// <param name="additionalInfo"></param>
		/// <param name="rolesCall"></param>
		public SecurityPrincipalBase( String UserName, INameAddressSupport additionalInfo, ICall rolesCall )
		{
			m_xmlNodeName = "SecurityPrincipal";
			m_userName = UserName;
			m_additionalInfo = additionalInfo;
			m_rolesCall = rolesCall;

			// The roles call receives this partly built principal, with user name and additional
			// info set but resource sets not yet copied.
			if ( m_rolesCall != null )
				m_roles = (INameAddressSupport)m_rolesCall.call( new object[]{ this } );

			// Runs after roles are loaded, so it always reads m_deepCloneResourceSets while it is
			// still false; a deep clone can only come from a subclass that sets the field first.
			copyResourceSets();
		}

		public bool deepCloneResourceSets
		{
			get { return m_deepCloneResourceSets; }
			set { m_deepCloneResourceSets = value; }
		}

		private void copyResourceSets()
		{
			// The cast assumes the security manager exposes its resource sets as a FlexiMap; any
			// other type throws InvalidCastException.
			FlexiMap appResources = (FlexiMap)Application.currentApp.securityMgr.resourceSets;

			IResourceSet rs;
			foreach ( DictionaryEntry de in appResources )
			{
				rs = de.Value as IResourceSet;

				// Sets already present keep their entry, so a name that appears twice in the
				// application map is cloned only once.
				if ( !m_resourceSets.containsField( rs.name ) )
					m_resourceSets.put( rs.name, rs.clone( m_deepCloneResourceSets ) );
			}
		}

		/// <summary>
		/// Rebuilds a principal from the element written by getXml; the element name becomes the
		/// node name used on the next write.
		/// </summary>
		public SecurityPrincipalBase( System.Xml.XmlElement ele )
		{
			m_xmlNodeName = ele.Name;
			m_userName = ele.GetAttribute( "userName" );
			m_instanceId = ele.GetAttribute( "instanceId" );

			// The descendant search takes the first AdditionalInfo anywhere below the element.
			XmlNode additionalInfo = ele.SelectSingleNode( ".//AdditionalInfo" );
			XmlNode inode;
			if ( additionalInfo != null )
			{
				// Each child element overwrites the previous result, so only the last element
				// child is kept.
				foreach( object t in additionalInfo.ChildNodes )
				{
					inode = (XmlNode)t;
					if ( inode.NodeType == System.Xml.XmlNodeType.Element )
					{
						try
						{
							// Construct based on BizObject
							IBizObjSource bizoSrc = new Swaf.BizObj.basic.FullBizObjSource( (XmlElement)inode, "" );
							IBizObjList bizoList = bizoSrc.getList( inode.Name, "" );
							// Indexing the first entry of the list throws on an empty list, which
							// also drops into the FlexiMap fallback below.
							m_additionalInfo = bizoList[0];
						}

						catch( Exception )
						{
							m_additionalInfo = new FlexiMap( (XmlElement)inode );
						}
					}
				}
			}

			IApplication app = Application.currentApp ;
			// The descendant search matches ResourceSet elements at any depth, and a later set
			// with the same name replaces an earlier one.
			XmlNodeList resourceNodes = ele.SelectNodes( ".//ResourceSet" );
			if ( resourceNodes != null )
			{
				IResourceSet newRsc = null;
				foreach( object t in resourceNodes )
				{
					inode = (XmlNode)t;
					// The element name is used as the factory nickname, so each resource set
					// element has to be named after a registered ResourceSets entry.
					newRsc = (IResourceSet)app.factories["ResourceSets"].createFromNickName( inode.Name, new object[]{ ( XmlElement) inode } );

					m_resourceSets.put( newRsc.name, newRsc );
				}
			}

			// Roles read here are added to the role map created by the field initializer; no roles
			// call is made on this path.
			resourceNodes = ele.SelectNodes( ".//Role" );
			IRole newRole = null;
			if ( resourceNodes != null )
			{
				foreach( object u in resourceNodes )
				{
					inode = (XmlNode)u;
					newRole = new Role( ( XmlElement) inode );
					m_roles.put( newRole.name, newRole );
				}
			}
		}

		public virtual ICall rolesCall
		{
			get { return m_rolesCall; }
		}

		public virtual bool isUserInRole( string roleName )
		{
			return m_roles.containsField( roleName );
		}

		/// <summary>
		/// Indicates whether any rights have been granted to this principal to use the specified resource. 
		/// </summary>
		/// <param name="resourceName"></param>
		/// <returns></returns>
		public virtual bool hasPrivilege( string resourceName )
		{
			// Any level other than None counts as a grant, even one lower than an operation needs.
			return !( this.getPrivilege( resourceName ) == Privileges.None );
		}

		/// <summary>
		/// Checks the current privileges of this User to ensure they have the privilege required to access a resource.
		/// If they do not, throws an <see cref="AccessDeniedException"/>.
		/// </summary>
		/// <param name="resourceName"></param>
		/// <param name="minPrivilege">The privilege level required to access the resource</param>
		public virtual void assert( string resourceName, Privileges minPrivilege )
		{
			// Relies on Privileges being ordered, so a numerically higher value means more access.
			if ( this.getPrivilege( resourceName ) < minPrivilege )
				throw new AccessDeniedException( this, resourceName );
		}

		public virtual string userName
		{
			get { return m_userName; }
		}

		/// <summary>
		/// Gets an <see cref="INameAddressSupport"/> FlexiMap of all <see cref="IResourceSet"/> objects
		/// associated with this Security Principal.
		/// </summary>
		public virtual INameAddressSupport resourceSets
		{
			get { return m_resourceSets; }
		}

		/// <summary>
		/// Gets an <see cref="INameAddressSupport"/> FlexiMap of all <see cref="IRole"/> objects
		/// that have been assigned to this Security Principal.
		/// </summary>
		public virtual INameAddressSupport roles
		{
			get { return m_roles; }
		}

		public virtual INameAddressSupport additionalInfo
		{
			get { return m_additionalInfo; }
		}

		public string instanceId
		{
			get { return m_instanceId; }
		}

		//== Additional Standard Functionality ==

		/// <summary>
		/// True to get-only, which means Put operations are not allowed.
		/// </summary>
		public virtual bool isGetOnly
		{
			get { return true; }
		}

		/// <summary>
		/// Indicates how this principal is persisted to XML.
		/// </summary>
		public virtual XmlSerializationSupport SerializationSupport
		{
			get { return XmlSerializationSupport.AsElement; }
		}

		public virtual void put( String nameAddress, Object val, Object extraInfo )
		{
		}

		public virtual void put( String nameAddress, Object val )
		{
		}

		public virtual bool containsField( string nameAddress )
		{
			// The first address segment picks the resource set and the rest is checked inside it;
			// an unknown set gives false, not an exception.
			INameAddressSupport ins = m_resourceSets.get( NameAddress.getFirstAddress( nameAddress ) ) as INameAddressSupport;

			if ( ins == null )
				return false;

			return ins.containsField( NameAddress.getRemainingAddress( nameAddress ) );
		}

		public virtual object get( String nameAddress )
		{
			// A null or empty address returns the principal itself; any other address is a single
			// key lookup in the resource sets, not a path walk.
			if ( nameAddress == null || nameAddress.Length == 0 )
				return this;
			else
				return m_resourceSets.get( nameAddress );
		}

		public virtual object get( String nameAddress, Object oneArg )
		{
			if ( nameAddress == null || nameAddress.Length == 0 )
			{
				return this;
			}
			else
			{
				// With extra arguments the address is taken as a resource name and its privilege
				// is returned, not a resource set.
				return this.getPrivilege( nameAddress );
			}
		}

		public virtual object get( String nameAddress, params Object[] infoArgs )
		{
			if ( nameAddress == null || nameAddress.Length == 0 )
			{
				return this;
			}
			else
			{
				return this.getPrivilege( nameAddress );
			}
		}

	
		/// <summary>
		/// Returns XML contents for persisting this principal to an XML Element or to convert it to a printable XML String.
		/// </summary>
		/// <param name="options">Any additional run-time string options used to produce the XML output.</param>
		/// <returns>A string containing the XML representation of the object instance.</returns>
		public virtual string getXml( string options )
		{
			StringBuilder retVal = new StringBuilder();
			// Values are escaped and placed inside single quotes; the XML constructor reads
			// back userName and instanceId from these attributes.
			retVal.Append( string.Format( "<{0} userName='{1}' instanceId='{2}'>", m_xmlNodeName, System.Security.SecurityElement.Escape( m_userName ), System.Security.SecurityElement.Escape( m_instanceId ) ) );

			if ( m_additionalInfo != null )
				retVal.Append( string.Format( "\t<AdditionalInfo>{0}</AdditionalInfo>", m_additionalInfo.Xml ) );

			if ( m_resourceSets != null )
			{
				retVal.Append( "\t<ResourceSets>" );
				// The cast assumes the resource sets are held in a FlexiMap, which the
				// constructors shown always put there.
				FlexiMap rsts = (FlexiMap)m_resourceSets;

				IResourceSet rs;
				foreach ( DictionaryEntry de in rsts )
				{
					rs = de.Value as IResourceSet;
					retVal.Append( rs.Xml );
				}

				retVal.Append( "\t</ResourceSets>" );
			}

			if ( m_roles != null )
				retVal.Append( string.Format( "\t<Roles>{0}</Roles>", m_roles.Xml ) );

			retVal.Append( string.Format( "</{0}>", m_xmlNodeName ) );

			return retVal.ToString();
		}
		
		public virtual string Xml
		{ 
			get { return this.getXml( "" ); }
		}

		/// <summary>
		/// Constructor for deserializing a SecurityPrincipalBase.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public SecurityPrincipalBase( SerializationInfo info, StreamingContext context )
		{
			// Keys must match those written by GetObjectData, which are id, user, roles,
			// resources, addInfoType and addInfo.
			m_instanceId = info.GetString( "id" );
			m_userName = info.GetString( "user" );
			m_xmlNodeName = "SecurityPrincipal";
			m_roles = (FlexiMap)info.GetValue( "roles", typeof( FlexiMap ) );
			m_resourceSets = (FlexiMap)info.GetValue( "resources", typeof( FlexiMap ) );

			string val = null;
			// Additional info is written only when present; a missing entry throws here and the
			// exception is swallowed, leaving m_additionalInfo null.
			try
			{
				val = info.GetString( "addInfoType" );
				if ( val != null )
				{
					// The stored name comes from Type.ToString, so Type.GetType can return null
					// for a type outside the loaded or core assemblies.
					Type typAddInfo = Type.GetType( val );
					this.m_additionalInfo = (INameAddressSupport)info.GetValue( "addInfo", typAddInfo );
				}
			}

			catch( Exception )
			{
			}

			m_rolesCall = Application.currentApp.securityMgr.defaultRolesCall;
		}

		/// <summary>
		/// Serializes this principal into binary format.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			info.AddValue( "id", m_instanceId );
			info.AddValue( "user", m_userName );

			info.AddValue( "roles", m_roles );
			info.AddValue( "resources", m_resourceSets );
			
			if  ( m_additionalInfo != null )
			{
				// The runtime type name is stored so that deserializing can ask for the same
				// concrete type.
				info.AddValue( "addInfoType", m_additionalInfo.GetType().ToString() );
				info.AddValue( "addInfo", m_additionalInfo );
			}
		}

		public IEnumerator GetEnumerator()
		{
			return m_resourceSets.GetEnumerator();
		}
	}
}
