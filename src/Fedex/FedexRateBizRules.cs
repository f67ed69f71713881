/*
 * Gets FedEx shipping rates for a sales order. getFedexShippingMethods packs the order into boxes
 * and builds a rate request from the company's fedex settings, the warehouse and customer
 * addresses and those boxes. It calls the rate service and turns each returned service into a
 * delivery option priced by its payor-account net charge, recording failures as error entries in
 * the same eComDeliveryOptions object rather than throwing them. The request must be built in
 * order: createRateRequest creates the empty RequestedShipment that the three setup methods then
 * fill.
 */
#define DEBUG
using System;
using System.Web;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BGuid;
using Alronia;
using Swaf.BizRule;
using GarnoRio.FedexRates;
using Guid = Swaf.BGuid.Guid;

namespace Fedex
{
    public class FedexRateBizRules : BaseBizRules
    {
        /// <summary>
        /// Adds the company's FedEx account (settings.fedex) to the company settings columns, as one
        /// column holding its XML.
        /// </summary>
        public IBizObjList getFedexCompanySettingsDbFields(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            // Appends to the incoming column list and returns that same list, so resultValue must
            // be an IBizObjList or insertNew fails with a null reference.
            IBizObjList fields = resultValue as IBizObjList;
            IBizObj fld = fields.insertNew();
            fld.put("dbName", "fedex");
            fld.put("bizObjName", "fedex");
            fld.put("aliasName", "fedex");
            fld.put("dbType", "Text");
            return fields;
        }

