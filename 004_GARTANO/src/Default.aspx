<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.Default" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body><form id="form1" runat="server"><div id="content"></div></form></body></html>
