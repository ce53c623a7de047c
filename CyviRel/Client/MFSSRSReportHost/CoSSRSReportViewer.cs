using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Linq;
using System.Security.Principal;
using CyviRel.Client.MFDashboardItf;
using Microsoft.Reporting.WinForms;

namespace CyviRel.Client.MFSSRSReportHost
{
	/// <summary>
	/// Implements CyviRel dashboard report using Microsoft SSRS report viewer.
	/// </summary>
	[Guid("BCBBF655-2012-4F3E-9B9F-B65C538FC772")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CoSSRSReportViewer : UserControl, IMFManagedReport
	{
		#region Variables

		/// <summary>
		/// Container for designer components.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Reference to report viewer object. This is a data supporting member for IMFManagedReport interface implementation.
		/// </summary>
		private ReportViewer m_reportViewer;

		/// <summary>
		/// Report SSRS URL
		/// </summary>
		private string m_url;

		/// <summary>
		/// Did we encounter a timeout condition.
		/// </summary>
		private bool m_timeout;

		/// <summary>
		/// The data source wrapper for data required by report viewer. This is a data supporting member for IMFManagedReport interface implementation.
		/// </summary>
		private IMFSSRSDataSource m_reportDataSource = null;

        /// <summary>
        /// Report layout mode. This is a data supporting member for IMFManagedReport interface implementation.
        /// </summary>
		private ReportLayoutHint m_layoutHint;

        /// <summary>
        /// List of initial parameter values.
        /// </summary>
        private IList<IList<string>> m_initialValues = null;

        /// <summary>
        /// Is initial refresh completed
        /// </summary>
        private bool m_initialRefreshCompleted = false;

        /// <summary>
        /// Network timeout
        /// </summary>
        private int m_networkTimeoutMs;

        /// <summary>
        /// Report rendering timeout
        /// </summary>
        private int m_renderingTimeoutMs;

        /// <summary>
        /// How many times to retry after timeout
        /// </summary>
        private int m_timeoutRetryCount = 0;

		/// <summary>
		/// Container for timer component. This is a data supporting member for handling interactions with report viewer.
		/// </summary>
		private Timer m_timer = new Timer();

        /// <summary>
        /// Informaation retrieved from report itself
        /// </summary>
		private ReportParameterInfoCollection m_reportParamInfos;

		/// <summary>
		/// References to anchor links that require processing.
		/// </summary>
		private HashSet<string> m_hyperlinks = new HashSet<string>();
		
		/// <summary>
		/// Control for status label. Shown when a dataset is refreshing and reports may be incomplete.
		/// </summary>
		private Label m_labelProcessing;

		/// <summary>
		/// Control for inderminate progress bar. This is a data supporting member for handling interactions with report viewer.
		/// </summary>
		private ProgressBar m_progressBar;

		/// <summary>
		/// Previous parameter values
		/// </summary>
		private SSRSParameterValue[] m_previousParameterValues = null;

		/// <summary>
		/// Asynchronous actions
		/// </summary>
		private delegate void RefreshAction();
		/// <summary>
		/// The delegate type exists so BeginInvoke can run the parameter fetch on a thread-pool
		/// thread.
		/// </summary>
		private delegate void RefreshAndGetParamsAction(ServerReport report);
		private RefreshAndGetParamsAction m_refreshAction = null;
	    /// <summary>
	    /// This holds the async result of the most recent parameter fetch.
	    /// </summary>
	    private IAsyncResult m_paramInfoThreadResult = null;

		/// <summary>
		/// Should parameter area be visible.
		/// </summary>
		private bool m_paramsVisible;

		#endregion

		#region IMFManagedReport


		/// <summary>
		/// Initializes report host.
		/// </summary>
		/// <param name="parentWindowHwnd">Handle to the host window.</param>
		/// <param name="posX">Initial X coordinate of this report object.</param>
		/// <param name="posY">Initial Y coordinate of this report object.</param>
		/// <param name="width">Initial width of this report object.</param>
		/// <param name="height">Initial height of this report object.</param>
		/// <param name="reportDataSource">Report data source object.</param>
		/// <param name="layoutHint">Layout hint for template scheme.</param>
		/// <param name="networkTimeoutMs">Network timeout in milliseconds.</param>
		/// <param name="renderingTimeoutMs">Rendering timeout in milliseconds.</param>
		/// <param name="timeoutRetryCount">Maximum amount of retries when timeout occurs.</param>
		public void Initialize(IntPtr parentWindowHwnd, Int32 posX, Int32 posY, Int32 width, Int32 height, IMFSSRSDataSource reportDataSource, ReportLayoutHint layoutHint, int networkTimeoutMs, int renderingTimeoutMs, int timeoutRetryCount)
		{
			m_layoutHint = layoutHint;
			m_reportDataSource = reportDataSource;
			m_timeout = false;
			m_networkTimeoutMs = networkTimeoutMs;
			m_renderingTimeoutMs = renderingTimeoutMs;
			m_timeoutRetryCount = timeoutRetryCount;
		    m_paramInfoThreadResult = null;

            m_initialRefreshCompleted = false;
			// The worker delegate is created before any SetSSRSContent call, because that call
			// starts it with BeginInvoke.
			this.m_refreshAction = this.AsyncRefreshWorkerThread;
			// The viewer is created here, so SetSSRSContent must not be called before Initialize.
			InitializeComponent();

			// Create Handle for this control, so it won't get created in wrong thread when it is needed the first time.
			this.CreateControl(); 
			// Invoke needs the handle created above. It runs SetParent on the control's own
			// thread. Outside Windows (Mono) there is no user32: the host's control takes this one
			// as a child instead.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			    Control.FromHandle(parentWindowHwnd).Controls.Add(this);
			else
			    this.InvokeControl(() =>
			        SetParent(this.Handle, parentWindowHwnd));

		    // Layout is suspended so the move and resize are applied as a single layout pass.
		    this.SuspendLayout();
            this.Location = new Point(posX, posY);
            this.Size = new Size(width, height);
            this.ResumeLayout(true);
		}

		/// <summary>
		/// Notifies report host of resizing of parent window.
		/// </summary>
		/// <param name="posX">Updated X coordinate of this report object after resizing.</param>
		/// <param name="posY">Updated Y coordinate of this report object after resizing.</param>
		/// <param name="width">Updated width of this report object after resizing.</param>
		/// <param name="height">Updated height of this report object after resizing.</param>
		public void NotifyResize(Int32 posX, Int32 posY, Int32 width, Int32 height)
		{
            // The viewer is anchored on all sides, so it follows the control's new size.
            this.SuspendLayout();
		    this.Location = new Point(posX, posY);
		    this.Size = new Size(width, height);
            this.ResumeLayout(true);
        }

		/// <summary>
		/// Uninitializes report host so that the report object may be safely removed.
		/// </summary>
		public void Uninitialize()
		{
		    // Hiding first and then cancelling rendering, with a 50 ms wait, stops drawing before
		    // the references are dropped.
		    if (this.m_reportViewer != null) this.m_reportViewer.Hide();
		    if (m_reportViewer != null) m_reportViewer.CancelRendering(50);
		    // A null data source is the signal that every guard, handler and the worker thread
		    // check.
		    m_reportDataSource = null;
            m_hyperlinks.Clear();
            if (m_timer != null) {
                m_timer.Stop();
                m_timer.Dispose();   
                m_timer = null;
            }
		    // Clear is called only after a completed render.
		    if (m_reportViewer !=null && m_initialRefreshCompleted)
                m_reportViewer.Clear();
            if (m_reportViewer != null)
            {
                // This releases the localization object, which holds a reference to the data
                // source.
                m_reportViewer.Messages = null;
                m_reportViewer = null; 
            }
            // Forcing a collection and waiting for finalizers makes the objects dropped above
            // finalize before the host continues.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Sets webpage content
        /// </summary>
        /// <param name="url">The URL to load</param>
        public void SetSSRSContent(string url)
        {
            // Clearing these makes the next pass treat the report as new. Initial values are
            // captured again and the previous values are not compared.
            m_url = url;
            m_initialValues = null;
            m_previousParameterValues = null;
            m_timeout = false;
            m_initialRefreshCompleted = false;

            // First we need to get report parameters. Perform this in separate thread
            SetReportUrl();
            // The URL must be on the viewer before the worker calls GetParameters. The fetch runs
            // on a thread-pool thread so the UI thread is not blocked by the network timeout and
            // retries.
            m_paramInfoThreadResult = this.m_refreshAction.BeginInvoke(this.m_reportViewer.ServerReport, null, null);
        }

        /// <summary>
        /// Worker thread that retrieves the report parameters.
        /// </summary>
        /// <param name="report"></param>
        private void AsyncRefreshWorkerThread(ServerReport report)
        {
            ReportParameterInfoCollection reportParamInfos = null;
            Exception reportException = null;
            try
            {
                // The counter is decremented before it is tested, so the value counts total
                // attempts rather than extra retries. With 3, GetParameters runs at most three
                // times, and 0 or 1 gives a single attempt. Only a timeout is retried; any other
                // web or report error is rethrown at once.
                int retryCounter = this.m_timeoutRetryCount;
                while (true)
                {
                    try
                    {
                        this.m_reportViewer.ServerReport.Timeout = this.m_networkTimeoutMs;
                        reportParamInfos = report.GetParameters();
                        break;
                                
                    }
                    catch (WebException ex)
                    {
                        retryCounter--;
                        if (ex.Status != WebExceptionStatus.Timeout || retryCounter <= 0)
                        {
                            throw;
                        }
                                
                    }
                        
                }

            }
            catch (Exception ex)
            {
                reportParamInfos = null;
                reportException = ex;
            }

            if (m_reportDataSource != null)
            {
                // This runs on a thread-pool thread, so the result is posted back to the UI
                // thread. If Uninitialize has already cleared the data source, the result is
                // dropped and nothing is refreshed.
                this.BeginInvoke((RefreshAction)(() => this.AsyncRefreshMainThread(reportParamInfos, reportException)));
            }
        }

        /// <summary>
        /// Continues the refresh in the UI thread with the retrieved parameter information.
        /// </summary>
        /// <param name="reportParamInfos">Retrieved report parameter information</param>
        /// <param name="reportException">Exception on parameter retrieval stage if any</param>
        private void AsyncRefreshMainThread(ReportParameterInfoCollection reportParamInfos, Exception reportException)
        {
            try
            {
                // Uninitialize may run between posting and this call, so every pass checks that
                // the data source, viewer and control are still usable. It checks again after each
                // outbound call. ReportViewerUninitialized is the signal to stop quietly.
                if(m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();
              
                m_reportViewer.Width = ClientSize.Width;
                m_reportViewer.Height = ClientSize.Height -4;
                // The designer adds only the banner controls. The viewer joins the control tree
                // here, after parameters have been fetched. It is sized to the client area less 4
                // pixels in height.
                Controls.Add(m_reportViewer);
                
                bool isDocMap = false;
                SSRSZoomMode zoomMode = SSRSZoomMode.FullPage;
                int zoomPercent = 100;
                // This also writes m_paramsVisible directly. Zoom and prompt settings are applied
                // only outside document-map mode; in that mode the viewer keeps its designer
                // defaults.
                m_reportDataSource.GetDisplayProperties( out isDocMap, out zoomMode, out zoomPercent, out m_paramsVisible);

                if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();
                if (!isDocMap)
                {
                    switch (zoomMode)
                    {
                        case SSRSZoomMode.FullPage:
                            m_reportViewer.ZoomMode = ZoomMode.FullPage;
                            break;
                        case SSRSZoomMode.PageWidth:
                            m_reportViewer.ZoomMode = ZoomMode.PageWidth;
                            break;
                        case SSRSZoomMode.Percent:
                            m_reportViewer.ZoomMode = ZoomMode.Percent;
                            m_reportViewer.ZoomPercent = zoomPercent;
                            break;
                        default:
                            throw new System.ApplicationException("Unknown zoom mode in display settings");
                    }

                    // The prompt area is collapsed or expanded only when the viewer shows prompts
                    // at all.
                    if (m_reportViewer.ShowParameterPrompts)
                    {
                        m_reportViewer.PromptAreaCollapsed = !m_paramsVisible;
                    }
                }

                // The viewer's own interface strings are supplied by the data source from here on.
                m_reportViewer.Messages = new ReportLocalization(m_reportDataSource);
                // Handlers are attached only after the zoom and prompt settings above have been
                // applied. Each is detached first, so new content does not attach it twice.
                m_reportViewer.Hyperlink -= this.OnHyperlinkNavigate;
                m_reportViewer.Hyperlink += this.OnHyperlinkNavigate;
                m_reportViewer.ZoomChange -= OnZoomModeChange;
                m_reportViewer.ZoomChange += OnZoomModeChange;
                m_reportViewer.RenderingComplete -= OnRenderingComplete;
                m_reportViewer.RenderingComplete += OnRenderingComplete;
                m_reportViewer.StatusChanged -= OnStatusChanged;
                m_reportViewer.StatusChanged += OnStatusChanged;
                m_timer.Tick -= this.OnRefreshTimerTick;
                m_timer.Tick += this.OnRefreshTimerTick;

                // The banner text is fetched once from the data source's localized strings.
                m_labelProcessing.Text = m_reportDataSource.GetLocalizedString(10471);

                m_reportViewer.Show();
    
                if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();

                // Must be set before the refresh, because RefreshReportAndParameters treats a null
                // collection as uninitialized. A failed fetch is handled first, since its
                // exception is rethrown.
                m_reportParamInfos = reportParamInfos;
                RefreshWithExceptionHandling(reportException);       
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (m_reportDataSource != null)m_reportDataSource.NotifyErrorHR(e.ErrorCode);
            }
            catch (ReportViewerUninitialized)
            {
                // nothing to do
            }
            catch (ObjectDisposedException)
            {
                // nothing to do
            }
        }

        public void NotifyContextChange()
        {
            // After a timeout, context changes do not trigger a refresh until new content is set.
            if (m_timeout) return;
            RefreshWithExceptionHandling(null);
        }

        /// <summary>
        /// Handles exceptions during refresh
        /// </summary>
        /// <param name="externalException">Exception on parameter retrieval stage if any</param>
        private void RefreshWithExceptionHandling(Exception externalException)
        {
            try
            {
                // The worker's exception is rethrown here so it goes through the same handlers as
                // a local failure. The finally block still reports the report as ready.
                if(externalException != null) throw externalException;
                RefreshReportAndParameters();
            }
            catch (ReportViewerUninitialized)
            {
                // ignore... We're Uninitializing
            }
            catch (ObjectDisposedException)
            {   // ignore ...we are quitting.
            }
            catch (WebException e)
            {
                // Only a timeout sets this flag. Once set, context changes are ignored until
                // SetSSRSContent clears it.
                if (e.Status == WebExceptionStatus.Timeout) m_timeout = true;

                if (m_reportDataSource != null)
                    m_reportDataSource.NotifyError(e.Message);
            }
            catch (ReportViewerException e)
            {
                if (m_reportDataSource != null)
                    m_reportDataSource.NotifyError(e.Message);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (m_reportDataSource != null)
                    m_reportDataSource.NotifyErrorHR(e.ErrorCode);
            }
            catch (Exception e)
            {
                if (m_reportDataSource != null)
                    m_reportDataSource.NotifyError(e.Message);
            }
            finally
            {
                if (m_reportDataSource != null)
                    m_reportDataSource.NotifyReportReady();               
            }
        }

        /// <summary>
		/// Refreshes MFCom and ReportViewer control.
		/// </summary>
        private void RefreshReportAndParameters()
        {
            if (m_reportDataSource == null || m_reportParamInfos == null ||
                m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();

		    // Initial values are captured only on the first pass after SetSSRSContent, which nulls
		    // them. Later passes reuse them to restore a parameter whose value has been cleared.
		    bool shouldSetInitialValues = m_initialValues == null;
            if (shouldSetInitialValues)
		        m_initialValues = new List<IList<string>>();


            // Enumerate the parameters we have from the report viewer.
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();

            int reportParameterCount = 0;
            if (this.m_reportParamInfos != null)
            {
                reportParameterCount = this.m_reportParamInfos.Count;
            }


            // Place them in an stub array
            List<SSRSParameterInfo> parameterInfos = new List<SSRSParameterInfo>(reportParameterCount);
            HashSet<string> handledParameters = new HashSet<string>();
            if (this.m_reportParamInfos != null)
            {
                foreach (ReportParameterInfo reportParamInfo in this.m_reportParamInfos)
                {
                    // Dependencies are appended before the parameter that needs them, and each
                    // name appears only once. So parameterInfos follows dependency order, while
                    // the initial values are appended in the report's own order.
                    AppendParameterInfo(reportParamInfo, ref parameterInfos, ref handledParameters);
                    if (shouldSetInitialValues)
                        m_initialValues.Add(reportParamInfo.Values);
                }
            }

            // Then query for their values from MFCom
            int parameterValuesCount = 0;
            SSRSParameterValue[] parameterValues;
            if (parameterInfos.Count > 0)
            {
                // Version 4 and later runtimes receive a plain array. Earlier runtimes receive a
                // fixed-array wrapper, which is copied out below.
                if (System.Environment.Version.Major >= 4)
                {  m_reportDataSource.GetParameterValues(parameterInfos.Count, parameterInfos.ToArray(), out parameterValuesCount, out parameterValues);
                   if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();
                }
                else
                {
                    SSRSParameterValueFixedArray parameterValueFixedArrayWrapper;
                    m_reportDataSource.GetParameterValues35(parameterInfos.Count, parameterInfos.ToArray(), out parameterValuesCount, out parameterValueFixedArrayWrapper);
                    if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();

                    parameterValues = new SSRSParameterValue[parameterValuesCount];
                    for (int i = 0; i < parameterValuesCount; i++)
                    {
                        parameterValues[i] = parameterValueFixedArrayWrapper.values[i];
                    }
                }
            }
            else
            {
                parameterValues = null;
            }



            // Now calculate which of the parameters and their values we have changed and update those only.

            if (parameterValuesCount != parameterInfos.Count) throw new ApplicationException("Internal error: Invalid parameter count.");

            // Convert SSRSParameterValue that are valueSet=true but have zero valueStrings (null) to simply valueSet=false
            for (int i = 0; i < parameterValuesCount; ++i)
            {
                // After this, "set with no strings" and "unset" are the same case, so the
                // comparisons below never need to handle that combination.
                if (parameterValues[i].valueSet && parameterValues[i].valueStrings == null)
                {
                    parameterValues[i].valueSet = false;
                }
            }

            bool valueRefreshRequired = false;      // Whether we need to update the parameters
            bool parameterCompleteReset = false;    // Whether we need a full parameter reset to the original values

            // If the amount of parameters differ, perform a full reset, naturally we cannot
            // compare parameters 1-1 anymore.
            if (m_previousParameterValues != null && m_previousParameterValues.Count() != parameterValues.Count())
            {
                // Clearing the history makes the next check force a value refresh, because
                // positions can no longer be compared one to one.
                m_previousParameterValues = null;
            }

            // If we don't have any previous parameter values, clearly the parameters changed in some form and we must refresh values
            if (m_previousParameterValues == null && parameterValues != null)
            {
                valueRefreshRequired = true;
            }

            // If we have previous parameter values but no new ones, that means that the parameter values have changed,
            // but completely without values. Compells a full reset of parameters.
            if (m_previousParameterValues != null && parameterValues == null)
            {
                valueRefreshRequired = true;
                parameterCompleteReset = true;
            }

            List<ReportParameter> parametersToSet = new List<ReportParameter>();

            // Go trough all parameters we have
            for (int i = 0; i < parameterValuesCount; i++)
            {
                // Every set value goes into parametersToSet whether or not it changed. The
                // comparisons only decide whether SetParameters and a rerender happen at all, and
                // they are skipped once a change is already known.
                if (parameterValues[i].valueSet)
                {
                    // If we have previous parameter values, we perform compare those and detect whether
                    // we need to update.
                    if (!valueRefreshRequired && m_previousParameterValues != null)
                    {
                        // If values are set on previous and new values, we may need to update.
                        if (m_previousParameterValues[i].valueSet)
                        {
                            // If both previous and new have valid non-zero length value arrays, perform a value check.
                            if (parameterValues[i].valueStrings != null && m_previousParameterValues[i].valueStrings != null)
                            {
                                // If parameter value count differ, we clearly have a change.
                                if (parameterValues[i].valueStrings.Count() != m_previousParameterValues[i].valueStrings.Count())
                                {
                                    valueRefreshRequired = true;
                                }
                                else
                                {
                                    // If parameter value counts match, iterate through the values and
                                    //  see if the values have changed.
                                    for (uint j = 0; j < parameterValues[i].valueStrings.Count(); j++)
                                    {
                                        // String inequality here is an ordinal value comparison,
                                        // so a difference in case counts as a change.
                                        if (parameterValues[i].valueStrings[j] != m_previousParameterValues[i].valueStrings[j])
                                        {
                                            valueRefreshRequired = true;
                                            break;

                                        }

                                    }
                                }
                            }
                            else
                            {
                                // If we don't have both arrays of non-zero length, perform a simple check
                                // to see if the references differ.
                                if (parameterValues[i].valueStrings != m_previousParameterValues[i].valueStrings)
                                {
                                    // When either array is null, the values count as unchanged
                                    // only if both are null.
                                    valueRefreshRequired = true;
                                }
                            }
                        }
                        else
                        {
                            // If previous values are not set, clearly we have a change.
                            valueRefreshRequired = true;
                        }
                    }

                    // Add a new parameter value into parameter array.
                    parametersToSet.Add(new ReportParameter(parameterInfos[i].parameterName, parameterValues[i].valueStrings));

                }
                else
                {
                    // If there is no value set, we may still need to update and reinitialize
                    // the report parameter.

                    // If we have previous values but no new values, we clearly must update the parameter fully.
                    if (m_previousParameterValues != null && m_previousParameterValues[i].valueSet)
                    {
                        // A value that was set last round is now unset. It is restored from the
                        // initial values when the counts line up and an initial value exists;
                        // otherwise the whole parameter set falls back to the report defaults.
                        valueRefreshRequired = true;

                        // Check if max amount of values is same in both the current and the inital parameters
                        // If not, perform a full reset. If we cannot match parameters 1-1 we cannot update one
                        // parameter, we have to update all of them.
                        if (m_initialValues.Count() == parameterValues.Count())
                        {
                            // Check if the initial value also contained parameters. If it did, place those values in
                            // the parameters array for reinitializing the value to pre-existing values.
                            if (m_initialValues[i].Count() > 0)
                            {
                                parametersToSet.Add(new ReportParameter(parameterInfos[i].parameterName, m_initialValues[i].ToArray()));

                            }
                            else
                            {
                                parameterCompleteReset = true;
                            }

                        }
                        else
                        {
                            parameterCompleteReset = true;
                        }

                    }

                }

            }

            // In case we're in need of a complete parameter reset, reload the report-viewer and
            // it'll try to load in default parameter values.
            if (parameterCompleteReset)
            {
                // Reset returns the viewer to its defaults, so the remote processing mode, server
                // URL, report path and credentials are applied again before the parameters are sent.
                m_reportViewer.Reset();
                m_reportViewer.ProcessingMode = Microsoft.Reporting.WinForms.ProcessingMode.Remote;
                SetReportUrl();
            }

            // If we have at least one variantly set parameter to update using the report viewer, update them as a group.
            if (valueRefreshRequired)
            {
                this.m_reportViewer.ServerReport.SetParameters(parametersToSet);
            }

            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) throw new ReportViewerUninitialized();

            // Rememeber our current parameter value settings for the next update round.
            m_previousParameterValues = parameterValues;

            // Refresh report viewer controller if values have changed
            // or report viewer has not yet been completely initialized for first time.
            if (valueRefreshRequired || !m_initialRefreshCompleted)
                RefreshReport();

        }


        /// <summary>
        /// Resets RenderViewer object instance using the URL specified in m_reportViewer.
        /// </summary>
        private void SetReportUrl()
	    {
            // Extract URL and report path
            string serverName = "";
            string reportPath = "";

            if (m_url.Length > 0)
            {
                Uri uri = new Uri(m_url);

                // Check report URL
                serverName = Uri.UnescapeDataString(uri.GetLeftPart(UriPartial.Path));

                string query = uri.Query;
                // Uri.Query includes the leading question mark when there is a query and is empty
                // otherwise.
                if (query.Length > 0 && query.Substring(0, 1) == "?")
                {
                    query = query.Substring(1);
                }

                // get report name from first parm
                string[] queryItems=query.Split('&');
                if (queryItems.Length > 0)
                {
                    // The report path is the first query item, unescaped. For a query of
                    // ?%2FFolder%2FSales&x=1 the path becomes /Folder/Sales. The server part is
                    // everything before the query. Without a query the path stays empty and the
                    // report is cleared below.
                    reportPath = Uri.UnescapeDataString(queryItems[0]);
                }
            }

            // We can only set report url name if we are sure about report name and report URL
            if (serverName.Length > 0
                && reportPath.Length > 0)
            {
                string accountName, accountDomain, accountPassword;
                bool isFormsLogin;
                m_reportDataSource.GetReportAccessAccountDetails(out accountName, out accountDomain,
								out accountPassword, out isFormsLogin);

                // Credentials are set only when the data source supplies an account name. The
                // current Windows identity is always used as the impersonation user.
                if (accountName.Length > 0)
                {
                    m_reportViewer.ServerReport.ReportServerCredentials.ImpersonationUser = WindowsIdentity.GetCurrent();

                    // Windows logins get network credentials; forms logins get forms credentials
                    // with no authentication cookie.
                    if (!isFormsLogin)
                    {
                        m_reportViewer.ServerReport.ReportServerCredentials.NetworkCredentials = 
                            new NetworkCredential(accountName, accountPassword, accountDomain);
                    }
                    else
                    {
                        m_reportViewer.ServerReport.ReportServerCredentials.SetFormsCredentials(null,
                            accountName, accountPassword, accountDomain);
                    }
                }

                m_reportViewer.ServerReport.ReportServerUrl = new Uri(serverName);
                m_reportViewer.ServerReport.ReportPath = reportPath;
            }
            else
            {
                // Unitialize report, even though normally we would be close to re-let calls.
                m_reportViewer.ServerReport.ReportServerUrl = new Uri("", UriKind.Relative);
                // Clearing the URL and path leaves the viewer pointing at no report.
                m_reportViewer.ServerReport.ReportPath = "";
            }
	    }

        /// <summary>
        /// Refreshes contents of report viewer.
        /// </summary>
        private void RefreshReport()
        {
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing)
                throw new ReportViewerUninitialized();
            // Rendering uses the rendering timeout, while the parameter fetch uses the network
            // timeout. Both values are in milliseconds.
            this.m_reportViewer.ServerReport.Timeout = this.m_renderingTimeoutMs;
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing)
                throw new ReportViewerUninitialized();
            // The refresh starts asynchronously. Completion and errors arrive later through
            // RenderingComplete.
            m_reportViewer.RefreshReport();
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing)
                throw new ReportViewerUninitialized();
        }

	    /// <summary>
	    /// Helper function that finds all parameters required by this parameter.
	    /// </summary>
	    /// <param name="reportParamInfo">Parameter to append to list of parameters</param>
	    /// <param name="parameterInfos">List of parameterr infos.</param>
	    /// <param name="handledParameters">List of handled parameter names.</param>
        private void AppendParameterInfo(ReportParameterInfo reportParamInfo, ref List<SSRSParameterInfo> parameterInfos, ref HashSet<string> handledParameters)
        {
            // The name is marked before recursing, so a parameter reached through several
            // dependents is added once and a dependency cycle ends.
            if (!handledParameters.Contains(reportParamInfo.Name))
            {
                handledParameters.Add(reportParamInfo.Name);

                // First add dependencies
                foreach (ReportParameterInfo reportDependencyInfo in reportParamInfo.Dependencies)
                {
                    AppendParameterInfo(reportDependencyInfo, ref parameterInfos, ref handledParameters);
                }

                // Then add real object
                SSRSParameterInfo oneMFParameterInfo;
                oneMFParameterInfo.parameterName = reportParamInfo.Name;
                oneMFParameterInfo.canReceiveMultipleValues = reportParamInfo.MultiValue;

                switch (reportParamInfo.DataType)
                {
                    case ParameterDataType.Boolean:
                        oneMFParameterInfo.parametertype = SSRSParamType.Boolean;
                        break;
                    case ParameterDataType.DateTime:
                        oneMFParameterInfo.parametertype = SSRSParamType.DateTime;
                        break;
                    case ParameterDataType.Float:
                        oneMFParameterInfo.parametertype = SSRSParamType.Float;
                        break;
                    case ParameterDataType.Integer:
                        oneMFParameterInfo.parametertype = SSRSParamType.Integer;
                        break;
                    case ParameterDataType.String:
                        oneMFParameterInfo.parametertype = SSRSParamType.String;
                        break;
                    default:
                        // An unsupported type aborts the whole refresh, and the message is
                        // reported through NotifyError.
                        throw new ApplicationException("Unknown data type");
                }

                parameterInfos.Add(oneMFParameterInfo);
            }
        }

		/// <summary>
		/// Event handler for handling anchor navigation.
		/// </summary>
		/// <param name="sender">Sender of hyperlink event.</param>
		/// <param name="e">Hyperlink event data.</param>
		private void OnHyperlinkNavigate(object sender, HyperlinkEventArgs e)
		{
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) return;
            // Later calls use this local copy, because the field may be cleared by Uninitialize at
            // any time.
            IMFSSRSDataSource reportDataSource = m_reportDataSource; // Save reference once. May change in separate thread at any time.

			// Process only cyvirel hyperlinks; others are left to the report viewer.
			if (e.Hyperlink.StartsWith("cyvirel://", StringComparison.Ordinal))
			{
                // Check hyperlink type
                if (e.Hyperlink.StartsWith("cyvirel://refreshdataset", StringComparison.Ordinal))
                {
                    bool refreshBegan = false;
                    try
                    {
                        // A failure is treated the same as a refresh that did not start, and no
                        // banner is shown.
                        reportDataSource.TriggerDatasetRefreshBasedOnURL(e.Hyperlink, out refreshBegan);
                    }
                    catch
                    {   // ignore,
                        // use default refreshBegan value and notify the handle.
                        refreshBegan = false;
                    }

                    if (refreshBegan)
                    {
                        EnableDatasetRefreshingState(true);
                        // The HashSet collapses repeated clicks on the same link into one polled
                        // entry.
                        m_hyperlinks.Add(e.Hyperlink);

                        // A running timer is left alone, so further clicks do not postpone the
                        // next poll.
                        if (!m_timer.Enabled)
                        {
						    // The timer polls every 2500 ms, which is 2.5 seconds.
						    m_timer.Interval = 2500;
						    m_timer.Start();
                        }
                    }                    
                }
                else
			    {
				    // Other links with this scheme are handed to the shell to open.
				    Process.Start(e.Hyperlink);
			    }
            }
        }

