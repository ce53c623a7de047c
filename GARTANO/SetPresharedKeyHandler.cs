using System;
using System.Web;
using PRIVITOR.Utils;

namespace GARTANO
{
    /// <summary>
    /// Sets or clears the pre-shared key cookie.
    /// </summary>
    public class SetPresharedKeyHandler : IHttpHandler
    {
        /// <summary>
        /// Process Request.
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            string cookieName = "gartano-presharedkey";
            // For some browsers the HttpOnly is not sufficient so we need to take care of
            // also empty content.
            bool noOutput = context.Request.QueryString["noOutput"] != null;

            context.Response.AddHeader("P3P", 
                "CP=\"Empty\"");                // P3P policy is required for authenticating in iframes

            // An empty or missing key clears the cookie instead of setting it.
            string presharedKey = Helper.GetRequestParameter(context, "X-PresharedKey", "presharedKey");

            if (string.IsNullOrEmpty(presharedKey))
            {
                HttpCookie clearCookie = new HttpCookie(cookieName, "");
                // An expiry date in the past makes the browser delete the cookie.
                clearCookie.Expires = DateTime.Now.AddDays(-1);
                clearCookie.Secure = true;
                clearCookie.HttpOnly = true;
                context.Response.SetCookie(
                   clearCookie);      // Apparently needs to be set with same values as cookies
                context.Response.ContentType = "text/plain";
                context.Response.Write(noOutput ? "" : "The pre-shared key was cleared.");
                return;
            }

            int expiresInDays = 365;
            string expiresInDaysParam = context.Request["expiresInDays"];
            if (!string.IsNullOrEmpty(expiresInDaysParam))
            {
                // On a parse failure TryParse sets expiresInDays to 0, and the check below then
                // raises it to 1.
                int.TryParse(expiresInDaysParam, out expiresInDays);
            }

            // Zero, negative or unparsable values become 1 day. Without the parameter, the 365-day
            // default stays.
            if (expiresInDays < 1)
            {
                expiresInDays = 1;
            }

            // Secure limits sending the cookie to HTTPS, and HttpOnly keeps it out of reach of
            // page script.
            HttpCookie cookie = new HttpCookie(cookieName, presharedKey);
            cookie.Expires = DateTime.Now.AddDays(expiresInDays);
            cookie.Secure = true;
            cookie.HttpOnly = true;
            context.Response.SetCookie(cookie);
            context.Response.ContentType = "text/plain";
            context.Response.Write(noOutput ? "" : "The pre-shared key was set.");
        }

        /// <summary>
        /// isReasuable
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
