<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.WindowsLogin" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body>
<div id="user"><%= HttpUtility.HtmlEncode(identity.Name) %></div>
<div id="vaults"><%= VaultList %></div>
<div runat="server" ID="InvalidVaultError"></div>
</body></html>
