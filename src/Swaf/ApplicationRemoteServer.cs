/*
 * Exposes the process to remote callers through .NET Remoting. ApplicationRemoteServer is built
 * once per process; it opens a TCP channel, an HTTP channel or both, publishes
 * ApplicationRemoteAccess on them, and hooks the application's shutdown event so the channels get
 * unregistered. ApplicationRemoteAccess keeps no state: every call is forwarded to the global
 * application's session management. executeRule gets the caller's session application and makes it
 * the current application while it validates the session principal and runs the named rule, then
 * restores the previous current application.
 */
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
//
// One of these classes is needed per process
//

namespace Swaf
{
	using System.Collections;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Runtime.Remoting.Channels.Http;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Messaging;

	/// <summary>
	/// ApplicationRemoteServer set up the TCP/IP channel to all external method calls into a process
	/// All calls call via the ApplicationRemoteAccess object
	/// </summary>
	public class ApplicationRemoteServer : System.MarshalByRefObject
	{
		/// <summary>
		/// Create the singleton object to support remote process access
		/// </summary>
		/// <param name="name">The process name used to communicate with this process</param>
		/// <param name="tcpPort">The TCP/IP port used to comminicate data between processess</param>
		public ApplicationRemoteServer(string name, string httpPort, string tcpPort, IList additionalRemoteOptions)
		{
			// In browse mode no channel is opened and no shutdown handler is added, so the process
			// accepts no remote calls.
			if(!Application.globalApp.inBrowseMode)
			{
				IChannel channel = null;
				if (tcpPort != null)
				{
					//Create a server channel and register it
					BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
					// Low filter level restricts the binary formatter to deserializing only the
					// types needed for basic remoting.
					serverSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
					BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();

					IDictionary properties = new System.Collections.Hashtable();
					properties["port"] = int.Parse(tcpPort);
					properties["name"] = "tcp" + name;
					// Each option is a two-element string array holding a channel property name
					// and value. The options are applied after port and name, so an option keyed
					// "port" or "name" replaces them. The list is enumerated unconditionally, so
					// it must not be null whenever a port is given, and a port string that is not
					// a number makes int.Parse throw.
					foreach (string[] sa in additionalRemoteOptions)
						properties[sa[0]] = sa[1];

					channel = new System.Runtime.Remoting.Channels.Tcp.TcpChannel(properties, clientSinkProvider, serverSinkProvider);
					ChannelServices.RegisterChannel(channel);
					// SingleCall creates a fresh ApplicationRemoteAccess for each TCP call, which
					// works because the class has no fields. The object URI is the plain process
					// name.
					RemotingConfiguration.RegisterWellKnownServiceType(typeof(ApplicationRemoteAccess), name, WellKnownObjectMode.SingleCall);
				}
				if (httpPort != null)
				{
					//Create a server channel and register it
					SoapServerFormatterSinkProvider serverSinkProvider = new SoapServerFormatterSinkProvider();
					serverSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

					IDictionary properties = new System.Collections.Hashtable();
					properties["port"] = int.Parse(httpPort);
					properties["name"] = "http" + name;
					foreach (string[] sa in additionalRemoteOptions)
						properties[sa[0]] = sa[1];

					channel = new System.Runtime.Remoting.Channels.Http.HttpServerChannel(properties, serverSinkProvider);
					ChannelServices.RegisterChannel(channel);
					// Over HTTP the same type is published as one shared Singleton under "web"
					// plus the name, so TCP and HTTP callers use different URIs.
					RemotingConfiguration.RegisterWellKnownServiceType(typeof(ApplicationRemoteAccess), "web" + name, WellKnownObjectMode.Singleton);
				}
				Application approot = (Application)Application.globalApp;
				// Registering shutDown here ties channel teardown to application shutdown.
				approot.OnAppShutdown += new AppShutdownRequest(shutDown);
			}
		}
		public void shutDown(IApplication app)
		{
			// Unregisters every channel registered with ChannelServices in this process, including
			// any not created by this constructor.
			foreach (IChannel chan in ChannelServices.RegisteredChannels)
				ChannelServices.UnregisterChannel(chan);
		}
	}
	
	/// <summary>
	/// ApplicationRemoteAccess provides support for external processes to call methods that return IResults objects
	/// </summary>
	public class ApplicationRemoteAccess : System.MarshalByRefObject, ISessionAppManagement
	{
		//Network Access methods
		//Application Singleton ops to Type and Instance create
		public IApplication createSessionApplication(string sessionKey)
		{ return createSessionApplication(sessionKey, false); }