    	/// <summary>
    	/// Enables or disables refreshing dataset state (with ongoing refresh)
    	/// </summary>
    	/// <param name="enabled">Refreshing state going on</param>
    	private void EnableDatasetRefreshingState(bool enabled)
    	{
		    // The visibility check makes repeated calls no-ops, so the viewer is never shifted
		    // twice. The banner takes label 32 plus bar 20, which is 52 pixels at designer size.
		    if (enabled && !m_labelProcessing.Visible)
		    {
			    m_reportViewer.Top += m_labelProcessing.Height + m_progressBar.Height;
			    m_reportViewer.Height -= m_labelProcessing.Height + m_progressBar.Height;

			    m_progressBar.Visible = true;
			    m_labelProcessing.Visible = true;

			    // The report is rendered again in its new, shorter area.
			    this.RefreshReport();
		    }
		    else if (!enabled && m_labelProcessing.Visible)
		    {
			    m_labelProcessing.Visible = false;
			    m_progressBar.Visible = false;
			    // Top goes back to 0 rather than being moved up, and the height regains the banner
			    // height.
			    m_reportViewer.Top = 0;
			    m_reportViewer.Height += m_labelProcessing.Height + m_progressBar.Height;

			    this.RefreshReport();			
		    }
    	}

		/// <summary>
		/// Timer event handler for processing dataview status updates.
		/// </summary>
		/// <param name="sender">Sender of timer event.</param>
		/// <param name="e">Timer event data.</param>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) return;
		    // The timer stays stopped while the links are queried, so slow queries cannot overlap
		    // with the next tick.
		    m_timer.Stop();

