<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.ErrorPage" %>
<!DOCTYPE html>
<html><head id="Head1" runat="server"><title>Error</title></head>
<body><div id="messageDiv" runat="server"></div><div id="errorDiv" runat="server"></div>
<a href="login.aspx">Log in</a></body></html>
