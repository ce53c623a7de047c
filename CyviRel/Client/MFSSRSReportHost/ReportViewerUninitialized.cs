using System;

namespace CyviRel.Client.MFSSRSReportHost
{
    /// <summary>
    /// Thrown when the report view has been uninitialized or disposed while a refresh runs.
    /// </summary>
    public class ReportViewerUninitialized : Exception
    {
    }
}
