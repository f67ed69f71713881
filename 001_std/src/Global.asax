<%@ Application Language="C#" Inherits="AlroniaGlobal" %>
