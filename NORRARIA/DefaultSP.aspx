<%@ Page Language="C#" AutoEventWireup="true" Inherits="NORRARIA.DefaultSP" %>
<!DOCTYPE html>
<html><head><title>CyviRel</title><link rel="stylesheet" href="css/custom.aspx" /><script src="js/app.js"></script></head>
<body onload="showSession()">
<form id="form1" runat="server">
    <input type="hidden" id="hdnCurrentUrl" runat="server" />
    <p>Signed in as <span id="user"></span>. <a href="logout.aspx">Log out</a></p>
</form>
</body></html>
