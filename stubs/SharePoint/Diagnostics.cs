// Stand-in for SharePoint's trace log: every trace goes to standard error.
using System;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity
    {
        None,
        Verbose,
        Medium,
        High,
        Monitorable,
        Unexpected
    }

    public enum EventSeverity
    {
        None,
        Verbose,
        Information,
        Warning,
        Error
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public SPDiagnosticsCategoryCollection Categories
        {
            get { return new SPDiagnosticsCategoryCollection(this); }
        }
    }

    public class SPDiagnosticsAreaCollection
    {
        public SPDiagnosticsArea this[string name]
        {
            get { return new SPDiagnosticsArea(name); }
        }
    }

    public class SPDiagnosticsCategory
    {
        /// <summary>
        /// The two default severities are dropped. The real category keeps them as its default
        /// trace and event severities.
        /// </summary>
        public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public SPDiagnosticsArea Area { get; internal set; }
    }

    public class SPDiagnosticsCategoryCollection
    {
        readonly SPDiagnosticsArea area;

        internal SPDiagnosticsCategoryCollection(SPDiagnosticsArea area)
        {
            this.area = area;
        }

        public SPDiagnosticsCategory this[string name]
        {
            get { return new SPDiagnosticsCategory(name, TraceSeverity.Medium, EventSeverity.Information) { Area = area }; }
        }
    }

    public class SPDiagnosticsServiceBase
    {
        public SPDiagnosticsAreaCollection Areas
        {
            get { return new SPDiagnosticsAreaCollection(); }
        }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            // Every trace is written regardless of severity. The real service drops traces below
            // the category's configured trace level, and it writes to the ULS log rather than to
            // standard error.
            var text = data == null || data.Length == 0 ? output : string.Format(output, data);
            Console.Error.WriteLine("{0} [{1}] {2}: {3}", DateTime.Now.ToString("s"), severity, category == null ? "" : category.Name, text);
        }
    }

    public class SPDiagnosticsService : SPDiagnosticsServiceBase
    {
        public static SPDiagnosticsService Local
        {
            get { return new SPDiagnosticsService(); }
        }
    }
}
