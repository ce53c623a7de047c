<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.Configuration" %>
<% if (!IsInSubnet()) LogoutInvalidSession(false); else if (!CheckForSystemAdministrator()) LogoutInvalidSession(true); %>
<!DOCTYPE html>
<html><head><title>Configuration</title></head>
<body>
<div id="message"></div>
<select id="saveValue"><option>general</option><option>vault</option><option>controls</option><option>navigation</option><option>taskpane</option></select>
<input type="button" id="save" value="Save" />
<br /><textarea id="settings" rows="40" cols="120"></textarea>
<script type="text/javascript">
// The settings are read and saved through the REST configuration calls.
function call(method, path, body, done) {
    var request = new XMLHttpRequest();
    request.open(method, 'REST/' + path);
    request.setRequestHeader('Content-Type', 'application/json');
    request.onload = function () {
        if (request.status == 200)
            done(request.responseText);
        else
            document.getElementById('message').textContent = request.responseText;
    };
    request.send(body);
}
var vaultGuid;
call('GET', 'session/vault', null, function (text) {
    vaultGuid = JSON.parse(text).GUID;
});
call('GET', 'structure/configuration', null, function (text) {
    document.getElementById('settings').value = text;
});
document.getElementById('save').onclick = function () {
    var settings = JSON.parse(document.getElementById('settings').value);
    settings.SaveValue = document.getElementById('saveValue').value;
    settings.Guid = vaultGuid;
    call('PUT', 'structure/setconfigurations', JSON.stringify(settings), function () {
        document.getElementById('message').textContent = 'Saved.';
    });
};
</script>
</body></html>
