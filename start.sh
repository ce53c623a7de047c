#!/usr/bin/env bash
# Builds the solution, then serves both web applications on 127.0.0.1:
#   GARTANO  at http://127.0.0.1:$PORT/            (GARTANO)
#   NORRARIA at http://127.0.0.1:$PORT/NORRARIA/   (NORRARIA)
# through fastcgi-mono-server4 behind nginx. Ctrl-C (or SIGTERM) stops both.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
run="$here/run"
export MONO_IOMAP=all

if [ "${NO_BUILD:-}" != 1 ]; then
    # The web assembly, and the ADFS plug-in's server side that is built on it.
    dotnet build "$here/CyviRel/AuthenticationProviders/ADFS/ServerAuthenticationADFS.csproj" -v q -nologo
fi

mkdir -p "$run/logs" "$run/tmp"
# Enables the sample UI-extension application for the Sample Vault, in the registry key the REST
# API reads applications from.
csharp -e 'var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Motive\CyviRel\10.2.3920.101\Server\GARTANO\Data\{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}\Applications\Sample"); k.SetValue("ApplicationPath", "'"$here"'/web/applications/sample"); k.SetValue("Enabled", 1); k.Close();'
sed -e "s|@ROOT@|$here|g" -e "s|@RUN@|$run|g" -e "s|@PORT@|$PORT|g" -e "s|@FCGI_PORT@|$FCGI_PORT|g" \
    "$here/web/nginx.conf.in" > "$run/nginx.conf"

pids=()
stop() {
    trap - INT TERM EXIT
    for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
    wait 2>/dev/null || true
}
trap stop INT TERM EXIT

# Sign-in plug-ins (README): the server's install folder (registry InstallDir) holds their assemblies in
# Bin/anycpu; the identity-provider stand-in runs, its certificate trusted, when the plug-in's setting names it.
data="$here/stubs/CyviRelAPI/CyviRelData.xml"
mkdir -p "$run/server/Bin" && ln -sfn "$here/GARTANO/bin" "$run/server/Bin/anycpu"
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\Motive\\CyviRel\\$(sed -n 's|^<server version="\([^"]*\)".*|\1|p' "$data")\", \"InstallDir\", \"$run/server\");"
idp=$(sed -n 's|.*name="SAML2.SingleSignOnServiceUrl" value="\([^"]*\)".*|\1|p' "$data")
if [ -n "$idp" ]; then dotnet build "$here/stubs/IdentityProvider/IdentityProvider.csproj" -v q -nologo >/dev/null
    csharp -e "var s = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine); s.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite); s.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(\"$here/stubs/IdentityProvider/idp.cer\"));"
    mono "$here/stubs/IdentityProvider/bin/Debug/net48/IdentityProvider.exe" "$idp" "${IDP_USER:-EXT\\carol}" "${IDP_PASSWORD:-carol}" "http://schemas.xmlsoap.org/claims/Group=Web users" > "$run/logs/idp.log" 2>&1 & pids+=($!); fi
fastcgi-mono-server4 /applications=/:"$here/GARTANO/",/NORRARIA:"$here/NORRARIA/" \
    /socket=tcp:127.0.0.1:$FCGI_PORT /printlog=false > "$run/logs/fastcgi.log" 2>&1 &
pids+=($!)
nginx -c "$run/nginx.conf" -p "$run" &
pids+=($!)
cloud=$(sed -n 's|.*key="SkyDriveServiceUrl" value="\([^"]*\)".*|\1|p' "$here/GARTANO/web.config")
if [ -n "$cloud" ]; then dotnet build "$here/stubs/CloudDrive/CloudDrive.csproj" -v q -nologo >/dev/null
    mono "$here/stubs/CloudDrive/bin/Debug/net48/CloudDrive.exe" "$cloud/" > "$run/logs/clouddrive.log" 2>&1 & pids+=($!); fi

echo "GARTANO:  http://127.0.0.1:$PORT/Default.aspx"
echo "NORRARIA: http://127.0.0.1:$PORT/NORRARIA/version.aspx"
echo "REST:     http://127.0.0.1:$PORT/REST/...  and  http://127.0.0.1:$PORT/NORRARIA/REST/..."
wait -n "${pids[@]}"
