/*
 * Sends PowerShell host output into the SharePoint workflow history list of one workflow instance.
 * The instance id and service given to the constructor are kept for the object's life, and every
 * write method passes them to LogToHistoryList. Each call becomes its own history entry, labelled
 * by kind: "Comment", "Debug", "Error", "Verbose" or "Warning". Only error lines are logged with
 * the WorkflowError event type. All other kinds use WorkflowComment and differ only in their
 * label.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Collections.Generic;

namespace GalvaTro.Nintex.Host
{
    /// <summary>
    /// Adapter for providing implementation of PowerShell's IHostUserInterface
    /// </summary>
    public class PowerActivityHostUI : PSHostUserInterface
    {
        /// <summary>
        /// Used by every write method below. Each history entry is filed under _workflowInstanceId,
        /// so output from all scripts run through this host lands in that one instance's history.
        /// </summary>
        Microsoft.SharePoint.Workflow.ISharePointService _spService;
        Guid _workflowInstanceId;

        public PowerActivityHostUI(Guid workflowInstanceId, Microsoft.SharePoint.Workflow.ISharePointService spService)
        {
            _spService = spService; _workflowInstanceId = workflowInstanceId;
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            throw new NotImplementedException();
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw new NotImplementedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotImplementedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw new NotImplementedException();
        }

        public override PSHostRawUserInterface RawUI
        {
            get { return null; }
        }

        /// <summary>
        /// A script that reads input gets an empty string straight away instead of waiting for
        /// input.
        /// </summary>
        public override string ReadLine()
        {
            return String.Empty;
        }

        public override SecureString ReadLineAsSecureString()
        {
            throw new NotImplementedException();
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            // Both colours are ignored. The text is logged exactly as Write(string) and WriteLine
            // log it, so a Write followed by a WriteLine produces two separate entries, not one
            // joined line.
            _spService.LogToHistoryList(_workflowInstanceId, Microsoft.SharePoint.Workflow.SPWorkflowHistoryEventType.WorkflowComment, -1, TimeSpan.MinValue, "Comment", value, String.Empty);
        }

        public override void Write(string value)
        {
            _spService.LogToHistoryList(_workflowInstanceId, Microsoft.SharePoint.Workflow.SPWorkflowHistoryEventType.WorkflowComment, -1, TimeSpan.MinValue, "Comment", value, String.Empty);
        }

        public override void WriteDebugLine(string message)
        {
            _spService.LogToHistoryList(_workflowInstanceId, Microsoft.SharePoint.Workflow.SPWorkflowHistoryEventType.WorkflowComment, -1, TimeSpan.MinValue, "Debug", message, String.Empty);
        }

        public override void WriteErrorLine(string value)
        {
            // This is the only method that uses WorkflowError, so error lines can be told apart
            // from the rest by event type as well as by their "Error" label.
            _spService.LogToHistoryList(_workflowInstanceId, Microsoft.SharePoint.Workflow.SPWorkflowHistoryEventType.WorkflowError, -1, TimeSpan.MinValue, "Error", value, String.Empty);
        }

        public override void WriteLine(string value)
        {
            _spService.LogToHistoryList(_workflowInstanceId, Microsoft.SharePoint.Workflow.SPWorkflowHistoryEventType.WorkflowComment, -1, TimeSpan.MinValue, "Comment", value, String.Empty);
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        { 
        }

        public override void WriteVerboseLine(string message)
        {
            // Verbose text is logged as an ordinary comment. Only the "Verbose" label sets it
            // apart from Write output.
            _spService.LogToHistoryList(_workflowInstanceId, Microsoft.SharePoint.Workflow.SPWorkflowHistoryEventType.WorkflowComment, -1, TimeSpan.MinValue, "Verbose", message, String.Empty);
        }

        public override void WriteWarningLine(string message)
        {
            _spService.LogToHistoryList(_workflowInstanceId, Microsoft.SharePoint.Workflow.SPWorkflowHistoryEventType.WorkflowComment, -1, TimeSpan.MinValue, "Warning", message, String.Empty);
        }
    }
}
