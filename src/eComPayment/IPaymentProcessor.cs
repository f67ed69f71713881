/*
 * Payment processor contract that processes an order's payment against a payment term, completes
 * externally handled payments and supplies an external configuration URL.
 */
using Swaf.BizObj;

namespace eComPayment
{
    public interface IPaymentProcessor
    {
        bool IsExternalProcessing { get; }
        IBizObj processSalesOrderPayment(IBizObj order, IBizObj paymentTerm);
        IBizObj completeExternalPayment(IBizObj order, IBizObj paymentProcessingResults);
        string getExternalConfigurationUrl(IBizObj processorInfo);
    }   
}
