/*
 * Handles PayPal Express Checkout payments on top of the credit card processor. The
 * SetExpressCheckout request template and handlePaymentProcessingResponse cover the first step: a
 * success ACK stores the returned token and a redirect URL to PayPal's checkout page.
 * completeExternalPayment later uses that token to call GetExpressCheckoutDetails and copies the
 * payer's name and shipping address into the sales order. When hasFullPay is true it then sends
 * DoExpressCheckoutPayment for the amount. Requests are name=value templates whose $...$ macros
 * are filled by resMgr.resolve, and replies are decoded into dictionaries keyed by upper-case
 * names.
 */
using System;
using System.Collections.Generic;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;

namespace PayPal
{
    /// <summary>
    /// This is the payment processor used by PayPal Express Checkout Shopping Cart.
    /// </summary>
    public class PayPalExpressCheckoutPaymentProcessor : PayPalCreditCardPaymentProcessor
    {
        #region Constructors

        public PayPalExpressCheckoutPaymentProcessor(IApplication app)
            : base(app)
        {
        }

        #endregion

        #region Overrides

        /// <summary>
        /// ACK is lower-cased, so both "Success" and "SuccessWithWarning" count as success; the
        /// outcome goes into paymentControlInfo and the method returns null in both branches.
        /// </summary>
        protected override IBizObj handlePaymentProcessingResponse(IBizObj paymentControlInfo, string paymentCallInfo)
        {
            Dictionary<string, string> resultsNameValues = decodeReply(paymentCallInfo);
            string result = resultsNameValues["ACK"].ToLower();
            if ((result == "success") || (result == "successwithwarning"))
            {
                paymentControlInfo.put("paymentSuccessful", true);
                paymentControlInfo.put("externalPaymentInfo.token", resultsNameValues["TOKEN"]);

                // The host follows UsingSandbox, and the token is appended to the express-checkout
                // command.
                paymentControlInfo.put("redirectUrl",
                    String.Format("https://{0}/cgi-bin/webscr?cmd=_express-checkout&token={1}",
                        (UsingSandbox) ? "www.sandbox.paypal.com" : "www.paypal.com",
                        resultsNameValues["TOKEN"]));
            }
            else
            {
                // Only the first error entry, with the 0 suffix, is copied.
                paymentControlInfo.put("error.code", resultsNameValues["L_ERRORCODE0"]);
                paymentControlInfo.put("error.shortMessage", resultsNameValues["L_SHORTMESSAGE0"]);
                paymentControlInfo.put("error.longMessage", resultsNameValues["L_LONGMESSAGE0"]);
            }

            return null;
        }

