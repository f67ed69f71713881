/*
 * Runs a business rule on a remote server over HTTP. The rule parameter is serialized and POSTed
 * as a form-encoded body to the base URL joined with the class name, and session cookies come from
 * the application's session data. The reply is loaded as XML and turned into rule results when its
 * root is RuleCallResults.
 */
using System;
using System.Xml;
using System.Text;
using System.IO;
using System.Net;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.Call
{
  public class SimpleWebServiceRuleMgrCall : BaseCall
  {
    protected string m_serviceURL;
    protected string m_baseDomain;
    private static string s_callFormat = "rulename={0}&param={1}&paramType={2}";

    public SimpleWebServiceRuleMgrCall(string name, System.Xml.XmlElement initInfo)
      : base(name, initInfo)
    {
      IApplication app = Application.currentApp;
      m_baseDomain = app.resMgr.resolve(initInfo.GetAttribute("baseUrl"));
    }

    public SimpleWebServiceRuleMgrCall(IBizObj ruleDef)
      : base(ruleDef)
    {
      m_baseDomain = (string)((INameAddressSupport)ruleDef).get("extraInfo");
    }

    public override object call(params object[] p)
    {
      IApplication app = Application.currentApp;

      // When there are three arguments and the first is an application, that application's session
      // and resources are used and only the third argument is sent; the second is dropped.
      if (p.Length == 3 && p[0] is IApplication)
      {
        app = (IApplication)p[0];
        p = new object[] { p[2] };
      }

      HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(m_baseDomain + m_className);
      webRequest.Method = "POST";

      string sidn = (string)app.sessionData["sidn"];
      string sidv = (string)app.sessionData["sidv"];
      string stsn = (string)app.sessionData["stsn"];
      string stsv = (string)app.sessionData["stsv"];

      // The four session values form two name=value cookie pairs.
      webRequest.Headers.Add(String.Format("Cookie: {0}={1}; {2}={3}", sidn, sidv, stsn, stsv));

      webRequest.ContentType = "application/x-www-form-urlencoded";

      // Only the first value returned by calcCallParams is serialized and sent.
      Serialization.SerializationInfo si = Serialization.serialize(calcCallParams(p)[0]);
      string fixup;
      fixup = app.resMgr.fixupForHttp(Id);

      // The rule id and the serialized object pass through fixupForHttp before going into the form
      // body; the type name is inserted as it is.
      string s_callBody = String.Format(s_callFormat, fixup, app.resMgr.fixupForHttp(si.SerialObject), si.TypeName);

      webRequest.ContentLength = s_callBody.Length;

      System.IO.Stream os = webRequest.GetRequestStream();
      os.Write(System.Text.UTF8Encoding.UTF8.GetBytes(s_callBody), 0, s_callBody.Length);

      os.Close(); //  Must close the stream.
      WebResponse resp = webRequest.GetResponse();

      System.IO.Stream iStream = resp.GetResponseStream();

      string result = new StreamReader(iStream).ReadToEnd();
      iStream.Close();

      XmlDocument r = new XmlDocument();
      r.LoadXml(result);

      // Any other root element is returned as the raw XmlElement, for the caller to interpret.
      if (r.DocumentElement.Name.Equals("RuleCallResults"))
        return BasicResults.createFromXml(r.DocumentElement);
      else
        return r.DocumentElement;
    }
  }
}