		    // Check statuses of all URLs.
		    HashSet<string> nonDoneLinks = new HashSet<string>();

            bool isDone;
		    foreach (string nonDoneLink in m_hyperlinks)
		    {
                isDone = false;
                try
                {
                    m_reportDataSource.QueryRefreshState(nonDoneLink, out isDone);
                }
                catch {
                    // On error, stop waiting for all links.
                    nonDoneLinks.Clear();
                    break;
                }

                if (!isDone)
				    nonDoneLinks.Add(nonDoneLink);
		    }

		    // Stop waiting if nothing remains or encountered error.
		    m_hyperlinks.Clear();
		    // An empty set means every link has finished or a query failed. Either way, the banner
		    // is hidden.
		    if (nonDoneLinks.Count == 0)
		    {
			    this.EnableDatasetRefreshingState(false);
		    }
		    else
		    {
			    // Remaining links to check
			    m_hyperlinks = nonDoneLinks;
		    }

		    // Restart timer if we have remaining links to check.
		    if (m_reportDataSource != null && m_hyperlinks.Count > 0)
		    {
			    // Polling continues only while links remain and the control has not been
			    // uninitialized.
			    m_timer.Start();
		    }
        }

        /// <summary>
        /// Handles zoom mode changes.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event data.</param>
        private void OnZoomModeChange(object sender, ZoomChangeEventArgs e)
        {
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) return;
			PersistViewSettings(e.ZoomMode, e.ZoomPercent, this.m_paramsVisible);
       }

        /// <summary>
        /// Handles rendering complete events.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event data.</param>
        private void OnRenderingComplete(object sender, RenderingCompleteEventArgs e)
        {
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) return;
            // Page controls are shown once a report has more than one page. They are not hidden
            // again here.
            bool showPageControls = m_reportViewer.ServerReport.GetTotalPages() > 1;
            if (showPageControls)
            {
                m_reportViewer.ShowPageNavigationControls = true;
                m_reportViewer.ShowToolBar = true;
            }

            if (e.Exception == null)
            {
                // Only an error-free render counts. Until then every context change rerenders, and
                // Uninitialize skips Clear.
                m_initialRefreshCompleted = true;
            }
        }

        /// <summary>
        /// Handles status change events.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event data.</param>
        private void OnStatusChanged(object sender, EventArgs e)
        {
            if (m_reportDataSource == null || m_reportViewer == null || m_reportViewer.IsDisposed || m_reportViewer.Disposing || IsDisposed || Disposing) return;
            
            // StatusChanged fires for other status changes too. Settings are saved only when the
            // prompt area's visibility actually changed.
            if (m_paramsVisible != !m_reportViewer.PromptAreaCollapsed)
            {
                m_paramsVisible = !m_reportViewer.PromptAreaCollapsed;
			    PersistViewSettings(m_reportViewer.ZoomMode, m_reportViewer.ZoomPercent, this.m_paramsVisible);
            }
        }

        /// <summary>
        /// Helper function that persist new view settings.
        /// </summary>
        /// <param name="reportZoomMode">Zoom mode.</param>
        /// <param name="reportZoomPercent">Zoom percentage.</param>
        /// <param name="paramsVisible">Visibility of params.</param>
        private void PersistViewSettings(ZoomMode reportZoomMode, int reportZoomPercent, bool paramsVisible)
        {
            try
            {
                SSRSZoomMode zoomMode = SSRSZoomMode.FullPage;
                switch (reportZoomMode)
                {
                    case ZoomMode.FullPage:
                        zoomMode = SSRSZoomMode.FullPage;
                        break;
                    case ZoomMode.PageWidth:
                        zoomMode = SSRSZoomMode.PageWidth;
                        break;
                    case ZoomMode.Percent:
                        zoomMode = SSRSZoomMode.Percent;
                        break;
                    default:
                        // Only COM errors are caught below, so this exception reaches the event
                        // that called in.
                        throw new System.ApplicationException("Unknown report viewer zoom mode");
                }
                
                // The percentage is saved even when the mode is not Percent.
                m_reportDataSource.SetDisplayProperties(zoomMode, reportZoomPercent, paramsVisible);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (m_reportDataSource != null)
                    m_reportDataSource.NotifyErrorHR(e.ErrorCode);
            }
        }

		#endregion

		/// <summary>
		/// Calls fast wrapper for controls that don't have cross-thread operation enabled.
		/// </summary>
		/// <param name="del">Method to call</param>
        private void InvokeControl(MethodInvoker del)
        {
            // Invoke blocks until the delegate has run on the thread that owns the handle.
            this.Invoke(del); // This actually gets executed in approriate thread.
        }

		/// <summary>
		/// Performs required cleanup.
		/// </summary>
		/// <param name="disposing">If true, dispose resources referring to managed objects.</param>
		protected override void Dispose(bool disposing)
		{
            if (disposing && (this.components != null))
			{
                this.components.Dispose();
			}

            base.Dispose(disposing);
		}

		#region Stack windows handling
		/// <summary>
		/// Sets parent-child relationship between two HWNDs.
		/// </summary>
		/// <param name="childHwnd">Handle to the child window.</param>
		/// <param name="newParentHwnd">Handle to the new parent window.</param>
		/// <returns>Handle to the previous parent.</returns>
		[DllImport("user32.dll")]
		static extern IntPtr SetParent(IntPtr childHwnd, IntPtr newParentHwnd);

		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.m_reportViewer = new Microsoft.Reporting.WinForms.ReportViewer();
            this.m_labelProcessing = new System.Windows.Forms.Label();
            this.m_progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // m_reportViewer
            // 
            this.m_reportViewer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.m_reportViewer.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_reportViewer.Location = new System.Drawing.Point(0, 0);
            this.m_reportViewer.Name = "m_reportViewer";
            this.m_reportViewer.ProcessingMode = Microsoft.Reporting.WinForms.ProcessingMode.Remote;
            this.m_reportViewer.ServerReport.ReportServerUrl = new System.Uri("", System.UriKind.Relative);
            this.m_reportViewer.ShowBackButton = false;
            this.m_reportViewer.ShowDocumentMapButton = false;
            this.m_reportViewer.ShowFindControls = false;
            this.m_reportViewer.ShowPageNavigationControls = false;
            this.m_reportViewer.ShowToolBar = false;
            this.m_reportViewer.Size = new System.Drawing.Size(266, 265);
            this.m_reportViewer.TabIndex = 0;
            // 
            // m_labelProcessing
            // 
            this.m_labelProcessing.BackColor = System.Drawing.Color.LightYellow;
            this.m_labelProcessing.Dock = System.Windows.Forms.DockStyle.Top;
            this.m_labelProcessing.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.m_labelProcessing.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_labelProcessing.Location = new System.Drawing.Point(0, 0);
            this.m_labelProcessing.Name = "m_labelProcessing";
            this.m_labelProcessing.Size = new System.Drawing.Size(266, 32);
            this.m_labelProcessing.TabIndex = 1;
            this.m_labelProcessing.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.m_labelProcessing.Visible = false;
            // 
            // m_progressBar
            // 
            this.m_progressBar.BackColor = System.Drawing.Color.LightYellow;
            this.m_progressBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.m_progressBar.Location = new System.Drawing.Point(0, 32);
            this.m_progressBar.Name = "m_progressBar";
            this.m_progressBar.Size = new System.Drawing.Size(266, 20);
            this.m_progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.m_progressBar.TabIndex = 2;
            this.m_progressBar.Visible = false;
            // 
            // CoSSRSReportViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_progressBar);
            this.Controls.Add(this.m_labelProcessing);
            this.Name = "CoSSRSReportViewer";
            this.Size = new System.Drawing.Size(266, 265);
            this.ResumeLayout(false);
        }
		#endregion
    }
}
