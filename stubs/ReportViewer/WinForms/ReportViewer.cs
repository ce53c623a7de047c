// Stand-in for Microsoft.Reporting.WinForms.ReportViewer (Microsoft ReportViewer, Windows Forms) with the
// members that 010's CoSSRSReportViewer uses: it shows its server report (ServerReport.cs) as plain text.
using System;
using System.ComponentModel;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public enum ZoomMode
    {
        FullPage,
        PageWidth,
        Percent
    }

    /// <summary>
    /// Stands in for the viewer's interface strings; the stand-in shows none of them.
    /// </summary>
    public interface IReportViewerMessages
    {
    }

    public class HyperlinkEventArgs : CancelEventArgs
    {
        public string Hyperlink { get; set; }
    }

    public class ZoomChangeEventArgs : EventArgs
    {
        public ZoomMode ZoomMode { get; set; }
        public int ZoomPercent { get; set; }
    }

    public class RenderingCompleteEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    public class ReportServerCredentials
    {
        public WindowsIdentity ImpersonationUser { get; set; }
        public ICredentials NetworkCredentials { get; set; }

        /// <summary>
        /// Ignores its arguments; the library's viewer passes these forms credentials on to the
        /// report server.
        /// </summary>
        public void SetFormsCredentials(Cookie authCookie, string userName, string password, string authority)
        {
        }
    }

    public partial class ServerReport
    {
        public ReportServerCredentials ReportServerCredentials { get; } = new ReportServerCredentials();
    }

    public class ReportViewer : UserControl
    {
        private TextBox m_text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };

        public ReportViewer()
        {
            Controls.Add(m_text);
        }

        public ProcessingMode ProcessingMode { get; set; }
        public ServerReport ServerReport { get; private set; } = new ServerReport();
        public bool ShowBackButton { get; set; }
        public bool ShowDocumentMapButton { get; set; }
        public bool ShowFindControls { get; set; }
        public bool ShowPageNavigationControls { get; set; }
        public bool ShowToolBar { get; set; }
        public ZoomMode ZoomMode { get; set; }
        public int ZoomPercent { get; set; } = 100;
        public bool ShowParameterPrompts { get; set; } = true;
        public bool PromptAreaCollapsed { get; set; }
        public IReportViewerMessages Messages { get; set; }

        public event EventHandler<HyperlinkEventArgs> Hyperlink;
        public event EventHandler<ZoomChangeEventArgs> ZoomChange;
        public event EventHandler<RenderingCompleteEventArgs> RenderingComplete;
        public event EventHandler StatusChanged;

        /// <summary>
        /// Renders the report into the text box, then raises RenderingComplete (with the error, if any).
        /// </summary>
        public void RefreshReport()
        {
            Exception error = null;
            try
            {
                // Renders synchronously on the caller's thread, so RenderingComplete fires before
                // RefreshReport returns; the library's viewer renders in the background and raises
                // the event later.
                m_text.Text = ServerReport.RenderText();
            }
            catch (Exception e)
            {
                error = e;
                m_text.Text = e.Message;
            }
            RenderingComplete?.Invoke(this, new RenderingCompleteEventArgs { Exception = error });
        }

        public bool CancelRendering(int millisecondsTimeout)
        {
            // Always reports success without waiting; the library's viewer waits up to the timeout
            // for a running render to stop.
            return true;
        }

        public void Clear()
        {
            m_text.Text = "";
        }

        public void Reset()
        {
            ServerReport = new ServerReport();
            Clear();
        }
    }
}
