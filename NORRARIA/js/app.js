// Sign-in, sign-out and session calls of NORRARIA's pages, through the application's REST API.
function rest(method, path, body, done) {
    var xhr = new XMLHttpRequest();
    xhr.open(method, (window.appRoot || '') + 'REST/' + path, true);
    xhr.setRequestHeader('Content-Type', 'application/json');
    xhr.setRequestHeader('Accept', 'application/json');
    xhr.onload = function () {
        done(xhr.status, xhr.responseText ? JSON.parse(xhr.responseText) : null);
    };
    xhr.send(body ? JSON.stringify(body) : null);
}

function showError(result) {
    document.getElementById('message').textContent =
        (result && result.Message) || 'Sign-in failed.';
}

// Logs in with the form's account, opens the first vault it may use and goes to the main page.
function signIn(form) {
    rest('PUT', 'session', { Username: form.username.value, Password: form.password.value }, function (status, vaults) {
        if (status != 200) return showError(vaults);
        if (!vaults.length) return showError({ Message: 'No vaults.' });
        rest('PUT', 'session/vault', { GUID: vaults[0].GUID }, function (status, result) {
            if (status != 200) return showError(result);
            window.location = (window.appRoot || '') + 'Default.2.aspx';
        });
    });
    return false;
}

function signOut() {
    rest('DELETE', 'session', null, function () {
        window.location = (window.appRoot || '') + 'default.aspx';
    });
}

function showSession() {
    rest('GET', 'session/sessioninfo', null, function (status, info) {
        if (status != 200) return signOut();
        document.getElementById('user').textContent = info.AccountName;
    });
}
