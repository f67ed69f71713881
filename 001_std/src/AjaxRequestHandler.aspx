<%@ Page Language="C#" AutoEventWireup="true" Inherits="AjaxRequestHandler" %>
<form id="form1" runat="server"></form>
