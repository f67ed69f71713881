/*
 * Keeps a remote ASP.NET application alive by requesting a URL and reusing the session cookie from
 * the first response, so later pings land in the same server session. The session id is stored in
 * shared application data under a key built from the URL, which ties each ping to the one before
 * it. The second class chooses which local address outgoing HTTP connections bind to, using a
 * preferred IP only for the first few connection attempts.
 */
using System;
using System.Web;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.Logging;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Security;
using Alronia;

namespace Alronia
{
    public class KeepAliveBizRules : BaseBizRules
    {
        /// <summary>
        /// Makes one GET request to the URL; exceptions are caught, so a failed ping does not
        /// propagate to the rule caller.
        /// </summary>
        public void keepAspAppAlive(IApplication app, IRuleContext context, string url) {
            string resp = null;
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                string urlKey = "KA_" + url.Replace(".", "");
                string asid = app.appData.get(urlKey) as string;
                if (asid != null) {
                    req.Headers.Add(string.Format("Cookie: ASP.NET_SessionId={0}", asid));
                }
                using (WebResponse wr = req.GetResponse()) {
                    using (StreamReader reader = new StreamReader(wr.GetResponseStream(), System.Text.Encoding.UTF8)) {
                        // The session id is captured only when none is stored yet, so the first
                        // successful response fixes the session reused by every later ping.
                        if (asid == null) {
                            Match m = s_sid.Match(wr.Headers.ToString());
                            if (m.Success)
                                app.appData.put(urlKey, m.Groups[1].Value);
                        }
                        resp = reader.ReadToEnd();
                    }
                }
            } catch (Exception exc) {
                if (resp != null)
                    Swaf.Application.globalApp.Log.println(LoggingLevels.High, "Exception on KeepAlive: {0}", new Object[] { exc });
            }
        }

        /// <summary>
        /// Captures the session cookie value up to the first semicolon from the response header
        /// text.
        /// </summary>
        private static Regex s_sid = new Regex(@"ASP\.NET_SessionId=([^;]+)");

    }



    /* The IPBinder provides a callback which binds an http connection to a particular ip (or any ip). This class
     * helps if you need to specify different IP addresses at different times.
     */

    
    public class IPBinder
    {
        private string m_prefIP = null;

        public IPBinder(string prefIP) {
            m_prefIP = prefIP;
        }

        /// <summary>
        /// Matches the shape of the ServicePoint endpoint-binding callback; port 0 lets the system
        /// pick the local port.
        /// </summary>
        public IPEndPoint BindIPEndPointCallback(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            // Attempts 0, 1 and 2 bind to the preferred address; from the fourth attempt on, or
            // with no preference, any local address is used.
            if (m_prefIP != null && retryCount < 3)
                return new IPEndPoint(IPAddress.Parse(m_prefIP), 0);
            else
                return new IPEndPoint(IPAddress.Any, 0);
        }
    }
}
