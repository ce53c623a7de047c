using CyviRel.Client.MFDashboardItf;
using Microsoft.Reporting.WinForms;

namespace CyviRel.Client.MFSSRSReportHost
{
    /// <summary>
    /// The report viewer's interface strings, supplied by the host's data source.
    /// </summary>
    public class ReportLocalization : IReportViewerMessages
    {
        /// <summary>
        /// Data source that holds the localized strings.
        /// </summary>
        private IMFSSRSDataSource m_dataSource;

        public ReportLocalization(IMFSSRSDataSource dataSource)
        {
            m_dataSource = dataSource;
        }
    }
}
