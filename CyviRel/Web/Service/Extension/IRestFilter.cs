using System.IO;
using System.Web;
using PRIVITOR;

namespace CyviRel.Web.Service.Extension
{
    /// <summary>
    /// Runs before every REST method; may refuse the call by throwing or replace the input stream.
    /// </summary>
    public interface IRestFilter
    {
        void Filter(RestMethodInfo methodInfo, HttpContext httpContext, MivaLia.LogicContext logicContext, ref Stream inputStream);
    }
}
