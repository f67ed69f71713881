<%@ Page Language="C#" AutoEventWireup="true" Inherits="NewGui.std.AfterExternalCheckoutPaymentInfo" %>
<%-- The outside payment provider returns here (returnUrl/cancelUrl of BasePaymentProcessor); the page
     completes the payment and moves the checkout wizard on or back. --%>
<!DOCTYPE html>
<html>
<head runat="server">
	<title>Payment</title>
</head>
<body>
	<form id="form1" runat="server">
		<swf:BizProc id="orderBP" runat="server" FactoryName="eComSalesOrderBizProc" />
		<swf:BizProc id="checkout" runat="server" FactoryName="CheckoutWizardBizProc">
			<ParentBizProc id="orderBP" dataId="pid" fieldName="id" />
			<ParentBizProc id="orderBP" dataId="orderInfo" />
		</swf:BizProc>
		<swf:BizProc id="payment" runat="server" FactoryName="SalesOrderPaymentWizardBizProc">
			<ParentBizProc id="orderBP" dataId="orderInfo" />
			<ParentBizProc id="checkout" dataId="info" />
			<State inCheckoutView="true" />
		</swf:BizProc>
	</form>
</body>
</html>
