<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.ResourceNotFoundErrorPage" %>
<!DOCTYPE html>
<html><head id="Head1" runat="server"><title>Not found</title></head>
<body><div id="errorDiv" runat="server">The page you requested was not found.</div>
<a href="Default.aspx">Home</a></body></html>
