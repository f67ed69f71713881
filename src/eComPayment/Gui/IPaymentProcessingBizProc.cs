/*
 * Declares the three payment outcomes and a process contract that validates payment, finishes
 * external payment processing and reports whether the order uses payment.
 */
using Swaf.Gui;
using Swaf.BizObj;


namespace eComPayment.Gui
{
    public enum PaymentProcessResults { paymentFailure, paymentCanceled, paymentSuccess }

    public interface IPaymentProcessingBizProc
    {
        PaymentProcessResults completeExternalPaymentProcessing();
        bool isOrderUsingPayment { get; }
        PaymentProcessResults validatePaymentProcessing();
    }


}
