using System;
using System.Security.Principal;
using Swaf.Container;
using Swaf.Resource;
using Swaf.Call;
using System.Xml;
using Swaf.Crypto;
using Swaf.BizObj;

namespace Swaf.Security
{
	[Serializable]
	public class DynamicResourcesSecurityPrincipal : SecurityPrincipalBase
	{
		//Constructors...
		public DynamicResourcesSecurityPrincipal(string UserName, 
			INameAddressSupport additionalInfo,
			ICall rolesCall)
			: base (UserName, additionalInfo, rolesCall)
		{
		}
		public DynamicResourcesSecurityPrincipal(XmlElement ele) 
			: base (ele)
		{   
		}

		#region Override BaseSecurityPrincipal
		/// <summary>
		/// Stores the given object as is. Later changes to it by the caller show through here.
		/// </summary>
		public void updateAdditionalInfo (IBizObj info)
		{
			m_additionalInfo = info;
		}
		/// <summary>
		/// Privileges come from m_resourceSets by resource name: a set populated from a list holds
		/// resources, whose effective privilege is used. The second overload passes
		/// useDefaultIfNeeded through to that lookup.
		/// </summary>
		public override Privileges getPrivilege(string resourceName)
		{
			object p = m_resourceSets.get(resourceName);
			return p is IResource ? ((IResource)p).effectivePrivilege : (Privileges)p;
		}
		public override Privileges getPrivilege(string resourceName, bool useDefaultIfNeeded)
		{
			object p = m_resourceSets.get(resourceName, useDefaultIfNeeded);
			return p is IResource ? ((IResource)p).effectivePrivilege : (Privileges)p;
		}
		#endregion
		#region De-Serialization Support
		/// <summary>
		/// Deserialization constructor to go with [Serializable]. The base restores all state.
		/// </summary>
		public DynamicResourcesSecurityPrincipal( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context )
			: base (info, context)
		{
		}
		#endregion
	}
}
