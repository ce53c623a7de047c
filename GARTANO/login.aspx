<%@ Page Language="C#" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body>
<form id="loginForm">
<div id="error"></div>
<label>User name <input type="text" id="username" /></label>
<label>Password <input type="password" id="password" /></label>
<label><input type="checkbox" id="remember" /> Remember me</label>
<input type="submit" value="Log in" />
<a href="ResetPassword.aspx">Forgot your password?</a>
</form>
<script type="text/javascript">
// Signs in through the REST session call, then lets the user pick a vault on Vaults.aspx, which
// goes on to "url" (or Default.aspx). Kept cookies (the user name and the session's authentication token,
// never the password) are what GARTANOMaster signs in with later.
var query = location.search.replace(/^\?/, '');
if (/(^|&)error=true(&|$)/.test(query))
    location.replace('Error.aspx');
if (/(^|&)target=config(&|$)/.test(query))
    query = 'url=Configuration.aspx';
if (/(^|&)error=NA(&|$)/.test(location.search))
    document.getElementById('error').textContent = 'Only a system administrator can open the configuration.';
document.getElementById('loginForm').onsubmit = function () {
    var username = document.getElementById('username').value;
    var password = document.getElementById('password').value;
    var request = new XMLHttpRequest();
    request.open('PUT', 'REST/session');
    request.setRequestHeader('Content-Type', 'application/json');
    request.onload = function () {
        if (request.status != 200) {
            var error = JSON.parse(request.responseText || '{}');
            document.getElementById('error').textContent = error.Message || request.statusText;
            return;
        }
        document.cookie = 'gartano-password=; path=/; max-age=0';
        if (document.getElementById('remember').checked) {
            var token = new XMLHttpRequest();
            token.open('GET', 'REST/session/authenticationtoken', false);
            token.send();
            document.cookie = 'gartano-username=' + encodeURIComponent(username) + '; path=/; max-age=31536000';
            document.cookie = 'gartano-token=' + encodeURIComponent(JSON.parse(token.responseText).Value) + '; path=/; max-age=31536000';
        }
        location.href = 'Vaults.aspx' + (query ? '?' + query : '');
    };
    request.send(JSON.stringify({ Username: username, Password: password }));
    return false;
};
</script>
</body></html>
