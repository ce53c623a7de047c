using System.Web;

namespace PRIVITOR.HttpHandlers
{
    /// <summary>
    /// The work behind one REST request: the object to send back and the route that produced it.
    /// </summary>
    public interface IHandlerDelegate
    {
        object GetObject(HttpContext context);

        RestMethodInfo Method { get; }
    }
}
