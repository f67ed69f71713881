/*
 * Payment processor that calls no payment service. It records the sales order, settings and
 * payment info, lets the base class set up the payment data, and marks the payment successful.
 * Both processing URLs are null.
 */
#define DEBUG
using System.Web;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;
using Swaf.BGuid;
using Alronia;

namespace eComPayment
{
    public class GenericCCInfoPaymentProcessor : BasePaymentProcessor
    {
        public GenericCCInfoPaymentProcessor(IApplication app)
            : base(app)
        {
        }

        public override IBizObj processSalesOrderPayment(IBizObj salesOrder, IBizObj paymentInfo)
        {
            // Stored before setupPaymentProcessing runs, since handlePaymentProcessingResponse
            // reads m_paymentInfo.
            m_salesOrder = salesOrder;
            m_settings = (IBizObj)paymentInfo["companyConfiguration"];
            m_paymentInfo = paymentInfo;

            string paymentId;

            IBizObj paymentData = setupPaymentProcessing(out paymentId);

            // Success is set regardless of what setupPaymentProcessing returned.
            paymentData["paymentSuccessful"] = true;

            return paymentData;
        }

        protected override IBizObj handlePaymentProcessingResponse(IBizObj paymentControlInfo, string paymentCallInfo)
        {
            // The result type is named by the payment info's resultsBizObjType, and only the
            // standard card details are copied into it.
            IBizObj results = m_app.bizObjMgr.create((string)m_paymentInfo.get("resultsBizObjType"));
            setupStandardCCInfoIntoResults(results, false);
            return results;
        }

        protected override string SandboxPaymentProcessingUrl
        {
            get
            {
                return null;
            }
        }

        protected override string MainPaymentProcessingUrl
        {
            get
            {
                return null;
            }
        }
    }
}
