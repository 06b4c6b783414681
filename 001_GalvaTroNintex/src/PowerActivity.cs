/*
 * Defines the Nintex workflow activity that runs a PowerShell script held in its Script property.
 * Its dependency properties carry the workflow context and list item, ten general variable slots,
 * credentials, impersonation and debug settings, signature metadata and error-capture outputs.
 * Execute checks the licence, builds the Nintex context, loads the store and logs the start of
 * progress. It then closes at once for an empty script, or has a PowerActivityHandler built from
 * this instance verify the signature and invoke the script. HandleFault writes failures to the log
 * and the workflow history list under elevated privileges before the base fault handling runs.
 * SignScript recomputes Signature from Script and DebugUrl.
 */
#region

using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Workflow.ComponentModel;
using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.Logic;
using GalvaTro.ProductLicensing.Validator.BusinessLogic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Nintex.Workflow;
using Nintex.Workflow.Activities;

#endregion

namespace GalvaTro.Nintex {
    public class PowerActivity : ProgressTrackingActivity {
        /// <summary>
        /// Marked NonSerialized, so it is left out when the workflow instance is persisted and
        /// reads as null after a reload until something assigns it again.
        /// </summary>
        [NonSerialized] internal Runspace Runspace;

        /// <summary>
        /// Assigned at the start of each Execute call; the context is only meaningful during that
        /// call, which is why it is not serialized.
        /// </summary>
        [NonSerialized] internal ActivityExecutionContext ExecutionContext;

        /// <summary>
        /// Fetched again on every Execute rather than kept with the persisted instance.
        /// </summary>
        [NonSerialized] internal PowerActivityStore Store;

        #region Properties

        /// <summary>
        /// Execute reads __Context both to build the Nintex context and to get the web for the
        /// activation check, so it must be bound before the activity runs.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty =
            DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(PowerActivity));
        public static readonly DependencyProperty __ListIdProperty =
            DependencyProperty.Register("__ListId", typeof(string), typeof(PowerActivity));
        public static readonly DependencyProperty __ListItemProperty =
            DependencyProperty.Register("__ListItem", typeof(SPItemKey), typeof(PowerActivity));

        public WorkflowContext __Context {
            get { return ((WorkflowContext) (base.GetValue(__ContextProperty))); }
            set { base.SetValue(__ContextProperty, value); }
        }

        public string __ListId {
            get { return ((string) (base.GetValue(__ListIdProperty))); }
            set { base.SetValue(__ListIdProperty, value); }
        }

        public SPItemKey __ListItem {
            get { return ((SPItemKey) (base.GetValue(__ListItemProperty))); }
            set { base.SetValue(__ListItemProperty, value); }
        }

