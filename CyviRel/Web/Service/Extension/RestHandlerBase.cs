/*
 * Base for REST handlers that reads request parameters with defaults and parses the typed ones.
 * HttpContext and LogicContext are set from outside before a handler method runs. Setting
 * LogicContext also builds the IDParser the typed getters use, so it must be set before those
 * getters are called.
 */
using PRIVITOR.Utils;
using CyviRel.Web.Service.Extension;
using CyviRel.Web.Service.Structs.Input;
using System.Web;

namespace CyviRel.Web.Service.Extension
{
    public class RestHandlerBase : IRestHandler
    {
        private ILogicContext logicContext;

        public string GetParameter(string queryParameter, string defaultValue)
        {
            // HttpRequest's indexer looks through query string, form, cookies and server
            // variables, not the query string alone.
            string value = HttpContext.Request[queryParameter];
            // Missing and empty both fall back, so an explicitly empty value never reaches the
            // caller.
            if (string.IsNullOrEmpty(value))
            {
                value = defaultValue;
            }

            return value;
        }

        public bool GetBooleanParameter(string queryParameter, bool defaultValue)
        {
            // The default is turned into text and parsed like a request value, e.g. false goes in
            // as "False", with the parameter name passed to the parser.
            return Parser.ParseBoolean(GetParameter(queryParameter, defaultValue.ToString()), queryParameter);
        }

        public int GetIntegerParameter(string queryParameter, int defaultValue)
        {
            return Parser.ParseInteger(GetParameter(queryParameter, defaultValue.ToString()), queryParameter);
        }

        public ILogicContext LogicContext
        {
            get { return this.logicContext; }
            set
            {
                this.logicContext = value;
                this.Parser = new IDParser(value);
            }
        }

        public IDParser Parser
        {
            get;
            protected set;
        }

        public System.Web.HttpContext HttpContext
        {
            get;
            set;
        }
    }
}
