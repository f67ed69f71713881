<%@ Page Language="C#" AutoEventWireup="true" Inherits="NewGui.std.AfterExternalPayment" %>
<%-- The outside payment gateway returns here: the gateway's payment process ("paypal") checks and
     records the payment, the order's payments ("payment") list it, and the checkout wizard moves on from
     its stored step (this page is no wizard step). --%>
<!DOCTYPE html>
<html>
<head runat="server">
	<title>Payment</title>
</head>
<body>
	<form id="form1" runat="server">
		<swf:BizProc id="orderBP" runat="server" FactoryName="eComSalesOrderBizProc" />
		<swf:BizProc id="checkout" runat="server" FactoryName="ProductWizardCheckoutBizProc">
			<ParentBizProc id="orderBP" dataId="pid" fieldName="id" />
			<ParentBizProc id="orderBP" dataId="orderInfo" />
		</swf:BizProc>
		<swf:BizProc id="payment" runat="server" FactoryName="SalesOrderPaymentBizProc">
			<ParentBizProc id="orderBP" dataId="pid" fieldName="id" />
		</swf:BizProc>
		<swf:BizProc id="paypal" runat="server" FactoryName="SalesOrderPaymentWizardBizProc">
			<ParentBizProc id="orderBP" dataId="orderInfo" />
			<ParentBizProc id="checkout" dataId="info" />
			<State inCheckoutView="true" />
		</swf:BizProc>
	</form>
</body>
</html>