        /// <summary>
        /// Ten untyped slots, so a workflow value of any type can be bound to each one.
        /// </summary>
        public static DependencyProperty Variable1Property =
            DependencyProperty.Register("Variable1", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable2Property =
            DependencyProperty.Register("Variable2", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable3Property =
            DependencyProperty.Register("Variable3", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable4Property =
            DependencyProperty.Register("Variable4", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable5Property =
            DependencyProperty.Register("Variable5", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable6Property =
            DependencyProperty.Register("Variable6", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable7Property =
            DependencyProperty.Register("Variable7", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable8Property =
            DependencyProperty.Register("Variable8", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable9Property =
            DependencyProperty.Register("Variable9", typeof(object), typeof(PowerActivity));
        public static DependencyProperty Variable10Property =
            DependencyProperty.Register("Variable10", typeof(object), typeof(PowerActivity));

        public object Variable1 {
            get { return (base.GetValue(Variable1Property)); }
            set { base.SetValue(Variable1Property, value); }
        }

        public object Variable2 {
            get { return (base.GetValue(Variable2Property)); }
            set { base.SetValue(Variable2Property, value); }
        }

        public object Variable3 {
            get { return (base.GetValue(Variable3Property)); }
            set { base.SetValue(Variable3Property, value); }
        }

        public object Variable4 {
            get { return (base.GetValue(Variable4Property)); }
            set { base.SetValue(Variable4Property, value); }
        }

        public object Variable5 {
            get { return (base.GetValue(Variable5Property)); }
            set { base.SetValue(Variable5Property, value); }
        }

        public object Variable6 {
            get { return (base.GetValue(Variable6Property)); }
            set { base.SetValue(Variable6Property, value); }
        }

        public object Variable7 {
            get { return (base.GetValue(Variable7Property)); }
            set { base.SetValue(Variable7Property, value); }
        }

        public object Variable8 {
            get { return (base.GetValue(Variable8Property)); }
            set { base.SetValue(Variable8Property, value); }
        }

        public object Variable9 {
            get { return (base.GetValue(Variable9Property)); }
            set { base.SetValue(Variable9Property, value); }
        }

        public object Variable10 {
            get { return (base.GetValue(Variable10Property)); }
            set { base.SetValue(Variable10Property, value); }
        }

        public static readonly DependencyProperty UserNameProperty =
            DependencyProperty.Register("UserName", typeof(string), typeof(PowerActivity));

        public string UserName {
            get { return ((string) (base.GetValue(UserNameProperty))); }
            set { base.SetValue(UserNameProperty, value); }
        }

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string), typeof(PowerActivity));

        public string Password {
            get { return ((string) (base.GetValue(PasswordProperty))); }
            set { base.SetValue(PasswordProperty, value); }
        }

        /// <summary>
        /// Optional validation lets a workflow omit the binding, while Browsable and visible
        /// designer serialization make it show in the designer and get saved with the workflow
        /// definition.
        /// </summary>
        public static DependencyProperty CaptureErrorsProperty =
            DependencyProperty.Register("CaptureErrors", typeof(bool), typeof(PowerActivity));

        [System.Workflow.ComponentModel.Compiler.ValidationOption(
            System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public bool CaptureErrors {
            get { return ((bool) (base.GetValue(CaptureErrorsProperty))); }
            set { base.SetValue(CaptureErrorsProperty, value); }
        }

        /// <summary>
        /// Output flag with the same designer attributes as CaptureErrors, so a workflow can bind
        /// it to a variable.
        /// </summary>
        public static DependencyProperty ErrorOccurredOutputProperty =
            DependencyProperty.Register("ErrorOccurredOutput", typeof(bool), typeof(PowerActivity));

        [System.Workflow.ComponentModel.Compiler.ValidationOption(
            System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public bool ErrorOccurredOutput {
            get { return ((bool) (base.GetValue(ErrorOccurredOutputProperty))); }
            set { base.SetValue(ErrorOccurredOutputProperty, value); }
        }

        /// <summary>
        /// Output text bound the same way as ErrorOccurredOutput.
        /// </summary>
        public static DependencyProperty ErrorMessageOutputProperty =
            DependencyProperty.Register("ErrorMessageOutput", typeof(string), typeof(PowerActivity));

        [System.Workflow.ComponentModel.Compiler.ValidationOption(
            System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public string ErrorMessageOutput {
            get { return ((string) (base.GetValue(ErrorMessageOutputProperty))); }
            set { base.SetValue(ErrorMessageOutputProperty, value); }
        }

        public static readonly DependencyProperty DebugProperty =
            DependencyProperty.Register("Debug", typeof(bool), typeof(PowerActivity));

        public bool Debug {
            get { return ((bool) (base.GetValue(DebugProperty))); }
            set { base.SetValue(DebugProperty, value); }
        }

        public static readonly DependencyProperty DebugOptionsProperty =
            DependencyProperty.Register("DebugOptions", typeof(string), typeof(PowerActivity));

        public string DebugOptions {
            get { return ((string) (base.GetValue(DebugOptionsProperty))); }
            set { base.SetValue(DebugOptionsProperty, value); }
        }

        public static readonly DependencyProperty DebugUrlProperty =
            DependencyProperty.Register("DebugUrl", typeof(string), typeof(PowerActivity));

        public string DebugUrl {
            get { return ((string) (base.GetValue(DebugUrlProperty))); }
            set { base.SetValue(DebugUrlProperty, value); }
        }

        public static readonly DependencyProperty ImpersonationUserProperty =
            DependencyProperty.Register("ImpersonationUser", typeof(string), typeof(PowerActivity));

        public string ImpersonationUser {
            get { return ((string) (base.GetValue(ImpersonationUserProperty))); }
            set { base.SetValue(ImpersonationUserProperty, value); }
        }

        public static readonly DependencyProperty ImpersonationPasswordProperty =
            DependencyProperty.Register("ImpersonationPassword", typeof(string), typeof(PowerActivity));

        public string ImpersonationPassword {
            get { return ((string) (base.GetValue(ImpersonationPasswordProperty))); }
            set { base.SetValue(ImpersonationPasswordProperty, value); }
        }

        /// <summary>
        /// A null or empty script makes Execute close the activity without creating a handler or
        /// checking the signature.
        /// </summary>
        public static readonly DependencyProperty ScriptProperty =
            DependencyProperty.Register("Script", typeof(string), typeof(PowerActivity));

        public string Script {
            get { return ((string) (base.GetValue(ScriptProperty))); }
            set { base.SetValue(ScriptProperty, value); }
        }

        /// <summary>
        /// Stays registered so that workflow definitions that still set this Hashtable can load.
        /// </summary>
        [Obsolete("Not needed for new workflows since NW2010, but for updated ones")]
        public static DependencyProperty CurrentWorkflowVariableValuesProperty =
            DependencyProperty.Register("CurrentWorkflowVariableValues", typeof(Hashtable), typeof(PowerActivity));

        [Obsolete("Not needed for new workflows since NW2010, but for updated ones")]
        public Hashtable CurrentWorkflowVariableValues {
            get { return ((Hashtable) (base.GetValue(CurrentWorkflowVariableValuesProperty))); }
            set { base.SetValue(CurrentWorkflowVariableValuesProperty, value); }
        }

        /// <summary>
        /// Written by SignScript; Execute has the handler verify the signature before it invokes
        /// the script.
        /// </summary>
        public static readonly DependencyProperty SignatureProperty =
            DependencyProperty.Register("Signature", typeof(string), typeof(PowerActivity));

        public string Signature {
            get { return ((string) (base.GetValue(SignatureProperty))); }
            set { base.SetValue(SignatureProperty, value); }
        }

        public static readonly DependencyProperty PublishedByProperty =
            DependencyProperty.Register("PublishedBy", typeof(string), typeof(PowerActivity));

        public string PublishedBy {
            get { return ((string) (base.GetValue(PublishedByProperty))); }
            set { base.SetValue(PublishedByProperty, value); }
        }

        public static readonly DependencyProperty PublishedAtProperty =
            DependencyProperty.Register("PublishedAt", typeof(DateTime), typeof(PowerActivity));

        public DateTime PublishedAt {
            get { return ((DateTime) (base.GetValue(PublishedAtProperty))); }
            set { base.SetValue(PublishedAtProperty, value); }
        }

        public static readonly DependencyProperty PowerActionIdProperty =
            DependencyProperty.Register("PowerActionId", typeof(string), typeof(PowerActivity));

        public string PowerActionId {
            get { return ((string) (base.GetValue(PowerActionIdProperty))); }
            set { base.SetValue(PowerActionIdProperty, value); }
        }

        #endregion

        /// <summary>
        /// The order matters: the fields the handler may use are assigned before the handler is
        /// created, and progress end is only logged on paths that return normally.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
            // The licence is checked before any context is built or progress is logged.
            LicenseManager.ValidateFeatureLicense(PowerActivityConstants.FeatureId, true);
            // The same Nintex context is used for both the start and the end progress entries.
            var nWContext = NWWorkflowContext.GetContext(__Context, this);
            // Both fields are set before the handler is constructed from this instance.
            ExecutionContext = executionContext;
            Store = PowerActivityStore.GetStore();
            LogProgressStart(nWContext);
            ActivityActivationReference.IsAllowed(this, __Context.Web);
            // An empty script closes the activity without verifying a signature, after logging
            // the progress end.
            if(string.IsNullOrEmpty(Script)) {
                LogProgressEnd(nWContext, executionContext);
                return ActivityExecutionStatus.Closed;
            }
            // An exception from VerifySignature or Invoke skips LogProgressEnd and Invoke, and the
            // runtime then calls HandleFault.
            var powerAction = new PowerActivityHandler(this);
            powerAction.VerifySignature();
            powerAction.Invoke();
            LogProgressEnd(nWContext, executionContext);
            // Finishes synchronously: the activity reports Closed as soon as the script call
            // returns.
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// Turns the failure into a readable message, records it, then delegates to the base
        /// handler with either the original exception or one raised while recording.
        /// </summary>
        protected override ActivityExecutionStatus HandleFault(ActivityExecutionContext executionContext,
            Exception exception) {
            // Holds an exception thrown by the logging step itself, if any.
            Exception newException = null;
            try {
                // The log and history-list writes run under elevated privileges.
                SPSecurity.RunWithElevatedPrivileges(
                    () => {
                        string message = null;
                        // For a PowerShell RuntimeException the text of its ErrorRecord is used;
                        // any other exception contributes its Message.
                        if(!(exception is RuntimeException)) {
                            message = exception.Message;
                        }
                        else {
                            message = (exception as RuntimeException).ErrorRecord.ToString();
                        }
                        // The full exception goes to the logger, while the history list gets an
                        // "Error" outcome entry with only the message text as description.
                        Logger.LogError("Error during executing workflow", exception);
                        ((ISharePointService)
                            executionContext.GetService(typeof(ISharePointService)))
                            .LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowError,
                                -1, TimeSpan.MinValue, "Error", message,
                                string.Empty);
                    });
            }
            catch(Exception e) {
                // A failure while logging is kept rather than rethrown, so the fault still reaches
                // the base handler.
                newException = e;
            }

            // When logging fails, its exception is passed to the base handler in place of the
            // original one; the original is passed only when logging succeeded.
            if(newException != null) {
                return base.HandleFault(executionContext, newException);
            }
            return base.HandleFault(executionContext, exception);
        }

        /// <summary>
        /// Design rights are ensured before the signature is computed. Since Signature depends on
        /// both Script and DebugUrl, changing either needs a new call to keep them matched.
        /// </summary>
        internal void SignScript() {
            PowerActivityUtility.EnsureDesignRight();
            Signature = PowerActivityUtility.SignScript(Script, DebugUrl);
        }
    }
}