        public IBizObj getFedexShippingMethods(IApplication app, IRuleContext context, IBizObj fedexProvider, IBizObj order)
        {
            IResults results = null;

            // Both lists are filled in place, and this object is returned whatever happens below.
            IBizObj options = app.bizObjMgr.create("eComDeliveryOptions");
            IBizObjList methodInfos = options["options"] as IBizObjList;
            IBizObjList errors = options["errors"] as IBizObjList;

            IBizObj destAddr = (IBizObj)order["orderContact.defaultAddress"];
            // Rates are asked for only when the destination has a city, a country code and a zip
            // code; otherwise the options come back with no methods and no errors.
            if (!Cmn.IsEmpty(destAddr["city"]) && !Cmn.IsEmpty(destAddr["country.regionCode"]) && !Cmn.IsEmpty(destAddr["zipCode"]))
            {
                // Boxes are packed for this provider's id, and when none result no request is
                // sent.
                IBizObjList shippingBoxesRequested = ShipBoxCalc.SalesOrderShippingBoxCalculator.calcShippingBoxes(order, (Guid)fedexProvider["id"]);

                if (shippingBoxesRequested.numElements > 0)
                {
                    RateRequest request = this.createRateRequest(app);

                    // The shipper address is the default address of the order's source warehouse;
                    // an order without a warehouse gets no rates and no error.
                    IBizObj providerOrigAddress = order["sourceWarehouse"] as IBizObj;
                    if (providerOrigAddress != null)
                    {
                        this.setupRequestAddresses(app, request, (IBizObj)providerOrigAddress["defaultAddress"], (IBizObj)order["orderContact.defaultAddress"]);
                        this.setupPaymentInfo(app, request);
                        this.setupShipmentBoxes(app, request, shippingBoxesRequested);

                        RateService rateService = new RateService();
                        // Only when useSandbox is false is the URL replaced by the resolved
                        // $FedexRateServiceUrl$ resource; otherwise the service keeps its built-in
                        // URL.
                        if ((bool)ActiveCompany["settings.fedex.useSandbox"] == false)
                            rateService.Url = app.resMgr.resolve("$FedexRateServiceUrl$");
                        try
                        {
                            RateReply reply = rateService.getRates(request);

                            // NOTE and WARNING replies still count as success, and any other
                            // severity becomes a single error entry.
                            if (reply.HighestSeverity == NotificationSeverityType.SUCCESS ||
                                reply.HighestSeverity == NotificationSeverityType.NOTE ||
                                reply.HighestSeverity == NotificationSeverityType.WARNING)
                            {
                                IFlexiMap codeRates = new FlexiMap();
                                codeRates["name"] = "FedEx";
                                foreach (RateReplyDetail detail in reply.RateReplyDetails)
                                {
                                    // One delivery option per returned service, and all of them
                                    // share the same box list.
                                    IBizObj methodInfo = methodInfos.insertNew();
                                    methodInfo["id"] = new Guid();
                                    methodInfo["provider"] = fedexProvider;
                                    methodInfo["shippingBoxes"] = shippingBoxesRequested;
                                    methodInfo["deliveryMethodName"] = cleanupMethodName(detail.ServiceType.ToString());

                                    foreach (RatedShipmentDetail shipDetail in detail.RatedShipmentDetails)
                                    {
                                        // The first payor-account rate sets the price; a service
                                        // with none gets no shippingTotal.
                                        if (shipDetail.ShipmentRateDetail.RateType == ReturnedRateType.PAYOR_ACCOUNT)
                                        {
                                            methodInfo["shippingTotal"] = shipDetail.ShipmentRateDetail.TotalNetCharge.Amount;
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Only the first notification is copied into the error details.
                                IBizObj errInfo = errors.insertNew();
                                IFlexiMap errMap = new FlexiMap();
                                errInfo["errorMessageId"] = "Error-GeneralDeliveryFailure";
                                errMap["code"] = reply.Notifications[0].Code;
                                errMap["longMessage"] = reply.Notifications[0].Message;
                                errMap["source"] = reply.Notifications[0].Source;
                                errMap["severity"] = reply.Notifications[0].Severity.ToString();
                                errInfo["errorInfo"] = errMap;
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception from the call becomes a ServiceUnavailable error, with
                            // the exception message stored as its source.
                            IBizObj errInfo = errors.insertNew();
                            IFlexiMap errMap = new FlexiMap();
                            errInfo["errorMessageId"] = "Error-GeneralDeliveryFailure";
                            errMap["code"] = "ServiceUnavailable";
                            errMap["longMessage"] = "FedEx RateService is unavailable";
                            errMap["source"] = e.Message;
                            errInfo["errorInfo"] = errMap;
                        }
                    }
                }
            }

            return options;
        }

        public IBizObjList calculateBoxesForFedexShipping(IApplication app, IRuleContext context, IBizObj salesOrder)
        {
            // Starts as an empty list, which is returned when the company has no delivery provider
            // whose bizObjType is Fedex.
            IBizObjList res = app.bizObjMgr.createList("ShippingBox");
            // The boxes of the company's FedEx provider (the one whose get<bizObjType>ShippingMethods is getFedexShippingMethods).
            IBizObj fedexProvider = ((IBizObjList)context.RuleGroup.execute(context, "getCompanyDeliveryProviders").CallResults).search("bizObjType", "Fedex");
            if (fedexProvider != null)
                res = ShipBoxCalc.SalesOrderShippingBoxCalculator.calcShippingBoxes(salesOrder, (Guid)fedexProvider["id"]);

            return res;
        }

        protected RateRequest createRateRequest(IApplication app)
        {
            RateRequest request = new RateRequest();

            //Authentication detail
            request.WebAuthenticationDetail = new WebAuthenticationDetail();
            request.WebAuthenticationDetail.UserCredential = new WebAuthenticationCredential();
            request.ClientDetail = new ClientDetail();

            // Key and password come from the active company's fedex settings, as do the account
            // and meter numbers below.
            request.WebAuthenticationDetail.UserCredential.Key = (string)ActiveCompany["settings.fedex.accountKey"];
            request.WebAuthenticationDetail.UserCredential.Password = (string)ActiveCompany["settings.fedex.password"];

            request.ClientDetail.AccountNumber = (string)ActiveCompany["settings.fedex.accountNum"];
            request.ClientDetail.MeterNumber = (string)ActiveCompany["settings.fedex.meterNum"];

            //Transaction Detail
            request.TransactionDetail = new TransactionDetail();
            request.TransactionDetail.CustomerTransactionId = "Rates Available Service"; //This is a reference field for the customer.  Any value can be used and will be provided in the response.

            //Version
            request.Version = new VersionId();

            //by calling the server for transit info, we can avoid calaCulating the dates again
            request.ReturnTransitAndCommit = true;
            // XML-serialised proxies send an optional value only when its Specified flag is true,
            // so without this line ReturnTransitAndCommit would be left out of the request.
            request.ReturnTransitAndCommitSpecified = true;

            // Both carrier codes are requested, so one reply can carry services of each and yield
            // several delivery options.
            request.CarrierCodes = new CarrierCodeType[2];
            request.CarrierCodes[0] = CarrierCodeType.FDXE;
            request.CarrierCodes[1] = CarrierCodeType.FDXG;

            //Shipment info
            request.RequestedShipment = new RequestedShipment();

            // RequestedShipment is returned empty, and setupRequestAddresses, setupPaymentInfo and
            // setupShipmentBoxes must run after this to fill it.
            return request;
        }

        protected void setupRequestAddresses(IApplication app, RateRequest request, 
                                                IBizObj sourceAddr, IBizObj destAddr)
        {
            request.RequestedShipment.Shipper = new Party();
            request.RequestedShipment.Shipper.Address = new Address();

            // Only street1 is sent as a street line, for the shipper and the recipient alike.
            request.RequestedShipment.Shipper.Address.StreetLines = new string[] { (string)sourceAddr["street1"] };
            request.RequestedShipment.Shipper.Address.City = (string)sourceAddr["city"];
            request.RequestedShipment.Shipper.Address.StateOrProvinceCode = (string)sourceAddr["stateProvince"];
            request.RequestedShipment.Shipper.Address.PostalCode = (string)sourceAddr["zipCode"];
            request.RequestedShipment.Shipper.Address.CountryCode = (string)sourceAddr["country.regionCode"];

            request.RequestedShipment.Recipient = new Party();
            request.RequestedShipment.Recipient.Address = new Address();

            request.RequestedShipment.Recipient.Address.StreetLines = new string[] { (string)destAddr["street1"] };
            request.RequestedShipment.Recipient.Address.City = (string)destAddr["city"];
            string countryCode = (string)destAddr["country.regionCode"];
            // The recipient's state or province is sent only when the country code is exactly
            // "US", while the shipper's is always sent.
            if ("US".CompareTo(countryCode) == 0)
                request.RequestedShipment.Recipient.Address.StateOrProvinceCode = (string)destAddr["stateProvince"];
            request.RequestedShipment.Recipient.Address.PostalCode = (string)destAddr["zipCode"];
            request.RequestedShipment.Recipient.Address.CountryCode = countryCode;
            // Every recipient is rated as a residential address.
            request.RequestedShipment.Recipient.Address.Residential = true;
            request.RequestedShipment.Recipient.Address.ResidentialSpecified = true;
        }

        protected void setupPaymentInfo(IApplication app, RateRequest request)
        {
            //Payment information
            request.RequestedShipment.ShippingChargesPayment = new Payment();
            // Charges are billed to the sender under the same account number as the client detail.
            request.RequestedShipment.ShippingChargesPayment.PaymentType = PaymentType.SENDER;
            request.RequestedShipment.ShippingChargesPayment.PaymentTypeSpecified = true;
            request.RequestedShipment.ShippingChargesPayment.Payor = new Payor();
            request.RequestedShipment.ShippingChargesPayment.Payor.AccountNumber = (string)ActiveCompany["settings.fedex.accountNum"];

            //Request shipment rates.
            request.RequestedShipment.DropoffType = DropoffType.REGULAR_PICKUP;

            // Insured value is zero US dollars for the shipment, and each package below is set the
            // same way.
            request.RequestedShipment.TotalInsuredValue = new Money();
            request.RequestedShipment.TotalInsuredValue.Amount = 0;
            request.RequestedShipment.TotalInsuredValue.Currency = "USD";
            // Ship time is the moment the request is built, in local time.
            request.RequestedShipment.ShipTimestamp = DateTime.Now;
            request.RequestedShipment.ShipTimestampSpecified = true;

            // This constant appears to be the only model that works without specifying individual package types
            request.RequestedShipment.RateRequestTypes = new RateRequestType[1];
            request.RequestedShipment.RateRequestTypes[0] = RateRequestType.LIST;
        }

        // setup the shipment packaging for either a single package, or multiple packages
        protected void setupShipmentBoxes(IApplication app, RateRequest request, IBizObjList boxes)
        {
            // PackageCount is sent as text, so three boxes give "3" and a three-element package
            // array.
            request.RequestedShipment.PackageCount = boxes.numElements.ToString();
            request.RequestedShipment.PackageDetail = RequestedPackageDetailType.INDIVIDUAL_PACKAGES;

            request.RequestedShipment.RequestedPackages = new RequestedPackage[boxes.numElements];
            int index = 0;
            foreach (IBizObj box in boxes)
            {
                request.RequestedShipment.RequestedPackages[index] = new RequestedPackage();
                request.RequestedShipment.RequestedPackages[index].Weight = new Weight();
                // A box's maximum weight is sent as its package weight.
                request.RequestedShipment.RequestedPackages[index].Weight.Units = getWeightUnitFromName((string)box["maxWeight.unit"]);
                request.RequestedShipment.RequestedPackages[index].Weight.Value = (decimal)box["maxWeight.amount"];
                request.RequestedShipment.RequestedPackages[index].Dimensions = new Dimensions();
                // Dimensions become whole numbers, and Convert.ToInt32 rounds halves to even, so
                // 10.5 gives 10 and 11.5 gives 12; depth is sent as height.
                request.RequestedShipment.RequestedPackages[index].Dimensions.Length = Convert.ToInt32(box["dimensions.length.amount"]).ToString();
                request.RequestedShipment.RequestedPackages[index].Dimensions.Width = Convert.ToInt32(box["dimensions.width.amount"]).ToString();
                request.RequestedShipment.RequestedPackages[index].Dimensions.Height = Convert.ToInt32(box["dimensions.depth.amount"]).ToString();
                // Only the length unit is read, and it is applied to all three dimensions.
                request.RequestedShipment.RequestedPackages[index].Dimensions.Units = getLinearUnitFromName(box["dimensions.length.unit"].ToString());
                request.RequestedShipment.RequestedPackages[index].InsuredValue = new Money();

                request.RequestedShipment.RequestedPackages[index].InsuredValue.Amount = 0;
                request.RequestedShipment.RequestedPackages[index].InsuredValue.Currency = "USD";
                index++;
            }
        }

        protected WeightUnits getWeightUnitFromName(string weightName)
        {
            // Any name not starting with "lb", ignoring case, means kilograms, so "Lbs" gives LB
            // and "oz" gives KG.
            weightName = weightName.ToLower();
            if (weightName.StartsWith("lb"))
                return WeightUnits.LB;
            else
                return WeightUnits.KG;
        }

        protected LinearUnits getLinearUnitFromName(string name)
        {
            // Likewise any name not starting with "in" means centimetres, so "Inches" gives IN and
            // "mm" gives CM.
            name = name.ToLower();
            if (name.StartsWith("in"))
                return LinearUnits.IN;
            else
                return LinearUnits.CM;
        }

        protected string cleanupMethodName(string name)
        {
            // Traced for "FEDEX_2_DAY": first "FEDEX 2 DAY", then "2 DAY", then "2 day", and title
            // case gives "2 Day"; "FEDEX_GROUND" ends as "Ground". Title casing follows the
            // current thread's culture.
            name = name.Replace('_', ' ').Replace("FEDEX ", "").ToLower();
            name = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(name);
            return name;
        }
    }
}
