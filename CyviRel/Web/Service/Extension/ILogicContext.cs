/*
 * Read-only contract that supplies two Authentication values and a CyviRelAPI vault to service
 * logic.
 */
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Extension
{
    public interface ILogicContext
    {
        Authentication CurrentAuthenticationToken { get;}

        Authentication AuthenticationToken { get; }

        CyviRelAPI.Vault Vault { get; }
    }
}
