/*
 * Calls a rule on another application through .NET Remoting. Each call gets a proxy for the
 * configured url and picks or creates a server-side client id from a static session map. It then
 * sends the user's identity, browser culture and parameters, and turns a reported remote exception
 * into a local RemotingRuleException. The multi-session switch and the session timeout are static
 * and shared by every instance, so changing them affects all later calls.
 */
using System;
using System.Xml;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Http;

using Swaf.Container;
using Swaf.BizRule;
using Swaf.Config;
using Swaf.BizObj;
using Swaf.Logging;
using Swaf.Security;

namespace Swaf.Call
{
	/// <summary>
	/// Represents a remote "rule" method call, to a SAF app
	/// running on another machine.
	/// </summary>
	public class RemotingRuleMgrCall : BaseCall
	{
		private string m_url = "";
		/// <summary>
		/// Maps a url, or a url plus a session id, to the client id sent to the server. It is
		/// shared by all instances and threads.
		/// </summary>
		private static IMap s_remoteApps;
		private static bool s_useMultiSession;
		private static string s_sessionTimeout;

        public RemotingRuleMgrCall(string id, XmlElement initInfo) : base(id, initInfo)
		{
			IApplication app = Swaf.Application.currentApp;
			m_url = app.resMgr.resolve(initInfo.GetAttribute("url"));
		}

        public RemotingRuleMgrCall(string url, string ruleName, bool worksWithMultiCall) : base(ruleName)
        {
            m_url = Application.currentApp.resMgr.resolve(url);
            m_worksWithMultiCall = worksWithMultiCall;
        }

        public RemotingRuleMgrCall(IBizObj workerInfo) : base(workerInfo)
        {
            // The url comes from the worker object's "extraInfo" field and is resolved like the
            // other constructors' urls.
            m_url = Application.currentApp.resMgr.resolve((string)workerInfo.get("extraInfo"));
        }

		/// <summary>
		/// Client channels are registered once per AppDomain here: TCP and HTTP, both with the binary
		/// formatter (Mono's SOAP formatter cannot read back a DateTime held as an object, as in a
		/// business object's fields). Registering the same channel name again would fail.
		/// </summary>
		static RemotingRuleMgrCall()
		{
            // These defaults hold until configuration sets UseMultiSession or SessionTimeout.
            s_remoteApps = new FlexiMap();
            s_useMultiSession = true;
            s_sessionTimeout = "expire after 10 minutes no use";
			ChannelServices.RegisterChannel(new TcpClientChannel("TcpClient", new BinaryClientFormatterSinkProvider()));
			ChannelServices.RegisterChannel(new HttpClientChannel("HttpClient", new BinaryClientFormatterSinkProvider()));
		}

		public string Url
		{ get { return m_url; } }

        public static bool UseMultiSession
        {
            set { s_useMultiSession = value; }
        }

        public static string SessionTimeout
        {
            get
            {
                // An empty string falls back to "expire in 10 minutes". A null value is returned
                // as it is.
                if (s_sessionTimeout != "")
                {
                    return s_sessionTimeout;
                }
                else
                {
                    return "expire in 10 minutes";
                }
            }
            set { s_sessionTimeout = value; }
        }

        /// <summary>
        /// Converts remote results into a local BasicResults by parsing their XML.
        /// </summary>
        private BasicResults getResults(IResults remoteResults)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(remoteResults.getXml());
            return BasicResults.createFromXml(doc.DocumentElement);
        }

