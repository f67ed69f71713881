using Swaf.BizObj;
using Swaf.BGuid;
using eComShipping;

namespace eCom
{
    public enum CreateNewUserStyle { createAndLogin, createDisabled, createCalculated }

    public enum ProductMetaType { Simple, Bundled, WithChild }

    /// <summary>
    /// Ordered from no editing to full editing.
    /// </summary>
    public enum SalesOrderEditLevel { none, veryLimited, basic, full }

    public enum ShippingBoxOption
    {
        NotShippable,
        ShipWithOtherProducts,
        ProductIsShippingBox,
        CustomShippingBoxes
    }

    /// <summary>
    /// Values of the company setting numPaymentTerms below which the checkout needs no payment step
    /// or no choice of payment option.
    /// </summary>
    public enum CompanysNumPaymentTerms { NoPaymentTerms, OnePaymentTerm }

    public enum WizStepOptions
    {
        requiredBeforeCheckout,
        optional,
        mustCompleteBeforeMoveForward
    }

    /// <summary>
    /// Only Success means the sign-up went through; each other value names the input that was
    /// rejected.
    /// </summary>
    public enum eComSignUpResult
    {
        Success,
        InvalidShortName,
        InvalidProductKey,
        ParentCannotCreateChildCompany,
        InvalidNewUserAccount
    }
}
