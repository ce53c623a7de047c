using System;
using System.Runtime.InteropServices;

namespace CyviRel.Client.MFDashboardItf
{
    /// <summary>
    /// One report parameter that the report view asks the host to fill.
    /// </summary>
    [ComVisible(true)]
    public struct SSRSParameterInfo
    {
        public string parameterName;
        public bool canReceiveMultipleValues;
        public SSRSParamType parametertype;
    }

    /// <summary>
    /// The host's value for one parameter; valueSet false leaves the parameter to the report.
    /// </summary>
    [ComVisible(true)]
    public struct SSRSParameterValue
    {
        public bool valueSet;
        public string[] valueStrings;
    }

    /// <summary>
    /// The values of GetParameterValues35 in one structure.
    /// </summary>
    [ComVisible(true)]
    public struct SSRSParameterValueFixedArray
    {
        public SSRSParameterValue[] values;
    }
}
