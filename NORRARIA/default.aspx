<%@ Page Language="C#" AutoEventWireup="true" Inherits="NORRARIA.login" %>
<!DOCTYPE html>
<html><head><title>Log in</title><script src="js/app.js"></script></head>
<body>
<form id="form1" runat="server" onsubmit="return signIn(this);">
    <p id="message"><%= Request.QueryString["error"] == "true" ? "An error occurred. Please sign in again." : "" %></p>
    <label>User name <input name="username" /></label>
    <label>Password <input name="password" type="password" /></label>
    <input type="submit" value="Log in" />
</form>
</body></html>
