using System;
using System.Linq;
using CyviRel.API.Authentication;

namespace AuthenticatorExample
{
    /// <summary>
    /// Connects to the server on this machine with an account (own user first, then Windows user),
    /// logs in to the first vault the account sees and prints it.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string user = args.Length > 0 ? args[0] : "alice";
            string password = args.Length > 1 ? args[1] : "alice";

            var authenticator = new Authenticator("localhost", "2266", "ncacn_ip_tcp", AuthenticatorSide.Client, "example");
            try
            {
                CombinedAuthenticationResult result = authenticator.Connect(user, password);
                CyviRelAPI.VaultOnServer first = result.Vaults.First();
                CyviRelAPI.Vault vault = result.LogIn(first.GUID);
                Console.WriteLine("Logged in as user " + vault.SessionInfo.UserID + " (" + vault.SessionInfo.AccountName + ") to vault " + vault.Name + " " + vault.GetGUID());
                vault.LogOutSilent();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Login failed: " + e.Message);
                return 1;
            }
        }
    }
}
