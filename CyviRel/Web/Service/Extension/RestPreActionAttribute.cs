/*
 * Same shape as the post-action attribute but for pre-actions, except that Url here also has a
 * public setter.
 */
using System;

namespace CyviRel.Web.Service.Extension
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RestPreActionAttribute : Attribute
    {
        public RestPreActionAttribute(string url)
        {
            Url = url;
        }

        public string Url
        {
            get;
            set;
        }

        public string Method
        {
            get;
            set;
        }
    }
}
