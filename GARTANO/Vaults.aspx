<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.Vaults" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title><style>#vaults a { display: block; }</style></head>
<body><form id="form1" runat="server">
<asp:Label ID="username" runat="server" />
<div id="vaults"><asp:PlaceHolder ID="vaultList" runat="server" /></div>
</form>
<script type="text/javascript">
// A vault chosen while the sign-in cookies are kept is kept too, for the master page's cookie sign-in.
document.getElementById('vaults').onclick = function (e) {
    var m = /[?&]vault=([^&]*)/.exec(e.target.href || '');
    if (m && document.cookie.indexOf('gartano-username=') >= 0)
        document.cookie = 'gartano-vault=' + m[1] + '; path=/; max-age=31536000';
};
</script>
</body></html>
