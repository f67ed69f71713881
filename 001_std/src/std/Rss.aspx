<%@ Page Language="C#" AutoEventWireup="true" Inherits="RssPage" EnableSessionState="ReadOnly"%>

