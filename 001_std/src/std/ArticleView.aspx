<%@ Page Language="C#" AutoEventWireup="true" Inherits="Alronia.Gui.AspNet.Ajax.PelvotoBasePage" %>
<%-- /articles/PID_ID.aspx and /articles/ID.aspx (AlroniaGlobal) come here with gArt1pid and gArt1id (unique titles,
     as the site links them): the article's title and body.
     The display's template (RawHtml) reads the fields with its getBizObj: under Mono, Page.ParseControl cannot build
     the server controls a template names (CS1576). --%>
<!DOCTYPE html>
<html>
<head runat="server">
	<title>Article</title>
</head>
<body>
	<form id="form1" runat="server">
		<swf:BizProc id="gArt1" runat="server" FactoryName="ArticleManagementBizProc" />
		<snc:PelvotoBizObjDisplay id="article" runat="server" ParentBizProcIds="gArt1" ReadOnlyTemplate="std.ArticleView"
			RawHtml='<h1><%=getBizObj(title)%></h1><div><%=getBizObj(body)%></div>' />
	</form>
</body>
</html>
