/*
 * Drives the report-viewer host control inside a shown form, using a data source that answers
 * parameter requests from a dictionary and records every callback the control makes. The class
 * fixture first sets the report folder and, when no X display is set, starts an Xvfb server and
 * exports its display number; it kills that server after the class. Each test calls Show, which
 * initializes the control on the form's handle, sets the content address and pumps the message
 * loop until NotifyReportReady sets Ready. The assertions then read the embedded ReportViewer's
 * server report or the source's recorded lists, and every test ends by calling Uninitialize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyviRel.Client.MFDashboardItf;
using CyviRel.Client.MFSSRSReportHost;
using Microsoft.Reporting.WinForms;
using Xunit;

namespace ReportHost.Tests
{
    /// <summary>
    /// Windows Forms needs an X display: without DISPLAY the tests start their own Xvfb and stop it afterwards.
    /// </summary>
    public class Display : IDisposable
    {
        private Process m_xvfb;

        public Display()
        {
            // xUnit creates the class fixture before the test class, whose field initializers
            // build the control, so the variable is already set when the control is made. The
            // relative path is resolved from the process's working directory.
            Environment.SetEnvironmentVariable("ReportFolder", "../../../../../stubs/ReportViewer/reports");
            if (Environment.GetEnvironmentVariable("DISPLAY") == null)
            {
                // With -displayfd 1, Xvfb picks a free display number and writes it to descriptor
                // 1, which is the redirected standard output. ReadLine blocks until that number
                // arrives, so the server is up before DISPLAY points at it.
                m_xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1") { UseShellExecute = false, RedirectStandardOutput = true });
                // For example, an output line of 99 gives DISPLAY=:99.
                Environment.SetEnvironmentVariable("DISPLAY", ":" + m_xvfb.StandardOutput.ReadLine());
            }
        }

        public void Dispose()
        {
            // Stays null when DISPLAY was already set, so a display that already exists is never
            // killed.
            if (m_xvfb != null)
            {
                m_xvfb.Kill();
                // Waits for the process to exit, so the server is gone before Dispose returns.
                m_xvfb.WaitForExit();
            }
        }
    }

    /// <summary>
    /// The host's data source: gives the values of Values by parameter name and records the callbacks.
    /// </summary>
    public class HostDataSource : IMFSSRSDataSource
    {
        /// <summary>
        /// A parameter with no key here is answered with valueSet false and null strings. The test
        /// that sets no Region value still sees North and South shown.
        /// </summary>
        public Dictionary<string, string[]> Values = new Dictionary<string, string[]>();
        /// <summary>
        /// Replaced on each request rather than appended to, so it holds only the latest set of
        /// parameters the control asked about.
        /// </summary>
        public List<SSRSParameterInfo> Asked = new List<SSRSParameterInfo>();
        public List<string> Errors = new List<string>();
        /// <summary>
        /// NotifyReportReady sets this and WaitReady clears it, so each wait needs a fresh
        /// notification.
        /// </summary>
        public bool Ready;
        /// <summary>
        /// Counts calls to TriggerDatasetRefreshBasedOnURL; the link test expects exactly one.
        /// </summary>
        public int Refreshes;

        public void GetParameterValues(int parameterInfoCount, SSRSParameterInfo[] parameterInfos, out int parameterValueCount, out SSRSParameterValue[] parameterValues)
        {
            Asked = parameterInfos.ToList();
            // Answers in the same order as parameterInfos, one value per parameter asked.
            parameterValues = parameterInfos.Select(i => new SSRSParameterValue { valueSet = Values.ContainsKey(i.parameterName), valueStrings = Values.ContainsKey(i.parameterName) ? Values[i.parameterName] : null }).ToArray();
            parameterValueCount = parameterValues.Length;
        }

        /// <summary>
        /// Only the array form is served; the fixed-array form throws NotSupportedException.
        /// </summary>
        public void GetParameterValues35(int parameterInfoCount, SSRSParameterInfo[] parameterInfos, out int parameterValueCount, out SSRSParameterValueFixedArray parameterValues) { throw new NotSupportedException(); }
        public string GetLocalizedString(int resID) { return "refreshing"; }
        public void GetReportAccessAccountDetails(out string username, out string domain, out string password, out bool useFormsAuthentication) { username = domain = password = ""; useFormsAuthentication = false; }
        public void GetDisplayProperties(out bool defaults, out SSRSZoomMode zoomMode, out int zoomPercent, out bool paramsVisible) { defaults = true; zoomMode = SSRSZoomMode.FullPage; zoomPercent = 100; paramsVisible = true; }
        public void SetDisplayProperties(SSRSZoomMode zoomMode, int zoomPercent, bool paramsVisible) { }
        public void NotifyReportReady() { Ready = true; }
        public void NotifyError(string error) { Errors.Add(error); }
        public void NotifyErrorHR(int error) { Errors.Add("HRESULT " + error); }
        public void TriggerDatasetRefreshBasedOnURL(string url, out bool refreshStartedOrOngoing) { Refreshes++; refreshStartedOrOngoing = false; }
        public void QueryRefreshState(string url, out bool isFinished) { isFinished = true; }
    }

    public class ReportViewerTests : IClassFixture<Display>
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own source, form and
        /// control.
        /// </summary>
        private HostDataSource m_source = new HostDataSource();
        private Form m_form = new Form();
        private CoSSRSReportViewer m_control = new CoSSRSReportViewer();

        /// <summary>
        /// Shows the report of the address in a form, as a dashboard does, and waits until the control reports ready.
        /// </summary>
        private ReportViewer Show(string url)
        {
            m_form.Show();
            // Parents the control to the form's handle at 0,0 with a size of 300 by 200 and hands
            // it the recording source.
            m_control.Initialize(m_form.Handle, 0, 0, 300, 200, m_source, ReportLayoutHint.Portrait, 5000, 5000, 1);
            m_control.SetSSRSContent(url);
            WaitReady();
            // Single throws unless the control holds exactly one ReportViewer.
            return m_control.Controls.OfType<ReportViewer>().Single();
        }

        private void WaitReady()
        {
            // The loop runs at most 1000 rounds of 5 ms each, about five seconds plus the time
            // spent in DoEvents. DoEvents runs the control's queued window messages on this
            // thread, and without it the ready notification could not arrive.
            for (int i = 0; i < 1000 && !m_source.Ready; i++)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Assert.True(m_source.Ready);
            // Cleared so that a later WaitReady, after a context change or new content, waits for
            // a new notification.
            m_source.Ready = false;
        }

        private static string[] Shown(ReportViewer viewer, string parameter)
        {
            // Single throws if the report has no parameter of that name.
            return viewer.ServerReport.GetParameters().Single(p => p.Name == parameter).Values.ToArray();
        }

        [Fact]
        public void AddressSplitsIntoServerAndReportPath()
        {
            // The first query item, %2fSales%2fByYear, is URL-decoded into the report path
            // /Sales/ByYear. The rs:Command item stays out of the path, and the part before '?'
            // becomes the server URL.
            ReportViewer viewer = Show("http://reports.example/ReportServer?%2fSales%2fByYear&rs:Command=Render");
            Assert.Equal("http://reports.example/ReportServer", viewer.ServerReport.ReportServerUrl.ToString());
            Assert.Equal("/Sales/ByYear", viewer.ServerReport.ReportPath);
            Assert.Empty(m_source.Errors);
            m_control.Uninitialize();
        }

        [Fact]
        public void HostValuesArePassedOnAndFollowContextChanges()
        {
            m_source.Values["Year"] = new[] { "2030" };
            ReportViewer viewer = Show("http://localhost/ReportServer?%2fSales%2fByYear");
            // The parameters are asked for in the report's order. Year is an integer and Region is
            // a multi-valued string.
            Assert.Equal(new[] { "Year", "Region" }, m_source.Asked.Select(i => i.parameterName));
            Assert.Equal(new[] { SSRSParamType.Integer, SSRSParamType.String }, m_source.Asked.Select(i => i.parametertype).ToArray());
            Assert.True(m_source.Asked[1].canReceiveMultipleValues);
            Assert.Equal(new[] { "2030" }, Shown(viewer, "Year"));
            Assert.Equal(new[] { "North", "South" }, Shown(viewer, "Region"));

            m_source.Values["Region"] = new[] { "East", "West" };
            // The control asks the source again and reports ready again, which WaitReady waits
            // for.
            m_control.NotifyContextChange();
            WaitReady();
            Assert.Equal(new[] { "East", "West" }, Shown(viewer, "Region"));
            Assert.Empty(m_source.Errors);
            m_control.Uninitialize();
        }

        [Fact]
        public void ALinkClickedAfterNewContentIsHandledOnce()
        {
            ReportViewer viewer = Show("http://localhost/ReportServer?%2fSales%2fByYear");
            // Setting the same content a second time would subscribe a link handler again if the
            // control attached one on every call.
            m_control.SetSSRSContent("http://localhost/ReportServer?%2fSales%2fByYear");
            WaitReady();
            // The viewer raises Hyperlink when the user clicks a link in the report.
            var click = (EventHandler<HyperlinkEventArgs>)typeof(ReportViewer).GetField("Hyperlink", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(viewer);
            click(viewer, new HyperlinkEventArgs { Hyperlink = "cyvirel://refreshdataset/Sales" });
            Assert.Equal(1, m_source.Refreshes);
            m_control.Uninitialize();
        }

        [Fact]
        public void MissingReportReachesTheHostsErrorCallback()
        {
            Show("http://localhost/ReportServer?%2fSales%2fNoSuchReport");
            // Assert.Single returns the only error recorded, and that message must name the
            // decoded report path.
            Assert.Contains("/Sales/NoSuchReport", Assert.Single(m_source.Errors));
            m_control.Uninitialize();
        }
    }
}
