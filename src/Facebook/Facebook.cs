/*
 * Fetches a Facebook user's basic profile through the Graph API. getUserInfo builds a /me URL
 * carrying an access token, which getAccessToken gets by exchanging the stored code, app id and
 * secret. getFbRsp then downloads that URL and maps the JSON reply to a dictionary. Each
 * getUserInfo call fetches a fresh token, so one call makes two HTTP requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.Logging;
using LitJson;

namespace Facebook
{
    // helper class that uses simple message to retrieve facebook basic user info.
    internal class Facebook
    {
        public Facebook(string code, string appId, string secret)
        {
            m_code = code;
            m_appId = appId;
            m_secret = secret;
        }

        /// <summary>
        /// Takes the token from a form-encoded reply, so "access_token=abc&amp;expires=60" yields
        /// "abc"; a reply without the "&amp;expires" part does not match.
        /// </summary>
        static Regex s_token = new Regex("access_token=([^&]+)&expires");

        public IDictionary getUserInfo()
        {
            string getstr = createFbUrl("https://graph.facebook.com/me");
            return getFbRsp(getstr);
        }

        public string getAccessToken()
        {
            // Stays null when the reply doesn't match, and createFbUrl then appends nothing after
            // "access_token=".
            string token = null;
            string url = "https://graph.facebook.com/oauth/access_token?code={0}&client_id={1}&client_secret={2}&redirect_uri=";
            url = String.Format(url, m_code, m_appId, m_secret);
            using (var client = new WebClient())
            {
                var downloaded = client.DownloadString(url);
                Match m = s_token.Match(downloaded);
                if (m.Success)
                    token = m.Groups[1].Value;
            }
            return token;
        }

        protected string createFbUrl(string baseGraph, params string[] nvp)
        {
            StringBuilder url = new StringBuilder();
            url.Append(baseGraph);
            url.Append("?access_token=").Append(getAccessToken());
            foreach (string pair in nvp)
            {
                url.Append("&").Append(pair);
            }
            return url.ToString();
        }

        protected IDictionary getFbRsp(string url)
        {
            // Only the part before the query string is logged, which keeps the token out of these
            // log lines; a null URL logs as null.
            string logUrl = url == null ? null : url.Split('?')[0];
            Application.globalApp.Log.println(LoggingLevels.Low, "getFbRsp: {0}", logUrl);

            using (WebClient c = new WebClient())
            {
                string rsp = c.DownloadString(url);
                Application.globalApp.Log.println(LoggingLevels.Low, "FB: {0} - {1}", logUrl, rsp);
                return JsonMapper.ToObject(rsp) as IDictionary;
            }
        }

        private string m_accessToken;
        private string m_code;
        private string m_appId;
        private string m_secret;
    }
}
