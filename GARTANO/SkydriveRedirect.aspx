<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.SkydriveRedirect" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body><form id="form1" runat="server"></form>
<script type="text/javascript">
// The cloud drive's sign-in lands here with the access token in the fragment: hand it to the opener.
if (window.opener) {
    window.opener.postMessage(location.hash.replace(/^#/, ''), location.protocol + '//' + location.host);
    window.close();
}
</script>
</body></html>
