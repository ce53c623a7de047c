// Stands in for IIS's Windows authentication, which Mono's System.Web lacks: the front server
// (nginx, see web/nginx.conf.in) signs the user in and passes the Windows user name ("DOMAIN\user")
// in the server variable LOGON_USER; this module makes that user the request's User, a
// WindowsIdentity as IIS gives. Mono has no Windows token for such a user, so the identity holds the
// process's own token and only its name tells the user.
using System;
using System.Security.Principal;
using System.Web;

namespace WindowsAuthentication
{
    public class WindowsAuthenticationModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                string user = application.Context.Request.ServerVariables["LOGON_USER"];
                if (!string.IsNullOrEmpty(user))
                    application.Context.User = new WindowsPrincipal(new PassedIdentity(user));
            };
        }

        public void Dispose()
        {
        }

        private class PassedIdentity : WindowsIdentity
        {
            private readonly string name;

            public PassedIdentity(string name)
                : base(WindowsIdentity.GetCurrent().Token, "Negotiate", WindowsAccountType.Normal, true)
            {
                this.name = name;
            }

            public override string Name
            {
                get { return name; }
            }
        }
    }
}
