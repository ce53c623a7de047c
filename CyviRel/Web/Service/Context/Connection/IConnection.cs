/*
 * Declares a connection contract: an authentication token, the server application, listed vaults,
 * a current vault, and vault retrieval or login by GUID string.
 */
using System.Collections.Generic;
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Context.Connection
{
    public interface IConnection
    {
        Authentication AuthenticationToken { get; }

        void SetComputerName(string name);

        IEnumerable<CyviRelAPI.VaultOnServer> Vaults { get; }

        CyviRelAPI.CyviRelServerApplication Application { get; }

        CyviRelAPI.Vault Vault { get; }

        CyviRelAPI.Vault LogInToVault(string guid);

        CyviRelAPI.Vault GetVault(string guid);
    }
}
