<%@ Page Language="C#" AutoEventWireup="true" CodeFile="PelvotoLiveStreamHandler.aspx.cs" Inherits="PelvotoLiveStreamHandler" %>