		/// <summary>
		/// The overloads without isTiedToGlobalApp pass false. Each overload only casts the global
		/// application to ISessionAppManagement and forwards the call, so all session behavior
		/// lives there.
		/// </summary>
		public IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp)
		{
			ISessionAppManagement globalAppAsAppInitInstance = (ISessionAppManagement)Application.globalApp;
			return globalAppAsAppInitInstance.createSessionApplication(sessionKey, isTiedToGlobalApp);
		}

		public IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, IDictionary startingSessionValues)
		{
			ISessionAppManagement globalAppMgr = (ISessionAppManagement)Application.globalApp;
			return globalAppMgr.createSessionApplication(sessionKey, isTiedToGlobalApp, startingSessionValues);
		}

		public IApplication createSessionApplication(string sessionKey, Swaf.Security.ISecurityPrincipal currentPrincipal)
		{ return createSessionApplication(sessionKey, false, currentPrincipal); }

		public IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, Swaf.Security.ISecurityPrincipal currentPrincipal)
		{ 
			ISessionAppManagement globalMgr = (ISessionAppManagement)Application.globalApp;
			return globalMgr.createSessionApplication(sessionKey, isTiedToGlobalApp, currentPrincipal);
		}

		public IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, Swaf.Security.ISecurityPrincipal currentPrincipal, IDictionary sessionStartValues)
		{ 
			ISessionAppManagement globalMgr = (ISessionAppManagement)Application.globalApp;
			return globalMgr.createSessionApplication(sessionKey, isTiedToGlobalApp, currentPrincipal, sessionStartValues);
		}

		// Try to locate the session specific object given the sessoin identifier
		public IApplication getExistingSession(string sessionKey)
		{
			ISessionAppManagement globalMgr = (ISessionAppManagement)Application.globalApp;
			return globalMgr.getExistingSession(sessionKey);
		}

		public void appSessionComplete(string sessionKey)
		{
			ISessionAppManagement globalMgr = (ISessionAppManagement)Application.globalApp;
			globalMgr.appSessionComplete(sessionKey);
		}

		/// <summary>
		/// Throws InvalidSessionException when the session application or its session info is null,
		/// or when the session is marked invalid. Otherwise it may replace the session's security
		/// principal with the one sent by the caller.
		/// </summary>
		protected void ValidateSession(IApplication sessionApp, bool isTiedToGlobalApp, string principalUserName, Swaf.Container.INameAddressSupport principalAdditional, string principalInstanceId)
		{
			// Find the local Application.Instance object information
			if (sessionApp == null)
				throw new InvalidSessionException("ValidateSession: Invalid sessionApp == null. principalUserName = " + principalUserName + ", principalAdditional is " + (principalAdditional == null ? "" : "not") +" null, principalInstanceId is " + principalInstanceId);
			ISessionInfo thisInstance = sessionApp.sessionInfo;
			if (thisInstance == null)
				throw new InvalidSessionException("ValidateSession: Invalid sessionApp.sessionInfo == null. principalUserName = " + principalUserName + ", principalAdditional is " + (principalAdditional == null ? "" : "not") + " null, principalInstanceId is " + principalInstanceId);
			if (!thisInstance.isValidSession)
				throw new InvalidSessionException("Session Id " + sessionApp.sessionInfo.sessionId + " is not a valid sessionValidateSession: Invalid sessionApp.sessionInfo == null. principalUserName = " + principalUserName + ", principalAdditional is " + (principalAdditional == null ? "" : "not") + " null, principalInstanceId is " + principalInstanceId);
	
			// Reset local Security instance information if it is different than the SecurityPrincipal instance information
			try
			{
				string localUserPrincipalInstanceId = thisInstance.principalInstanceId;
				string remoteUserPrincipalInstanceId = principalInstanceId;
				string localUserName = thisInstance.principalUserName;
				string remoteUserName = principalUserName;

				if (localUserPrincipalInstanceId == null)
					throw new InvalidSessionException("ValidateSession: Invalid thisInstanceId == null. principalUserName = " + principalUserName + ", principalAdditional is " + (principalAdditional == null ? "" : "not") + " null, principalInstanceId is " + principalInstanceId);
				if (localUserName == null)
					throw new InvalidSessionException("ValidateSession: Invalid thisUserName == null. principalUserName = " + principalUserName + ", principalAdditional is " + (principalAdditional == null ? "" : "not") + " null, principalInstanceId is " + principalInstanceId);
				
				// The principal is replaced only when all of these hold: the security manager has
				// not reset it, the caller's user name is not null, and both the instance id and
				// the user name differ from the local ones. Example: local "alice"/"1" with remote
				// "bob"/"2" switches to bob, but remote "alice"/"2" keeps the local principal.
				if(!thisInstance.principalWasReset // The Security manager had reset the current principal information. i.e. The user did it through the UI
					&& !localUserPrincipalInstanceId.Equals(remoteUserPrincipalInstanceId)
					&& !localUserName.Equals(remoteUserName)
					&& principalUserName != null)
				{
					//Reestablish the session instance information setting the the instance information
					sessionApp.securityMgr.setCurrentPrincipal(principalUserName, principalAdditional, principalInstanceId);
				}
			}
			catch (InvalidSessionException)
			{
				// Session errors raised above pass through unchanged, so callers can tell them
				// apart from the wrapped failures below.
				throw;
			}
			catch (System.Exception ex)
			{
				// Any other failure, such as one from setCurrentPrincipal, becomes an
				// InvalidSessionException carrying the original as its inner exception.
				throw new InvalidSessionException("ValidateSession: Error establishing session for rule call. principalUserName = " + principalUserName + ", principalAdditional is " + (principalAdditional == null ? "" : "not") + " null, principalInstanceId is " + principalInstanceId, ex);
			}
		}

		/// <summary>
		/// The session application comes from createSessionApplication on the global application
		/// before any validation, and its sessionInfo then decides whether the call may proceed.
		/// </summary>
		public IResults executeRule(string sessionId, bool isTiedToGlobalApp, string userName, Swaf.Container.INameAddressSupport additionalInfo, string instanceId, string currentCulture, string methodName, ICollection ruleParams, bool multiCall)
		{
			IResults results = null;
			IApplication sessionApp = ((ISessionAppManagement)Application.globalApp).createSessionApplication(sessionId, isTiedToGlobalApp);
			IApplication savedAppSessionContext = Application.currentApp;
			// Swapping Application.currentApp makes code run by the rule see the session
			// application. The saved value is restored in finally even when validation or the rule
			// throws, so later code does not keep running against this session.
			Application.currentApp = sessionApp;
			try
			{
				ValidateSession(sessionApp, isTiedToGlobalApp, userName, additionalInfo, instanceId);
				results = ((Swaf.BizRule.ISimpleRuleExecutor)sessionApp.ruleMgr).execute(methodName, ruleParams, multiCall);
			}
			catch (InvalidSessionException)
			{
				// InvalidSessionException is rethrown as is; every other exception is wrapped in a
				// CallException naming the method, the user and the machine.
				throw;
			}
			catch (System.Exception ex)
			{
				throw new Swaf.Call.CallException("Failed to call method " + methodName + " for user " + userName + " on system " + System.Environment.MachineName + ".", ex);
			}
			finally
			{
				Application.currentApp = savedAppSessionContext;
			}
			return results;
		}
		/// <summary>
		/// Same flow as the overload above, but ruleParams arrives as one object: an object[] is
		/// passed through as the argument list, and anything else becomes a one-element array.
		/// Example: "abc" becomes { "abc" }, a two-element object[] stays two arguments, and null
		/// becomes { null } because null as object[] is null.
		/// </summary>
		public IResults executeRule(string sessionId, bool isTiedToGlobalApp, string userName, Swaf.Container.INameAddressSupport additionalInfo, string instanceId, string currentCulture, string methodName, object ruleParams)
		{
			IResults results = null;
			IApplication sessionApp = ((ISessionAppManagement)Application.globalApp).createSessionApplication(sessionId, isTiedToGlobalApp);
			IApplication savedAppSessionContext = Application.currentApp;
			Application.currentApp = sessionApp;
			try
			{
				ValidateSession(sessionApp, isTiedToGlobalApp, userName, additionalInfo, instanceId);
				// RemotingRuleMgrCall sends one parameter as itself, several as an array.
				results = ((Swaf.BizRule.ISimpleRuleExecutor)sessionApp.ruleMgr).execute(methodName, ruleParams as object[] ?? new object[] { ruleParams });
			}
			catch (InvalidSessionException)
			{
				throw;
			}
			catch (System.Exception ex)
			{
				throw new Swaf.Call.CallException("Failed to call method " + methodName + " for user " + userName + " on system " + System.Environment.MachineName + ".", ex);
			}
			finally
			{
				Application.currentApp = savedAppSessionContext;
			}
			return results;
		}
	}
}
