/*
 * Creates security principals in three ways: from a user name with extra info and a roles call,
 * from name-addressable info, or from XML. It also holds the current principal, the resource sets
 * and a default roles call.
 */
using System;
using System.Xml;
using Swaf.Container;
using Swaf.Call;

namespace Swaf.Security
{
	public interface ISecurityManager
	{
		INameAddressSupport resourceSets{get;}
		ISecurityPrincipal currentPrincipal{get;set;}
		ISecurityPrincipal createPrincipal(string UserName, INameAddressSupport additionalInfo, ICall rolesCal);
		ISecurityPrincipal createPrincipal(INameAddressSupport principalInfo);
		ISecurityPrincipal createPrincipal(XmlElement principalEle);
		ICall defaultRolesCall{get;}
		void setCurrentPrincipal(string UserName, INameAddressSupport additionalInfo, String instanceId);
	}
}
