<%@ Page Language="C#" AutoEventWireup="true" Inherits="PelvotoLiveStreamHandler" %>
