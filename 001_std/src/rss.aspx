<%@ Page Language="C#" AutoEventWireup="true" CodeFile="rss.aspx.cs" Inherits="RssPage" EnableSessionState="ReadOnly"%>

<%@ Import Namespace="PELTARO.DataCommon" %>
