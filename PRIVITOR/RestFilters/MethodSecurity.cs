namespace PRIVITOR.RestFilters
{
    /// <summary>
    /// Security levels a REST method or class can require; see SecurityFilter.
    /// </summary>
    public enum MethodSecurity
    {
        /// <summary>
        /// No login needed.
        /// </summary>
        None,

        /// <summary>
        /// Login to a vault needed (the default).
        /// </summary>
        Vault,

        /// <summary>
        /// Login to the server application needed.
        /// </summary>
        Application,

        /// <summary>
        /// Login to the server application as an administrator needed.
        /// </summary>
        ApplicationAdmin,

        /// <summary>
        /// Authenticated, but a failure does not log the session out.
        /// </summary>
        AuthenticationWithoutLogOut
    }
}
