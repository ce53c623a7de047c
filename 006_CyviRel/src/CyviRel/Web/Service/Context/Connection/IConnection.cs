using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Context.Connection
{
    public interface IConnection
    {
        Authentication AuthenticationToken { get; }

        void SetComputerName(string name);
    }
}
