<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.PluginAuthentication" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body><script type="text/javascript">top.location.href = 'Vaults.aspx' + location.search;</script></body></html>
