namespace NewGui.std
{
    public partial class AfterExternalCheckoutPaymentInfo
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::Swaf.Gui.AspNet2.BizProc orderBP;
        protected global::Swaf.Gui.AspNet2.BizProc checkout;
        protected global::Swaf.Gui.AspNet2.BizProc payment;
    }
}
