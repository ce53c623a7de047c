<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.RedirectLogin" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body><form id="form1" runat="server">
<script type="text/javascript">top.location.href = 'login.aspx?<%= HttpUtility.JavaScriptStringEncode(Request.QueryString.ToString()) %>';</script>
</form></body></html>
