/*
 * Writes messages to the SharePoint diagnostics trace log under one fixed category name. LogError
 * records an exception as a short run of Unexpected-severity entries: title, message, stack trace,
 * and the inner exception's message when there is one. LogInfo writes a single Medium-severity
 * entry.
 */
using Microsoft.SharePoint.Administration;
using System;

namespace GalvaTro.Nintex.Helper
{
    internal static class Logger
    {
        const string categoryName = "GalvaTro 4 PowerShell";

        internal static void LogError(string title, Exception ex)
        {
            SPDiagnosticsCategory sdc = new SPDiagnosticsCategory(categoryName, TraceSeverity.Unexpected, EventSeverity.Error);
            // The id is pre-incremented, so one error produces entries with ids 1, 2, 3, and 4
            // when an inner exception is present.
            uint nextId = 0;

            SPDiagnosticsService.Local.WriteTrace(++nextId, sdc, TraceSeverity.Unexpected, title);
            SPDiagnosticsService.Local.WriteTrace(++nextId, sdc, TraceSeverity.Unexpected, "Error: " + ex.Message);
            SPDiagnosticsService.Local.WriteTrace(++nextId, sdc, TraceSeverity.Unexpected, "Stack Trace: " + ex.StackTrace);

            if (ex.InnerException != null)
            {
                SPDiagnosticsService.Local.WriteTrace(++nextId, sdc, TraceSeverity.Unexpected, "Inner Exception: " + ex.InnerException.Message);
            }
        }

        internal static void LogInfo(string text)
        {
            SPDiagnosticsCategory sdc = new SPDiagnosticsCategory(categoryName, TraceSeverity.Medium, EventSeverity.Information);
            uint nextId = 0;

            // Informational entries always use id 0.
            SPDiagnosticsService.Local.WriteTrace(nextId, sdc, TraceSeverity.Medium, text);
        }
    }
}
