/*
 * Contract for handlers that carry a settable logic context and an HttpContext.
 */
using System.Web;
using Newtonsoft.Json;

namespace CyviRel.Web.Service.Extension
{
    public interface IRestHandler
    {
        ILogicContext LogicContext { get; set; }
        HttpContext HttpContext { get; set; }
    }
}
