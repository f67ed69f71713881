/*
 * Calls a rule on a remote rule manager over HTTP. It posts a form-encoded body to the base URL
 * joined with m_className; the body holds the rule Id, the serialized first parameter and its type
 * name. Session cookies taken from the application's session data go with the request. The XML
 * reply becomes BasicResults when its root is RuleCallResults; otherwise the root element is
 * returned.
 */
using System;
using System.Xml;
using System.Net;
using System.IO;
using System.Text;

using Swaf;
using Swaf.Filters;
using Swaf.Text;
using Swaf.Configuration;

using Swaf.BizObj;

namespace Swaf.Call
{
      /// <summary>
      /// SimpleWebServiceRuleMgrCall is a class Called by the RuleMgr.callRule to call a rule contained in a SimpleWebRuleManager.
      /// It passes the session cookies held in the app's session data along with the call.
      /// </summary>
      public class SimpleWebServiceRuleMgrCall : BaseCall
      {
            protected String m_serviceURL;
            protected string m_baseDomain;

            public SimpleWebServiceRuleMgrCall(string name, XmlElement initInfo)
                  : base(name, initInfo)
            {
                  IApplication app = Application.currentApp;
                  // The base URL comes from the baseUrl attribute after it passes through
                  // resMgr.resolve.
                  m_baseDomain = app.resMgr.resolve(initInfo.GetAttribute("baseUrl"));
            }


            public SimpleWebServiceRuleMgrCall(IBizObj ruleDef)
                  : base(ruleDef)
            {
                  // When the call is built from a rule definition, the base URL is that
                  // definition's extraInfo field.
                  m_baseDomain = (string) ((INameAddressSupport) ruleDef).get("extraInfo");
            }

            public override object call(params object[] p)
            {
                  IApplication app = Application.currentApp; 
                  // Three arguments starting with an IApplication switch to that application, and
                  // only the third argument is sent; e.g. (app, a, b) sends b.
                  if (p.Length == 3 && p[0] is IApplication)
                  {
                        app = (IApplication) p[0];
                        p = new object[] { p[2] } ;
                  }

                  //----------------------------------------------------------------------


                  HttpWebRequest request = (HttpWebRequest) WebRequest.Create(m_baseDomain + m_className);
                  request.Method = "POST";
                  string sessionIdName = (string)app.sessionData["sidn"];
                  string sessionIdValue = (string)app.sessionData["sidv"];
                  string stubIdName = (string)app.sessionData["stsn"];
                  string stubIdValue = (string)app.sessionData["stsv"];
                  // The header carries two name=value pairs read from the session keys sidn/sidv
                  // and stsn/stsv, e.g. Cookie: N1=V1; N2=V2.
                  request.Headers.Add(String.Format("Cookie: {0}={1}; {2}={3}", 
                              sessionIdName, sessionIdValue, stubIdName, stubIdValue));
                  request.ContentType = "application/x-www-form-urlencoded";

                  // Only the first element returned by calcCallParams is serialized and sent.
                  SerializationInfo sInfo = Serialization.serialize(calcCallParams(p) [0]);
                  // The rule id and the serialized value are escaped with fixupForHttp; the type
                  // name is inserted as is.
                  String strSInfo = String.Format(s_callFormat, app.resMgr.fixupForHttp(Id), app.resMgr.fixupForHttp(sInfo.SerialObject), sInfo.TypeName);
                  request.ContentLength = strSInfo.Length;

                  Stream reqStream = request.GetRequestStream();
                  reqStream.Write(UTF8Encoding.UTF8.GetBytes(strSInfo), 0, strSInfo.Length);
                  reqStream.Close();


                  //----------------------------------------------------------------------

                  WebResponse response = request.GetResponse();
                  Stream resStream = response.GetResponseStream();
                  string strResponse = new StreamReader ( resStream ). ReadToEnd();
                  resStream.Close();
                  XmlDocument doc = new XmlDocument();
                  doc.LoadXml(strResponse);                               


                  // The reply must be well-formed XML, or LoadXml throws. Any other root is handed
                  // back to the caller unchanged.
                  if (doc.DocumentElement.Name.Equals("RuleCallResults"))
                  {
                        return BasicResults.createFromXml(doc.DocumentElement);
                  }

                  return doc.DocumentElement;
            }

            private static string s_callFormat = "rulename={0}&param={1}&paramType={2}";
      }
}
