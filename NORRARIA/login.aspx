<%@ Page Language="C#" AutoEventWireup="true" Inherits="NORRARIA.login" %>
<% Server.Transfer("default.aspx", true); %>
