<%@ Page Language="C#" AutoEventWireup="true" Inherits="Alronia.Gui.AspNet.Ajax.PelvotoBasePage" %>
<%-- /products/PID_ID.aspx and /products/ID.aspx (AlroniaGlobal) come here with pArt1pid and pArt1id (unique titles,
     as the site links them): the product's title and body.
     The display's template (RawHtml) reads the fields with its getBizObj: under Mono, Page.ParseControl cannot build
     the server controls a template names (CS1576). --%>
<!DOCTYPE html>
<html>
<head runat="server">
	<title>Product</title>
</head>
<body>
	<form id="form1" runat="server">
		<swf:BizProc id="pArt1" runat="server" FactoryName="eComProductBizProc" />
		<snc:PelvotoBizObjDisplay id="product" runat="server" ParentBizProcIds="pArt1" ReadOnlyTemplate="std.ProductView"
			RawHtml='<h1><%=getBizObj(title)%></h1><div><%=getBizObj(body)%></div>' />
	</form>
</body>
</html>
