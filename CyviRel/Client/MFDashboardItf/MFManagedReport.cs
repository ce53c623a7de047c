/*
 * Declares the COM contract for a managed report viewer: enums exposed to COM, an interface the
 * caller drives, and a data-source interface passed into it. Initialize receives the parent window
 * handle, position, size, layout hint, timeouts and an IMFSSRSDataSource. Both interfaces derive
 * from IUnknown only and take their interface IDs from ComGuids constants.
 */
using CyviRel.Common.Definitions;
using System;
using System.Runtime.InteropServices;

namespace CyviRel.Client.MFDashboardItf
{
    /// <summary>
    /// Members take implicit values 0, 1 and 2 in declaration order, and COM callers see only those
    /// numbers, so reordering or inserting members changes their meaning.
    /// </summary>
    [ComVisible(true)]
    public enum ReportLayoutHint
    {
        Portrait,
        Landcsape,
        Floating
    }

    [ComVisible(true)]
    public enum SSRSParamType
    {
        Boolean,
        DateTime,
        Float,
        Integer,
        String
    }

    [ComVisible(true)]
    public enum SSRSZoomMode
    {
        FullPage,
        PageWidth,
        Percent
    }

    [Guid(ComGuids.UUID_STRING_IMFManagedReport), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFManagedReport
    {
        void Initialize(System.IntPtr parentWindowHwnd, int posX, int posY, int width, int height, IMFSSRSDataSource paramDataSource, ReportLayoutHint layoutHint, int networkTimeoutMs, int renderingTimeoutMs, int timeoutRetryCount);
        void Uninitialize();

        void NotifyResize(int posX, int posY, int width, int height);
        void SetSSRSContent(string url);
        void NotifyContextChange();
    };

    [Guid(ComGuids.UUID_STRING_IMFSSRSParamDataSource), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFSSRSDataSource
    {
        /// <summary>
        /// SizeParamIndex 0 makes the marshaller read parameterInfoCount as the input array length,
        /// and SizeParamIndex 2 ties the returned array length to parameterValueCount.
        /// </summary>
        void GetParameterValues(int parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] SSRSParameterInfo[] parameterInfos, out int parameterValueCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out SSRSParameterValue[] parameterValues);
        void GetParameterValues35(int parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] SSRSParameterInfo[] parameterInfos, out int parameterValueCount, out SSRSParameterValueFixedArray parameterValues);
        string GetLocalizedString(int resID);
        void GetReportAccessAccountDetails(out string username, out string domain, out string password, out bool useFormsAuthentication);
        void GetDisplayProperties(out bool defaults, out SSRSZoomMode zoomMode, out int zoomPercent, out bool paramsVisible);
        void SetDisplayProperties(SSRSZoomMode zoomMode, int zoomPercent, bool paramsVisible);
        void NotifyReportReady();
        void NotifyError(string error);
        void NotifyErrorHR(System.Int32 error);
        void TriggerDatasetRefreshBasedOnURL(string url, out bool refreshStartedOrOngoing);
        void QueryRefreshState(string url, out bool isFinished);
    }
}
