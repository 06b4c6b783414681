using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.PowerModules;
using Microsoft.SharePoint.WorkflowActions;
using System;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Threading;

namespace GalvaTro.Nintex.Host
{
    /// <summary>
    /// Custom PowerShell host that sends script output to the workflow history through
    /// PowerActivityHostUI and carries the workflow context for scripts to read.
    /// </summary>
    public class PowerActivityHost : PSHost
    {
        Microsoft.SharePoint.Workflow.ISharePointService _spService;

        /// <summary>
        /// This is a bit shit but there don't appear to be other ways to pass a custom host
        /// Invoke-Command cmdlet will not accept the custom host provided to its parent, so we need to find a way to pass it.
        /// 
        /// This can be used by Invoke-DO4PSCommand to retrieve the context.
        /// </summary>
        public WorkflowContext Context { get; set; }
        internal PowerActivityHost(WorkflowContext context, Microsoft.SharePoint.Workflow.ISharePointService spService)
        {
            _spService = spService; Context = context;
            _hostUI = new PowerActivityHostUI(context.WorkflowInstanceId, spService);
        }

        /// <summary>
        /// Exposes the workflow context as $Host.PrivateData. A new wrapper is built on every read,
        /// so scripts get no shared object.
        /// </summary>
        public override PSObject PrivateData
        {
            get
            {
                return new PSObject(Context);
            }
        }

        /// <summary>
        /// Captured when the host is built, so both culture properties keep the creating thread's
        /// culture even if that thread changes it later.
        /// </summary>
        private CultureInfo originalCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;

        public override CultureInfo CurrentCulture
        {
            get { return originalCultureInfo; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return originalCultureInfo; }
        }

        public override void EnterNestedPrompt() { }

        public override void ExitNestedPrompt() { }

        /// <summary>
        /// Fixed for the lifetime of this host instance.
        /// </summary>
        private readonly Guid _instanceId = Guid.NewGuid();
        public override Guid InstanceId
        {
            get { return _instanceId; }
        }

        public override string Name
        {
            get { return "GalvaTro4PowerShellHost"; }
        }

        public override void NotifyBeginApplication() { }

        public override void NotifyEndApplication() { }

        public override void SetShouldExit(int exitCode) { }

        private PowerActivityHostUI _hostUI;
        public override PSHostUserInterface UI
        {
            get { return _hostUI; }
        }

        public override Version Version
        {
            get { return new Version("1.0.0.0"); }
        }
    }
}
