<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.WebServiceSSO" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body>
<asp:Literal ID="litError" runat="server" Visible="false" />
<% if (PopupMode) { %><script type="text/javascript">window.close();</script><% } %>
</body></html>
