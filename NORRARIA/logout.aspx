<%@ Page Language="C#" AutoEventWireup="true" Inherits="NORRARIA.logout" %>
<!DOCTYPE html>
<html><head><title>Log out</title><script src="js/app.js"></script></head>
<body onload="signOut()"><p>Logging out...</p></body></html>
