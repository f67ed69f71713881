<%@ Page Language="C#" AutoEventWireup="true" Inherits="Alronia.Gui.AspNet.Ajax.PelvotoBasePage" %>
<%-- /Blogs/ID.aspx (AlroniaGlobal) comes here with bArtid (a unique title): the blog entry's title
     and body.
     The display's template (RawHtml) reads the fields with its getBizObj: under Mono, Page.ParseControl cannot build
     the server controls a template names (CS1576). --%>
<!DOCTYPE html>
<html>
<head runat="server">
	<title>Blog</title>
</head>
<body>
	<form id="form1" runat="server">
		<swf:BizProc id="bArt" runat="server" FactoryName="ArticleManagementBizProc" />
		<snc:PelvotoBizObjDisplay id="entry" runat="server" ParentBizProcIds="bArt" ReadOnlyTemplate="std.Blog"
			RawHtml='<h1><%=getBizObj(title)%></h1><div><%=getBizObj(body)%></div>' />
	</form>
</body>
</html>
