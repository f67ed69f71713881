// Stand-in for the FedEx Rate web service proxy (GarnoRio.FedexRates), which is not in the repo.
// It holds only the types and members Fedex/FedexRateBizRules.cs uses. getRates sends the request
// as a SOAP call to Url: by default the "FedexRateServiceUrl" app setting, else a server on
// 127.0.0.1; the rules set the live FedEx URL themselves when a company does not use the sandbox.
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace GarnoRio.FedexRates
{
	[WebServiceBinding(Name = "RateServiceSoapBinding", Namespace = RateService.Ns)]
	public class RateService : SoapHttpClientProtocol
	{
		public const string Ns = "http://fedex.com/ws/rate/v9";

		public RateService()
		{
			Url = ConfigurationManager.AppSettings["FedexRateServiceUrl"] ?? "http://127.0.0.1:8091/web-services/rate";
		}

		[SoapDocumentMethod(Ns + "/getRates", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement("RateReply", Namespace = Ns)]
		public RateReply getRates([XmlElement(Namespace = Ns)] RateRequest RateRequest)
		{
			return (RateReply)Invoke("getRates", new object[] { RateRequest })[0];
		}
	}

	public class RateRequest
	{
		public WebAuthenticationDetail WebAuthenticationDetail;
		public ClientDetail ClientDetail;
		public TransactionDetail TransactionDetail;
		public VersionId Version;
		public bool ReturnTransitAndCommit;
		[XmlIgnore] public bool ReturnTransitAndCommitSpecified;
		[XmlElement("CarrierCodes")] public CarrierCodeType[] CarrierCodes;
		public RequestedShipment RequestedShipment;
	}

	public class WebAuthenticationDetail { public WebAuthenticationCredential UserCredential; }
	public class WebAuthenticationCredential { public string Key; public string Password; }
	public class ClientDetail { public string AccountNumber; public string MeterNumber; }
	public class TransactionDetail { public string CustomerTransactionId; }

	public class VersionId
	{
		public string ServiceId = "crs";
		public int Major = 9;
		public int Intermediate = 0;
		public int Minor = 0;
	}

	public enum CarrierCodeType { FDXC, FDXE, FDXG, FXCC, FXFR, FXSP }

	public class RequestedShipment
	{
		public DateTime ShipTimestamp;
		[XmlIgnore] public bool ShipTimestampSpecified;
		public DropoffType DropoffType;
		public Money TotalInsuredValue;
		public Party Shipper;
		public Party Recipient;
		public Payment ShippingChargesPayment;
		[XmlElement("RateRequestTypes")] public RateRequestType[] RateRequestTypes;
		[XmlElement(DataType = "nonNegativeInteger")] public string PackageCount;
		public RequestedPackageDetailType PackageDetail;
		[XmlElement("RequestedPackageLineItems")] public RequestedPackage[] RequestedPackages;
	}

	public class Party { public Address Address; }

	public class Address
	{
		[XmlElement("StreetLines")] public string[] StreetLines;
		public string City;
		public string StateOrProvinceCode;
		public string PostalCode;
		public string CountryCode;
		public bool Residential;
		[XmlIgnore] public bool ResidentialSpecified;
	}

	public class Payment
	{
		public PaymentType PaymentType;
		[XmlIgnore] public bool PaymentTypeSpecified;
		public Payor Payor;
	}

	public class Payor { public string AccountNumber; }
	public enum PaymentType { SENDER, RECIPIENT, THIRD_PARTY }
	public enum DropoffType { BUSINESS_SERVICE_CENTER, DROP_BOX, REGULAR_PICKUP, REQUEST_COURIER, STATION }
	public enum RateRequestType { ACCOUNT, LIST }
	public enum RequestedPackageDetailType { INDIVIDUAL_PACKAGES, PACKAGE_GROUPS, PACKAGE_SUMMARY }

	public class Money { public string Currency; public decimal Amount; }

	public class RequestedPackage
	{
		public Money InsuredValue;
		public Weight Weight;
		public Dimensions Dimensions;
	}

	public class Weight { public WeightUnits Units; public decimal Value; }
	public enum WeightUnits { KG, LB }

	public class Dimensions
	{
		[XmlElement(DataType = "nonNegativeInteger")] public string Length;
		[XmlElement(DataType = "nonNegativeInteger")] public string Width;
		[XmlElement(DataType = "nonNegativeInteger")] public string Height;
		public LinearUnits Units;
	}

	public enum LinearUnits { CM, IN }

	public class RateReply
	{
		public NotificationSeverityType HighestSeverity;
		[XmlElement("Notifications")] public Notification[] Notifications;
		[XmlElement("RateReplyDetails")] public RateReplyDetail[] RateReplyDetails;
	}

	public enum NotificationSeverityType { ERROR, FAILURE, NOTE, SUCCESS, WARNING }

	public class Notification
	{
		public NotificationSeverityType Severity;
		public string Source;
		public string Code;
		public string Message;
	}

	public class RateReplyDetail
	{
		// The service type is only printed, so any name the server sends is kept as it is.
		public string ServiceType;
		[XmlElement("RatedShipmentDetails")] public RatedShipmentDetail[] RatedShipmentDetails;
	}

	public class RatedShipmentDetail { public ShipmentRateDetail ShipmentRateDetail; }

	public class ShipmentRateDetail
	{
		public ReturnedRateType RateType;
		public Money TotalNetCharge;
	}

	public enum ReturnedRateType { PAYOR_ACCOUNT, PAYOR_LIST, RATED_ACCOUNT, RATED_LIST }
}
