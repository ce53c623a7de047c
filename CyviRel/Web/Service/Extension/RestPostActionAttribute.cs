/*
 * Marks a method, once or more, with a URL for a REST post action; the URL is fixed at
 * construction and Method is an optional named argument.
 */
using System;

namespace CyviRel.Web.Service.Extension
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=true)]
    public class RestPostActionAttribute : Attribute
    {
        public RestPostActionAttribute(string url)
        {
            Url = url;
        }

        public string Url
        {
            get;
            protected set;
        }

        public string Method
        {
            get;
            set;
        }
    }
}
