/*
 * Hosts a report viewer control in a form and drives it through a fixed sequence, printing each
 * callback the viewer makes to its host and the text it shows. DashboardDataSource answers those
 * callbacks from its public fields. Program passes it to Initialize, loads a report, widens the
 * form, changes Year and Regions and signals a context change, then loads a second report address
 * before uninitializing. After each load or context change, WaitReady pumps Windows messages until
 * NotifyReportReady has set Ready, then clears the flag and prints what the viewer displays.
 * Everything runs on the form's UI thread inside Application.Run.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CyviRel.Client.MFDashboardItf;
using CyviRel.Client.MFSSRSReportHost;

namespace ReportHostExample
{
    /// <summary>
    /// The dashboard's side of the report: parameter values from its current context, and the callbacks.
    /// </summary>
    class DashboardDataSource : IMFSSRSDataSource
    {
        /// <summary>
        /// Year and Regions are read afresh on each GetParameterValues call, so values set before
        /// NotifyContextChange are the ones given on any later call.
        /// </summary>
        public string Year = "2025";
        /// <summary>
        /// While null, every parameter other than Year is reported as not set.
        /// </summary>
        public string[] Regions = null;
        /// <summary>
        /// Set by NotifyReportReady and cleared by WaitReady once seen, so each wait needs its own
        /// notification.
        /// </summary>
        public bool Ready;

        public void GetParameterValues(int parameterInfoCount, SSRSParameterInfo[] parameterInfos, out int parameterValueCount, out SSRSParameterValue[] parameterValues)
        {
            // Parameters are matched only by name. "Year" gets the single Year string, and every
            // other parameter, whatever its name, gets the Regions array. Example: infos Year and
            // Region with Regions null give valueSet true with ["2025"], and valueSet false with
            // null.
            parameterValues = parameterInfos.Select(info => info.parameterName == "Year"
                ? new SSRSParameterValue { valueSet = true, valueStrings = new[] { Year } }
                : new SSRSParameterValue { valueSet = Regions != null, valueStrings = Regions }).ToArray();
            // The count given back is the length of the built array; parameterInfoCount is not
            // read.
            parameterValueCount = parameterValues.Length;
            Console.WriteLine("host: GetParameterValues(" + string.Join(", ", parameterInfos.Select(i => i.parameterName + ":" + i.parametertype)) + ") gives Year=" + Year + " Region=" + (Regions == null ? "(not set)" : string.Join(",", Regions)));
        }

        public void GetParameterValues35(int parameterInfoCount, SSRSParameterInfo[] parameterInfos, out int parameterValueCount, out SSRSParameterValueFixedArray parameterValues)
        {
            throw new NotSupportedException();
        }

        public string GetLocalizedString(int resID)
        {
            // The same text is returned for every resID.
            return "Refreshing data...";
        }

        public void GetReportAccessAccountDetails(out string username, out string domain, out string password, out bool useFormsAuthentication)
        {
            username = "reports";
            domain = "EXAMPLE";
            password = "secret";
            useFormsAuthentication = false;
        }

        public void GetDisplayProperties(out bool defaults, out SSRSZoomMode zoomMode, out int zoomPercent, out bool paramsVisible)
        {
            // Reports non-default display settings: page-width zoom at 100 percent, with the
            // parameter pane visible.
            defaults = false;
            zoomMode = SSRSZoomMode.PageWidth;
            zoomPercent = 100;
            paramsVisible = true;
        }

        public void SetDisplayProperties(SSRSZoomMode zoomMode, int zoomPercent, bool paramsVisible)
        {
            // Changes are only logged, not stored, so GetDisplayProperties keeps giving its fixed
            // values.
            Console.WriteLine("host: SetDisplayProperties(" + zoomMode + ", " + zoomPercent + ", " + paramsVisible + ")");
        }

        public void NotifyReportReady()
        {
            Console.WriteLine("host: NotifyReportReady");
            // This flag ends the polling loop in WaitReady.
            Ready = true;
        }

        public void NotifyError(string error)
        {
            Console.WriteLine("host: NotifyError: " + error);
        }

        public void NotifyErrorHR(int error)
        {
            Console.WriteLine("host: NotifyErrorHR: " + error);
        }

        public void TriggerDatasetRefreshBasedOnURL(string url, out bool refreshStartedOrOngoing)
        {
            // No dataset refresh is ever started here, and QueryRefreshState reports every refresh
            // as finished.
            refreshStartedOrOngoing = false;
        }

        public void QueryRefreshState(string url, out bool isFinished)
        {
            isFinished = true;
        }
    }

    static class Program
    {
        static Form form;
        static DashboardDataSource source = new DashboardDataSource();
        static CoSSRSReportViewer control = new CoSSRSReportViewer();
        /// <summary>
        /// The same viewer object seen through IMFManagedReport, used for the initialize, content,
        /// resize and context calls; control is used as a Windows Forms control for its size and
        /// child controls.
        /// </summary>
        static IMFManagedReport report = control;

        /// <summary>
        /// Pumps messages until the data source has been told the report is ready.
        /// </summary>
        static void WaitReady()
        {
            // At most 500 rounds of pumping plus a 10 ms sleep. If no ready notification arrives,
            // the wait ends after about five seconds plus pumping time, and the run goes on
            // anyway.
            for (int i = 0; i < 500 && !source.Ready; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            // One more pump handles whatever was queued along with the ready notification before
            // the text is read.
            Application.DoEvents();
            // Clearing the flag makes the next WaitReady wait for a new notification instead of
            // returning at once.
            source.Ready = false;
            Console.WriteLine("shown:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", Shown()));
        }

        static string[] Shown()
        {
            // Searches two levels down: the first TextBox among the children of the control's
            // direct children. A deeper text box is not found.
            TextBox text = control.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).FirstOrDefault();
            // Blank lines are dropped. With no text box, only the "shown:" header is printed.
            return text == null ? new string[0] : text.Lines.Where(l => l.Length > 0).ToArray();
        }

        /// <summary>
        /// The optional argument keeps the form up that many seconds after the context change.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            form = new Form { Text = "Dashboard", Width = 640, Height = 400 };
            // Run starts from Shown, so the form has a handle and the message loop is running when
            // the viewer is initialized. int.Parse throws on a non-numeric argument.
            form.Shown += (s, e) => Run(args.Length > 0 ? int.Parse(args[0]) : 0);
            // Blocks until Run closes the form.
            Application.Run(form);
        }

        static void Run(int holdSeconds)
        {
            // Places the viewer over the form's whole client area and hands it the data source for
            // its callbacks.
            report.Initialize(form.Handle, 0, 0, form.ClientSize.Width, form.ClientSize.Height, source, ReportLayoutHint.Portrait, 30000, 120000, 3);
            // Later resizes keep the viewer covering the client area.
            form.Resize += (s, e) => report.NotifyResize(0, 0, form.ClientSize.Width, form.ClientSize.Height);

            Console.WriteLine("SetSSRSContent(http://localhost/ReportServer?%2fSales%2fByYear)");
            report.SetSSRSContent("http://localhost/ReportServer?%2fSales%2fByYear");
            WaitReady();

            form.Width = 700;
            // Pumping lets the Resize handler run before the control's size is printed.
            Application.DoEvents();
            Console.WriteLine("NotifyResize: control is " + control.Size);

            Console.WriteLine("context change: Year 2026, Region West");
            source.Year = "2026";
            source.Regions = new[] { "West" };
            // Year and Regions are changed before this call, so any parameter request after it
            // gets 2026 and West.
            report.NotifyContextChange();
            WaitReady();
            // With the default hold of 0 seconds the loop ends at once. Otherwise it keeps pumping
            // messages, so the form stays responsive for that long.
            for (DateTime until = DateTime.Now.AddSeconds(holdSeconds); DateTime.Now < until; System.Threading.Thread.Sleep(10))
            {
                Application.DoEvents();
            }

            Console.WriteLine("SetSSRSContent(http://localhost/ReportServer?%2fSales%2fMissing)");
            report.SetSSRSContent("http://localhost/ReportServer?%2fSales%2fMissing");
            // Whether or not a ready notification follows, this wait returns after its cap.
            WaitReady();

            report.Uninitialize();
            Console.WriteLine("Uninitialize: done");
            // Closing the form ends Application.Run, and with it Main.
            form.Close();
        }
    }
}
