/*
 * A serializable security principal whose privileges are looked up by resource name in the
 * inherited m_resourceSets, with an overload that passes a flag for falling back to a default
 * entry. Its constructors hand their arguments to the base class, and updateAdditionalInfo
 * replaces the additional-info object with a business object.
 */
using System;
using System.Xml;
using Swaf.BizObj;
using Swaf.Call;
using Swaf.Container;

namespace Swaf.Security
{
    [Serializable()]
    public class DynamicResourcesSecurityPrincipal : SecurityPrincipalBase
    {
        public DynamicResourcesSecurityPrincipal(string UserName, INameAddressSupport additionalInfo, ICall rolesCall)
            : base(UserName, additionalInfo, rolesCall)
        {
        }

        public DynamicResourcesSecurityPrincipal(XmlElement ele)
            : base(ele)
        {
        }

        public void updateAdditionalInfo(IBizObj info)
        {
            m_additionalInfo = info;
        }

        override public Privileges getPrivilege(string resourceName)
        {
            // The lookup result is cast to Privileges, so an entry of another type throws
            // InvalidCastException.
            Privileges privNode = (Privileges)m_resourceSets.get(resourceName);

            return privNode;
        }

        override public Privileges getPrivilege(string resourceName, bool useDefaultIfNeeded)
        {
            Privileges privNode = (Privileges)m_resourceSets.get(resourceName, useDefaultIfNeeded);

            return privNode;
        }

        public DynamicResourcesSecurityPrincipal(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}        
