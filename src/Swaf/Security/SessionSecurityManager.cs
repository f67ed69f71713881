/*
 * Holds a principal for one session and forwards every other security operation to the global
 * application's security manager. Principal creation, resource sets and the default roles call all
 * come from that global manager. The principal is stored only here, set either directly or through
 * setCurrentPrincipal.
 */
using System;
using System.Security.Principal;
using System.Xml;
using Swaf;
using Swaf.Call;
using Swaf.Config;
using Swaf.Container;

namespace Swaf.Security
{
	/// <summary>
	/// Manages security objects at a session level.
	/// </summary>
	public class SessionSecurityManager : MarshalByRefObject, ISecurityManager
	{
		protected ISecurityManager m_globalSecurityManager;
		
		/// <summary>
		/// The principal for the session.
		/// </summary>
		protected ISecurityPrincipal m_sessionPrincipal;
		
		public SessionSecurityManager()
		{
			// The global manager is captured once, at construction.
			m_globalSecurityManager = Application.globalApp.securityMgr;
		}

		public ISecurityPrincipal currentPrincipal
		{
			get {return m_sessionPrincipal;}
			set {m_sessionPrincipal = value;}
		}

		public INameAddressSupport resourceSets
		{
			get {return m_globalSecurityManager.resourceSets;}
		}

		public ISecurityPrincipal createPrincipal(string UserName, INameAddressSupport additionalInfo, ICall rolesCall)
		{
			return m_globalSecurityManager.createPrincipal(UserName, additionalInfo, rolesCall);
		}

		public ISecurityPrincipal createPrincipal(INameAddressSupport principalInfo)
		{
			return m_globalSecurityManager.createPrincipal(principalInfo);
		}

		public ISecurityPrincipal createPrincipal(XmlElement principalEle)
		{
			return m_globalSecurityManager.createPrincipal(principalEle);
		}

		public ICall defaultRolesCall
		{
			get {return m_globalSecurityManager.defaultRolesCall;}
		}

		public void setCurrentPrincipal(string UserName, INameAddressSupport additionalInfo, string instanceId)
		{
			// The principal is built with the global default roles call. The cast requires the
			// created principal to be a SecurityPrincipalBase so that the instance id can be
			// stamped on it.
			m_sessionPrincipal = createPrincipal(UserName, additionalInfo, m_globalSecurityManager.defaultRolesCall);
			((SecurityPrincipalBase)m_sessionPrincipal).m_instanceId = instanceId;
		}
	}
}