        protected override IBizObj completeExternalPayment(IBizObj paymentControlInfo)
        {
            // The type of the results object comes from the payment info's resultsBizObjType.
            IBizObj paymentResults = m_app.bizObjMgr.create((string)m_paymentInfo["resultsBizObjType"]);

            // The details call and any later payment call both go to this same endpoint.
            string url = (UsingSandbox) ? SandboxPaymentProcessingUrl : MainPaymentProcessingUrl;

            FlexiMap macroParams = new FlexiMap();
            NameAddressSupportDictionaryWrapper macroObjs = new NameAddressSupportDictionaryWrapper(macroParams);
            // payerId and grossTotal are added to macroParams later, before the second request is
            // resolved through macroObjs.
            macroParams["token"] = paymentControlInfo.get("externalPaymentInfo.token");
            macroParams["settings"] = m_settings;

            string request = m_app.resMgr.resolve(getExpressCheckoutDetailsRequestTemplate(), macroObjs);
            Dictionary<string, string> resultsNameValues = decodeReply(httpCall(url, request));
            string result = resultsNameValues["ACK"].ToLower();
            // A non-success ACK here records no error and returns the empty results object.
            if ((result == "success") || (result == "successwithwarning"))
            {
                // Without PAYERID the sales order is left unchanged and paymentResults is returned
                // with no payer fields.
                if (resultsNameValues.ContainsKey("PAYERID"))
                {
                    // The customer has okayed everything, so update the sales order with the info...
                    m_salesOrder.put("orderContact.firstName", resultsNameValues["FIRSTNAME"]);
                    m_salesOrder.put("orderContact.lastName", resultsNameValues["LASTNAME"]);

                    m_salesOrder.put("orderContact.defaultAddress.street1", resultsNameValues["SHIPTOSTREET"]);
                    // Only the second street line is treated as optional; the dictionary indexer
                    // throws KeyNotFoundException for any other reply key that is absent.
                    if (resultsNameValues.ContainsKey("SHIPTOSTREET2"))
                        m_salesOrder.put("orderContact.defaultAddress.street2", resultsNameValues["SHIPTOSTREET2"]);
                    m_salesOrder.put("orderContact.defaultAddress.city", resultsNameValues["SHIPTOCITY"]);
                    m_salesOrder.put("orderContact.defaultAddress.stateProvince", resultsNameValues["SHIPTOSTATE"]);
                    m_salesOrder.put("orderContact.defaultAddress.zipCode", resultsNameValues["SHIPTOZIP"]);
                    m_salesOrder.put("orderContact.defaultAddress.country.regionCode", resultsNameValues["SHIPTOCOUNTRYCODE"]);

                    // The assignment expression stores the payer id both in the results and in
                    // macroParams, where the DoExpressCheckoutPayment template reads it as
                    // $payerId$.
                    paymentResults.put("payerId", macroParams["payerId"] = resultsNameValues["PAYERID"]);
                    paymentResults.put("payerStatus", resultsNameValues["PAYERSTATUS"]);

                    // If shipping is not needed, their may be no other payment needed...
                    if (Cmn.IsTrue(paymentControlInfo.get("hasFullPay")))
                    {
                        // The amount already set on paymentControlInfo becomes AMT in the payment
                        // request.
                        macroParams["grossTotal"] = paymentControlInfo.get("paymentResults.amount");

                        request = m_app.resMgr.resolve(getDoExpressCheckoutPaymentRequestTemplate(), macroObjs);
                        resultsNameValues = decodeReply(httpCall(url, request));
                        result = resultsNameValues["ACK"].ToLower();

                        if ((result == "success") || (result == "successwithwarning"))
                        {
                            paymentResults.put("paymentStatus", resultsNameValues["PAYMENTSTATUS"]);
                            paymentResults.put("paymentType", resultsNameValues["PAYMENTTYPE"]);
                            paymentResults.put("orderTime", resultsNameValues["ORDERTIME"]);
                            paymentResults.put("transactionId", resultsNameValues["TRANSACTIONID"]);
                            paymentResults.put("transactionType", resultsNameValues["TRANSACTIONTYPE"]);
                            paymentResults.put("pendingReason", resultsNameValues["PENDINGREASON"]);
                        }
                        else
                        {
                            // As in the first step, only the first error entry is recorded.
                            paymentControlInfo.put("error.code", resultsNameValues["L_ERRORCODE0"]);
                            paymentControlInfo.put("error.shortMessage", resultsNameValues["L_SHORTMESSAGE0"]);
                            paymentControlInfo.put("error.longMessage", resultsNameValues["L_LONGMESSAGE0"]);
                        }
                    }
                    else
                    {
                        // This is just a processing of the new profile info..
                        paymentResults.put("paymentType", "RecurringOnly");
                        // No payment call is made on this path, so the order time is the local UTC
                        // clock rather than a PayPal value.
                        paymentResults.put("orderTime", DateTime.UtcNow);
                    }
                }
            }

            // The same results object is returned on every path, filled only as far as the calls
            // succeeded.
            return paymentResults;
        }

        public override bool IsExternalProcessing
        {
            get { return true; }
        }

        #endregion

        #region Protected methods

        protected string getExpressCheckoutDetailsRequestTemplate()
        {
            // Removing CR and LF joins the lines into one "NAME=value&NAME=value" string; the & at
            // the end of each line keeps the pairs apart.
            return
            @"METHOD=GetExpressCheckoutDetails&
TOKEN=$token$&
USER=$settings.userName$&
PWD=$settings.password$&
SIGNATURE=$settings.signature$&
VERSION=54.0
".Replace("\r", "").Replace("\n", "");
        }

        protected string getDoExpressCheckoutPaymentRequestTemplate()
        {
            // The macros are resolved against macroObjs, so $payerId$ and $grossTotal$ must be set
            // before this template is used.
            return
            @"METHOD=DoExpressCheckoutPayment&
TOKEN=$token$&
PAYMENTACTION=Sale&
PAYERID=$payerId$&
AMT=$grossTotal$&
USER=$settings.userName$&
PWD=$settings.password$&
SIGNATURE=$settings.signature$&
VERSION=54.0
".Replace("\r", "").Replace("\n", "");
        }

        protected override string getPaymentRequestTemplate()
        {
            // The blank lines disappear along with the line breaks, so $lineItemDetails$ follows
            // straight after "TAXAMT=...&"; the currency is fixed to USD and ADDRESSOVERRIDE=1
            // sends the shipping address given here.
            return @"METHOD=SetExpressCheckout&
USER=$settings.userName$&
PWD=$settings.password$&
SIGNATURE=$settings.signature$&
VERSION=54.0&
PAYMENTACTION=Sale&
CURRENCYCODE=USD&

RETURNURL=$returnUrl$&
CANCELURL=$cancelUrl$&
ADDRESSOVERRIDE=1&

NAME=$nvpFullName$&
SHIPTOSTREET=$nvpStreet1$&
SHIPTOSTREET2=$nvpStreet2$&
SHIPTOCITY=$nvpCity$&
SHIPTOSTATE=$nvpState$&
SHIPTOZIP=$nvpZip$&
SHIPTOCOUNTRY=$nvpCountryCode$&
AMT=$grossTotal$&
ITEMAMT=$netTotal$&
SHIPPINGAMT=$shippingTotal$&
TAXAMT=$taxTotal$&

$lineItemDetails$
".Replace("\r", "").Replace("\n", "");
        }

        #endregion
    }
}
