// Stand-in for the server-report part of Microsoft.Reporting.WinForms and Microsoft.Reporting.WebForms
// (Microsoft ReportViewer): a "report server" that reads report definitions from a local folder.
// The folder is the setting ReportFolder (environment variable, else appSettings), relative to the
// application's base folder; report path /A/B is the file <folder>/A/B.xml, which lists the report's
// name and its parameters with their default values. The server address is not used.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

#if WEBFORMS
namespace Microsoft.Reporting.WebForms
#else
namespace Microsoft.Reporting.WinForms
#endif
{
    public enum ProcessingMode
    {
        Local,
        Remote
    }

    public enum ParameterDataType
    {
        Boolean,
        DateTime,
        Integer,
        Float,
        String
    }

    public class ReportViewerException : Exception
    {
        public ReportViewerException(string message) : base(message)
        {
        }
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string[] values)
        {
            Name = name;
            Values = values;
        }

        public string Name { get; private set; }
        public string[] Values { get; private set; }
    }

    public class ReportParameterInfo
    {
        public string Name { get; internal set; }
        public ParameterDataType DataType { get; internal set; }
        public bool MultiValue { get; internal set; }
        public ReportParameterInfoCollection Dependencies { get; internal set; }
        public IList<string> Values { get; internal set; }
    }

    public class ReportParameterInfoCollection : ReadOnlyCollection<ReportParameterInfo>
    {
        internal ReportParameterInfoCollection(IList<ReportParameterInfo> list) : base(list)
        {
        }
    }

    public partial class ServerReport
    {
        /// <summary>
        /// Parameter values set by SetParameters, by name; the others keep the definition's values.
        /// </summary>
        private Dictionary<string, string[]> m_values = new Dictionary<string, string[]>();

        public Uri ReportServerUrl { get; set; }
        public string ReportPath { get; set; }
        public int Timeout { get; set; } = 600000;

        public ReportParameterInfoCollection GetParameters()
        {
            XElement report = LoadDefinition();
            List<ReportParameterInfo> infos = new List<ReportParameterInfo>();
            foreach (XElement parameter in report.Elements("Parameter"))
            {
                string name = (string)parameter.Attribute("Name");
                string[] values;
                infos.Add(new ReportParameterInfo
                {
                    Name = name,
                    DataType = (ParameterDataType)Enum.Parse(typeof(ParameterDataType), (string)parameter.Attribute("DataType") ?? "String"),
                    MultiValue = (bool?)parameter.Attribute("MultiValue") ?? false,
                    Dependencies = new ReportParameterInfoCollection(infos.Where(i => ((string)parameter.Attribute("Dependencies") ?? "").Split(',').Contains(i.Name)).ToList()),
                    Values = m_values.TryGetValue(name, out values) ? values : parameter.Elements("Value").Select(v => v.Value).ToList()
                });
            }
            return new ReportParameterInfoCollection(infos);
        }

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            foreach (ReportParameter parameter in parameters)
            {
                m_values[parameter.Name] = parameter.Values;
            }
        }

        public int GetTotalPages()
        {
            return 1;
        }

        /// <summary>
        /// The report as plain text: its name and path, then one line per parameter with its values.
        /// </summary>
        internal string RenderText()
        {
            string text = (string)LoadDefinition().Attribute("Name") + " (" + ReportPath + ")" + Environment.NewLine;
            foreach (ReportParameterInfo parameter in GetParameters())
            {
                text += parameter.Name + " = " + string.Join(", ", parameter.Values) + Environment.NewLine;
            }
            return text;
        }

        private XElement LoadDefinition()
        {
            string folder = Environment.GetEnvironmentVariable("ReportFolder") ?? ConfigurationManager.AppSettings["ReportFolder"] ?? "";
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, (ReportPath ?? "").TrimStart('/') + ".xml");
            if (string.IsNullOrEmpty(ReportPath) || !File.Exists(file))
            {
                throw new ReportViewerException("The item '" + ReportPath + "' cannot be found. (rsItemNotFound)");
            }
            return XDocument.Load(file).Root;
        }
    }
}
