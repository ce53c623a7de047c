// Stand-in for Microsoft.Reporting.WebForms.ReportViewer (Microsoft ReportViewer, ASP.NET) with the members
// that 004's Report.aspx uses: it renders its server report (ServerReport.cs) as a plain text block.
using System.Net;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Reporting.WebForms
{
    public interface IReportServerCredentials
    {
        WindowsIdentity ImpersonationUser { get; }
        ICredentials NetworkCredentials { get; }
        bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority);
    }

    public partial class ServerReport
    {
        public IReportServerCredentials ReportServerCredentials { get; set; }
    }

    public class ReportViewer : WebControl
    {
        public ProcessingMode ProcessingMode { get; set; }
        public ServerReport ServerReport { get; } = new ServerReport();

        /// <summary>
        /// Writes the report as text, or the report server's error; nothing while no report is set.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(ServerReport.ReportPath))
            {
                return;
            }
            string text;
            try
            {
                text = ServerReport.RenderText();
            }
            catch (ReportViewerException e)
            {
                text = e.Message;
            }
            writer.WriteFullBeginTag("pre");
            writer.WriteEncodedText(text);
            writer.WriteEndTag("pre");
        }
    }
}
