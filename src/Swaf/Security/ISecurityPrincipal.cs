/*
 * A user principal with roles, resource sets and extra info. It answers role membership and
 * per-resource privilege questions.
 */
using System;
using System.Security.Principal;
using Swaf.Container;
using Swaf.Call;

namespace Swaf.Security
{
	public interface ISecurityPrincipal :  INameAddressSupport
	{
		INameAddressSupport resourceSets{get;}
		INameAddressSupport roles{get;}
		ICall rolesCall{get;}
		bool isUserInRole(String roleName);
		Privileges getPrivilege(string resourceName);
		Privileges getPrivilege(string resourceName, bool useDefaultIfNeeded);
		bool hasPrivilege(string resourceName);
		string userName{get;}
		INameAddressSupport additionalInfo{get;}
		/// <summary>
		/// minPrivilege is a Privileges value; these run from NotSet -1 and None 0 up to Delete 6.
		/// </summary>
		void assert(string resourceName, Privileges minPrivilege);
		string instanceId{get;}
		bool  deepCloneResourceSets {get; set;}
	}
}