		public override object call(params object[] p)
		{
            IResults rv = null;
			try
			{
                // Activator.GetObject only builds a proxy for the url; the server is first
                // contacted by executeRule.
                ISessionAppManagement remoteProc = (ISessionAppManagement)Activator.GetObject(typeof(ISessionAppManagement), m_url);

                ISecurityPrincipal principal = Application.currentApp.securityMgr.currentPrincipal;
                string clientId = Application.currentApp.sessionId;
                // With multi-session on, url "U" and session "S" give the key "US", so each client
                // session keeps its own entry. With it off, every session calling U shares one
                // entry.
                string objectKey = s_useMultiSession ? m_url + clientId : m_url;
                string serverClientId = (string)s_remoteApps[objectKey];
                // A new entry uses the local session id when multi-session is on, or a fresh GUID
                // shared by all callers of that url when it is off.
                if (serverClientId == null)
                {
                  if (s_useMultiSession)
                  {
                    serverClientId = clientId;
                  }
                  else
                  {
                    System.Guid clientGuid = System.Guid.NewGuid();
                    serverClientId = clientGuid.ToString();
                  }
                  // SessionTimeout is passed as the put's third argument.
                  s_remoteApps.put(objectKey, serverClientId, SessionTimeout);
                }
                // Tells the server whether the id sent is the global application's session id.
                bool isAppId = serverClientId.Equals(Application.globalApp.sessionId);
                // use browser to shape language
                string loc = Application.currentApp.resMgr.CurrentCulture.get("browserCode").ToString();
                // A MultiCallInfo takes the first branch only when this call works with
                // multi-call. Otherwise the parameters go through getParams before being sent.
                object ps = calcCallParams(p);

                if (this.WorksWithMultiCall && ps is MultiCallInfo)
				{
                    MultiCallInfo mci = (MultiCallInfo)ps;
					try
					{
                        rv = remoteProc.executeRule(serverClientId, isAppId, principal.userName, principal.additionalInfo, principal.instanceId, loc, m_methodName, mci.RuleParams, true);
                        // check for remote exception -- throw generic wrapper as local
                        if (rv.ExceptionInfo != null)
						{
                            // The remote exception becomes the inner exception, so its details
                            // travel with the local error.
                            throw new RemotingRuleException(string.Format("Remote rule call failed at url '{0}' for method '{1}'.", m_url, m_methodName), rv.ExceptionInfo);
						}
					}
                    catch (InvalidSessionException)
                    {
                      // InvalidSessionException and RemotingRuleException pass through unchanged.
                      // Any other failure is wrapped in a CallException that names the url and the
                      // rule.
                      throw;
                    }
					catch (RemotingRuleException)
					{
						throw;
					}
					catch (Exception e)
					{
						throw new CallException(
							string.Format("Failed to execute remote rule at '{0}': '{1}'", m_url,
							m_methodName), e);
					}
				}
				else
				{
                    ps = getParams(ps);
					try
					{
                        rv = remoteProc.executeRule(serverClientId, isAppId, principal.userName, principal.additionalInfo, principal.instanceId, loc, m_methodName, ps);
                        // check for remote exception -- throw generic wrapper as local
                        if (rv.ExceptionInfo != null)
                        {
                            throw new RemotingRuleException(string.Format("Remote rule call failed at url '{0}' for method '{1}'.", m_url, m_methodName), rv.ExceptionInfo);
                        }
					}
                    catch (InvalidSessionException)
                    {
                        throw;
                    }
					catch (RemotingRuleException)
					{
						throw;
					}
					catch (Exception e)
					{
						throw new CallException(
							string.Format("Failed to execute remote rule at '{0}': '{1}'", m_url,
							m_methodName), e);
					}
				}
			}
            catch (InvalidSessionException)
            {
              // Lets the exceptions raised or wrapped inside pass unchanged, so only failures such
              // as building the proxy or reading the culture are wrapped here.
              throw;
            }
            catch (RemotingRuleException)
            {
                throw;
            }
			catch (CallException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new CallException(string.Format(
					"Unable to make call to remote rule at '{0}' named '{1}",
					m_url, m_methodName), e);
			}

            // rv is set on every path that reaches this line, because every failure above throws.
            return rv.CallResults;
			}

		/// <summary>
		/// Strips the application and rule name arguments from the parameters
		/// that are passed on to the remote rule.
		/// </summary>
		/// <param name="p">the call parameters</param>
		/// <returns>the single remaining parameter, an array of the remaining parameters,
		/// or the parameters unchanged when they do not start with an application</returns>
		private object getParams(object p)
		{
            object[] x;

            Type t = p.GetType();

            if (!t.IsArray)
            {
                x = new object[] { p };
            }
            else
            {
                x = (object[])p;
            }
			object rv;
			try
			{
				// Skip the Application and Rule name params
                if (x.Length > 0 && x[0] is IApplication)
				{
					// Any IApplication, subclasses included, marks the leading pair. [app, "r", a]
					// gives a, and [app, "r", a, b] gives [a, b].
					if (x.Length == 3)
					{
                        rv = x[2] == null ? null : x[2];
					} 
					else 
					{
						object[] y = new object[x.Length - 2];
						Array.Copy(x, 2, y, 0, y.Length);
                        rv = y;
					} 
				}
				else 
				{
					rv = p;
				}
			} 
			catch (Exception e) 
			{
				// The failure is logged and rethrown unchanged, not wrapped.
				Application.currentApp.Log.println("Invalid paramters for rule call, received exception: {0}",e);
				throw;
			}
			return rv;
		}
	}
}
