<%@ Page Language="C#" AutoEventWireup="true" Inherits="Alronia.Gui.AspNet.Ajax.PelvotoBasePage" %>
<%-- /YellowPages/ID.aspx (AlroniaGlobal) comes here with gArt2id (a unique title): the entry's title
     and body.
     The display's template (RawHtml) reads the fields with its getBizObj: under Mono, Page.ParseControl cannot build
     the server controls a template names (CS1576). --%>
<!DOCTYPE html>
<html>
<head runat="server">
	<title>Yellow Pages</title>
</head>
<body>
	<form id="form1" runat="server">
		<swf:BizProc id="gArt2" runat="server" FactoryName="ArticleManagementBizProc" />
		<snc:PelvotoBizObjDisplay id="entry" runat="server" ParentBizProcIds="gArt2" ReadOnlyTemplate="std.YellowPages"
			RawHtml='<h1><%=getBizObj(title)%></h1><div><%=getBizObj(body)%></div>' />
	</form>
</body>
</html>
