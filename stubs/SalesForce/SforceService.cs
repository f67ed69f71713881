// Stand-in for the SalesForce partner web service proxy (ScsCore.SalesForcePartner): a SOAP
// client with only the calls the SalesForce business rules make (login, create, update). It
// posts to Url, which comes from the appSetting "ScsCore.SalesForcePartner.SforceService", else
// the environment variable SALESFORCE_URL (default http://127.0.0.1:8089/services/Soap/u/, where
// stubs/SalesForceStandIn answers); after login the callers switch to the serverUrl the login returned.
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace ScsCore.SalesForcePartner
{
	[WebServiceBinding(Name = "SoapBinding", Namespace = "urn:partner.soap.sforce.com")]
	public class SforceService : SoapHttpClientProtocol
	{
		public SessionHeader SessionHeaderValue;

		public SforceService()
		{
			Url = ConfigurationManager.AppSettings["ScsCore.SalesForcePartner.SforceService"] ?? System.Environment.GetEnvironmentVariable("SALESFORCE_URL") ?? "http://127.0.0.1:8089/services/Soap/u/";
		}

		[SoapDocumentMethod("", RequestNamespace = "urn:partner.soap.sforce.com", ResponseNamespace = "urn:partner.soap.sforce.com", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("result")]
		public LoginResult login(string username, string password)
		{
			return (LoginResult)Invoke("login", new object[] { username, password })[0];
		}

		[SoapHeader("SessionHeaderValue")]
		[SoapDocumentMethod("", RequestNamespace = "urn:partner.soap.sforce.com", ResponseNamespace = "urn:partner.soap.sforce.com", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("result")]
		public SaveResult[] create([XmlElement("sObjects")] sObject[] sObjects)
		{
			return (SaveResult[])Invoke("create", new object[] { sObjects })[0];
		}

		[SoapHeader("SessionHeaderValue")]
		[SoapDocumentMethod("", RequestNamespace = "urn:partner.soap.sforce.com", ResponseNamespace = "urn:partner.soap.sforce.com", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("result")]
		public SaveResult[] update([XmlElement("sObjects")] sObject[] sObjects)
		{
			return (SaveResult[])Invoke("update", new object[] { sObjects })[0];
		}
	}

	[XmlType(Namespace = "urn:partner.soap.sforce.com")]
	[XmlRoot(Namespace = "urn:partner.soap.sforce.com", IsNullable = false)]
	public class SessionHeader : SoapHeader
	{
		public string sessionId;
	}

	[XmlType(Namespace = "urn:partner.soap.sforce.com")]
	public class LoginResult
	{
		public bool passwordExpired;
		public string serverUrl;
		public string sessionId;
	}

	/// <summary>A record: its type ("Contact", "Lead"), id and fields (one element each).</summary>
	[XmlType(Namespace = "urn:sobject.partner.soap.sforce.com")]
	public class sObject
	{
		public string type;
		public string Id;
		[XmlAnyElement]
		public XmlElement[] Any;
	}

	[XmlType(Namespace = "urn:partner.soap.sforce.com")]
	public class SaveResult
	{
		[XmlElement("errors")]
		public Error[] errors;
		public string id;
		public bool success;
	}

	[XmlType(Namespace = "urn:partner.soap.sforce.com")]
	public class Error
	{
		public string message;
		public string statusCode;
	}
}
