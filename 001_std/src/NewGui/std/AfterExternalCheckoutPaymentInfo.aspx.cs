/*
 * Finishes an externally hosted payment when the page renders, then steers checkout. The payment
 * process completes the external processing; on success the checkout step is marked completed and
 * the flow moves forward, otherwise it moves back.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using eComPayment.Gui;
using Swaf.BizObj;
using Swaf.Gui;
using Alronia.Gui.AspNet.Ajax;

namespace NewGui.std
{
    public partial class AfterExternalCheckoutPaymentInfo : PelvotoBasePage
    {
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            IPaymentProcessingBizProc proc = null;
            IBizObj bizObj = null;
            PaymentProcessResults result = default(PaymentProcessResults);

            // The "as" cast gives null when the payment process lacks the processing interface,
            // leaving result at its default.
            proc = payment.TheBizProc as IPaymentProcessingBizProc;
            if (proc != null)
            {
                result = proc.completeExternalPaymentProcessing();
            }
            if (result == PaymentProcessResults.paymentSuccess && bizObj != null)
                payment.TheBizProc.updateBizObj(bizObj);

            if (result == PaymentProcessResults.paymentSuccess)
            {
                // The completed flag is set on the current checkout object before MoveNext fires.
                checkout.TheBizProc.CurrentBizObj.put("stepCompleted", true);
                checkout.TheBizProc.Actions["MoveNext"].trigger();
            }
            else
                checkout.TheBizProc.Actions["MovePrev"].trigger();
        }
    }
}
