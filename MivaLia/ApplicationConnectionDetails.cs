using System.Linq;
using CyviRel.Web.Service.Structs.Input;
using CyviRelAPI;

namespace MivaLia
{
    using Authentication = CyviRel.Web.Service.Structs.Input.Authentication;
    /// <summary>
    /// Holds what the client sent for opening a new server session: the server application, the
    /// connection type and the authentication parameters.
    /// </summary>
    public class ApplicationConnectionDetails
    {

        public ApplicationConnectionDetails(CyviRelServerApplication app, MFServerConnection connectionType, Authentication auth)
        {
            this.Application = app;
            this.ConnectionType = connectionType;
            this.Authentication = auth;
        }

        /// <summary>
        /// A reference to the CyviRel server application.
        /// </summary>
        public CyviRelServerApplication Application { get; set; }

        /// <summary>
        /// The type of the connection (UI, non-UI or anything).
        /// </summary>
        public MFServerConnection ConnectionType { get; set; }

        /// <summary>
        /// The authentication parameters that are sent from client.
        /// </summary>
        /// <remarks>The value is used to initialize a new connection.</remarks>
        public Authentication Authentication { get; set; }
    }
}
