/*
 * Builds the Authorize.Net payment request and reads its reply for the payment flow in
 * BasePaymentProcessor. getPaymentRequestTemplate returns one name=value string whose $...$
 * placeholders name settings, the order total, card details and the billing contact. The two URL
 * properties resolve the live and sandbox endpoints from resource settings.
 * handlePaymentProcessingResponse splits the comma-delimited reply and either fills a results
 * object or writes error fields into paymentControlInfo.
 */
using System;
using System.Web;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.BizRule;
using eComPayment;

namespace AuthorizeNet
{
    public class AuthorizeNetPaymentProcessor : BasePaymentProcessor
    {
        public AuthorizeNetPaymentProcessor(IApplication app) : base(app)
        {}

        /// <summary>
        /// The results object is created in both branches, so after a declined or failed call the
        /// caller still gets a results object, but an empty one, and the error details are in
        /// paymentControlInfo.
        /// </summary>
        protected override IBizObj handlePaymentProcessingResponse(IBizObj paymentControlInfo, string paymentCallInfo)
        {
            IBizObj results = m_app.bizObjMgr.create((string)m_paymentInfo.get("resultsBizObjType"));
            // Splits on the same character the template sends as x_delim_char. The success branch
            // reads up to index 6 and the error branch up to index 3, so a reply with fewer fields
            // throws.
            string [] vals = paymentCallInfo.Split(new Char[]{','});
            string respCode = vals[0];
            // Only a first field of exactly "1" counts as success; any other value, including an
            // empty one, takes the error branch.
            if(respCode.CompareTo("1") == 0)
            {
                paymentControlInfo.put("paymentSuccessful", true);
                setupStandardCCInfoIntoResults(results, false);
                results.put("transactionId", vals[6]);
                results.put("authorizationCode",vals[4]);
                results.put("responseCode", respCode);
                results.put("responseSubcode", vals[1]);
                results.put("avsResponse", vals[5]);
            }
            else
            {
                paymentControlInfo.put("error.code", respCode);
                paymentControlInfo.put("error.shortMessage", vals[2]);
                paymentControlInfo.put("error.longMessage", vals[3]);
            }
            return results;
        }
        protected override string getPaymentRequestTemplate()
        {
            // Replace removes every CR/LF pair, so the result is one string with no line breaks;
            // the trailing '&' on each line is what separates the fields.
            return ("x_login=$settings.loginId$&\r\n"
            +"x_tran_key=$settings.tranKey$&\r\n"
            +"x_version=3.1&\r\n"
            +"x_delim_data=TRUE&\r\n"
            +"x_delim_char=,&\r\n"
            +"x_type=AUTH_CAPTURE&\r\n"
            +"x_method=CC&\r\n"
            +"x_recurring_billing=F&\r\n"
            +"x_amount=$grossTotal$&\r\n"
            +"x_card_num=$paymentInfo.cardNumber$&\r\n"
            +"x_exp_date=$paymentInfo.expireDate.MMyyyy$&\r\n"
            +"x_card_code=$paymentInfo.securityCode$&\r\n"
            +"x_first_name=$salesOrder.billingContact.firstName$&\r\n"
            +"x_last_name=$salesOrder.billingContact.lastName$&\r\n"
            +"x_address=$salesOrder.billingContact.defaultAddress.street1$&\r\n"
            +"x_city=$salesOrder.billingContact.defaultAddress.city$&\r\n"
            +"x_state=$salesOrder.billingContact.defaultAddress.stateProvince$&\r\n"
            +"x_zip=$salesOrder.billingContact.defaultAddress.zipCode$&\r\n"
            +"x_country=$salesOrder.billingContact.defaultAddress.country.englishName$\r\n").Replace("\r\n", "");
        }
        protected override string MainPaymentProcessingUrl { get { return m_app.resMgr.resolve("$AuthorizeNetUrl$"); } }
        protected override string SandboxPaymentProcessingUrl { get { return m_app.resMgr.resolve("$AuthorizeNetSandboxUrl$"); } }
        
    }
}
