/*
 * Runs an activity's PowerShell script inside a SharePoint workflow and carries values between the
 * script and the activity. VerifySignature checks the script, plus the DebugUrl when one is set,
 * against an RSA signature using the store's key. Invoke picks the security context, either
 * elevated or impersonating a configured domain user. CreateActivityRunspace then builds a
 * runspace with the debug host or PowerActivityHost, injects SharePoint objects, services,
 * credentials and var1 to var10, and assembles the script from the core script, optional debug
 * options and the activity script. After the run, var1 to var10 are copied back to the activity,
 * and the pipeline and runspace, shared through this handler and the activity, are disposed on
 * every path; the script reaches ImportPowerModule and UpdateListItem through $this.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Configuration;
using System.Workflow.ComponentModel;
using GalvaTro.Nintex.Debug;
using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.Host;
using GalvaTro.Nintex.PowerModules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Nintex.Workflow;

namespace GalvaTro.Nintex.Logic
{
    class PowerActivityHandler
    {
        #region Member variables and constructors

        /// <summary>
        /// Holds the reference to the parent activity.
        /// </summary>
        private PowerActivity parentActivity;

        /// <summary>
        /// Pipeline running the script.
        /// </summary>
        [NonSerialized]
        private Pipeline _pipeline;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parentActivity">Parent activity</param>
        public PowerActivityHandler(PowerActivity parentActivity)
        {
            // The parent activity holds the runspace, script, variables and store settings. Apart
            // from that reference, the handler keeps only the pipeline.
            this.parentActivity = parentActivity;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Throws SecurityException when the signature does not verify. The whole check runs
        /// elevated, covering both the store lookup and the machine-level key container used inside
        /// it.
        /// </summary>
        internal void VerifySignature()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                RSACryptoServiceProvider RSA = null;

                try
                {
                    string compare = parentActivity.Script;
                    // When a DebugUrl is set, it is appended to the script text before
                    // verification, so the signature covers the debug endpoint too: script "A"
                    // with DebugUrl "B" is verified as "AB".
                    if (!string.IsNullOrEmpty(parentActivity.DebugUrl)) {
                        compare = compare + parentActivity.DebugUrl;
                    }

                    CspParameters csp = new CspParameters();
                    csp.Flags = CspProviderFlags.UseMachineKeyStore;
                    RSA = new RSACryptoServiceProvider(csp);
                    // The key container lives in the machine store, and PersistKeyInCsp false
                    // keeps the imported key from remaining in that container once the provider is
                    // cleared.
                    RSA.PersistKeyInCsp = false;

                    PowerActivityStore powerActivityStore = PowerActivityStore.GetStore();                                        

                    // ImportCspBlob loads the store's signing key into the provider; only that key
                    // decides the result below.
                    RSA.ImportCspBlob(powerActivityStore.SigningKey);

                    // SHA-1 hash algor.
                    SHA1 hashAlg = new SHA1CryptoServiceProvider();

                    // The UTF-8 bytes of the text are hashed with SHA-1 and checked against the
                    // Base64-decoded Signature. A Signature that is null or not Base64 throws
                    // before any verification and propagates to the caller.
                    bool verified = RSA.VerifyData(
                        System.Text.Encoding.UTF8.GetBytes(compare),
                        hashAlg,
                        Convert.FromBase64String(parentActivity.Signature));

                    if (!verified)
                    {
                        throw new SecurityException("Invalid script signature!");
                    }
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (RSA != null)
                    {
                        // Clear releases the provider in every outcome, whether the signature
                        // verified or not.
                        RSA.Clear();
                    }
                }
            });
        }
        
        /// <summary>
        /// Runs the script.
        /// </summary>
        internal void Invoke()
        {
            // debug host
            PowerActivityDebugHost debugHost = null;

            try
            {
                bool runAsSystem = parentActivity.Store.ImpersonateAsSystem &&
                    (!parentActivity.Store.AllowOverrideImpersonationUser || string.IsNullOrEmpty(parentActivity.ImpersonationUser));

                // If impersonation is configured to be done as SYSTEM -> just perform the script
                if (runAsSystem)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        TrustSection trustSection = new TrustSection();
                        trustSection.LegacyCasModel = false;
                        CreateActivityRunspace(this.parentActivity.ExecutionContext, ref debugHost);
                        // Runspace creation and the script run both happen inside the elevated
                        // delegate, so the script executes with elevated rights.
                        _pipeline.Invoke();
                    });
                }
                else
                {
                    string impersonatingUser = string.Empty;
                    string impersonatingPassword = string.Empty;
                    // The activity's own credentials are used only when the store allows
                    // overriding and the activity supplies a user; otherwise the store's user and
                    // password apply.
                    if (parentActivity.Store.AllowOverrideImpersonationUser && !string.IsNullOrEmpty(parentActivity.ImpersonationUser))
                    {
                        impersonatingUser = parentActivity.ImpersonationUser;
                        impersonatingPassword = parentActivity.ImpersonationPassword;
                    }
                    else
                    {
                        impersonatingUser = parentActivity.Store.ImpersonationUser;
                        impersonatingPassword = parentActivity.Store.ImpersonationPassword;
                    }
                    string[] splittedImpersonatingUser = impersonatingUser.Split(new char[] { '\\' });
                    if (splittedImpersonatingUser.Length != 2)
                    {
                        throw new ArgumentException("Invalid impersonation user name!");
                    }
                    
                    // Index 1 is the user name and index 0 the domain. The password is decrypted
                    // only at this point, and impersonation ends when the using block is left,
                    // after the script has finished.
                    using (new Helper.Impersonator(splittedImpersonatingUser[1], splittedImpersonatingUser[0], PowerActivityUtility.DecryptString(impersonatingPassword)))
                    {
                        TrustSection trustSection = new TrustSection();
                        trustSection.LegacyCasModel = false;
                        CreateActivityRunspace(this.parentActivity.ExecutionContext, ref debugHost);
                        _pipeline.Invoke();
                    }
                }

                // Set variables back to the parent activity
                parentActivity.Variable1 = GetPSVariable("var1");
                // var1 to var10 are read back after the run, outside elevation or impersonation,
                // so values the script assigned to them flow into the activity with PSObject
                // wrappers removed.
                parentActivity.Variable2 = GetPSVariable("var2");
                parentActivity.Variable3 = GetPSVariable("var3");
                parentActivity.Variable4 = GetPSVariable("var4");
                parentActivity.Variable5 = GetPSVariable("var5");
                parentActivity.Variable6 = GetPSVariable("var6");
                parentActivity.Variable7 = GetPSVariable("var7");
                parentActivity.Variable8 = GetPSVariable("var8");
                parentActivity.Variable9 = GetPSVariable("var9");
                parentActivity.Variable10 = GetPSVariable("var10");

                // End debugging session
                if (parentActivity.Debug)
                {
                    // debugHost was set by CreateActivityRunspace through its ref parameter
                    // whenever Debug is true.
                    debugHost.EndDebugSession();
                }

                // No error.
                if (parentActivity.CaptureErrors)
                {
                    // ErrorOccurredOutput is only touched when CaptureErrors is set.
                    parentActivity.ErrorOccurredOutput = false;
                }
            }
            catch (Exception ex)
            {
                // debugHost is still null when the failure happened before or during its
                // construction, for example with an unusable DebugUrl.
                if (parentActivity.Debug && debugHost != null)
                {
                    // Reporting to the console is best effort. A failure while writing there is
                    // swallowed, so the original exception is what gets captured or rethrown.
                    try
                    {
                        debugHost.UI.WriteErrorLine(ex.Message);
                        debugHost.UI.WriteDebugLine(ex.StackTrace);
                        debugHost.EndDebugSession();
                    }
                    catch
                    {
                    }
                }
                // With CaptureErrors the exception becomes output values and Invoke returns
                // normally; without it, the original exception propagates.
                if (parentActivity.CaptureErrors)
                {
                    parentActivity.ErrorOccurredOutput = true;
                    parentActivity.ErrorMessageOutput = ex.Message;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Cleanup runs on every path. The runspace is closed, disposed and cleared on the
                // activity, so no closed runspace stays referenced there.
                if (_pipeline != null)
                {
                    _pipeline.Dispose();
                    _pipeline = null;
                }
                if (parentActivity.Runspace != null)
                {
                    parentActivity.Runspace.Close();
                    parentActivity.Runspace.Dispose();
                    parentActivity.Runspace = null;
                }
            }
        }

        /// <summary>
        /// Runs a stored module's script in a nested pipeline of the current runspace, so what it
        /// defines lands in the running script's session. A nested pipeline needs a pipeline
        /// already running on this thread, which is the case when the script calls this method
        /// through $this.
        /// </summary>
        public void ImportPowerModule(string name)
        {
            // Modules are matched by exact, case-sensitive name. Both a null PowerModuleObjects
            // and an unknown name end in ArgumentException.
            if (parentActivity.Store.PowerModuleObjects != null && PowerModuleHandler.DoesPowerModuleAlreadyExist(parentActivity.Store, name))
            {
                using (Pipeline importModulePipeline = parentActivity.Runspace.CreateNestedPipeline())
                {
                    PowerModule module = PowerModuleHandler.GetPowerModuleByName(parentActivity.Store.PowerModuleObjects, name);
                    importModulePipeline.Commands.AddScript(module.PowerShellScript);
                    importModulePipeline.Invoke();
                }
            }
            else
            {
                throw new ArgumentException(string.Format("PowerModule {0} has not been found.", name));
            }
        }

        public void UpdateListItem(SPListItem item, Hashtable values)
        {
            // The list and item IDs come from the passed SPListItem; the update itself is left to
            // the IListItemService taken from the workflow's execution context.
            IListItemService listItemService = (IListItemService)parentActivity.ExecutionContext.GetService(typeof(IListItemService));

            listItemService.UpdateListItem(
                Guid.Empty,
                item.ParentList.ID,
                item.ID,
                values);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Creates the activity runspace.
        /// </summary>
        /// <param name="executionContext">Execution context.</param>
        /// <param name="debugHost">Debug host.</param>
        private void CreateActivityRunspace(ActivityExecutionContext executionContext, ref PowerActivityDebugHost debugHost)
        {
            // Site and web come from the activity context. They are exposed to the script as $site
            // and $web and are also used to resolve stored credentials.
            SPSite site = parentActivity.__Context.Site;
            SPWeb web = parentActivity.__Context.Web;

            // Customized trust section.
            var trustSection = new TrustSection();
            
            // AT THIS POINT TO PREVENT: 
            // The request for permission of type '...' failed.
            trustSection.LegacyCasModel = false;
            trustSection.ProcessRequestInApplicationTrust = true;

            if (parentActivity.Debug)
            {
                // In debug mode the host is created here and handed back through the ref
                // parameter, so Invoke can end the session and report errors to the console.
                debugHost = new PowerActivityDebugHost(parentActivity);
                this.parentActivity.Runspace = RunspaceFactory.CreateRunspace(debugHost);

                // Start debug session
                debugHost.StartDebugSession();
            }
            else
            {
                PowerActivityHost host = new PowerActivityHost(parentActivity.__Context, executionContext.GetService<ISharePointService>());
                this.parentActivity.Runspace = RunspaceFactory.CreateRunspace(host);
            }

            // UseCurrentThread runs the pipeline on the calling thread, so the script runs inside
            // the elevation or impersonation that Invoke set up; thread impersonation would not
            // carry over to another thread.
            this.parentActivity.Runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
            this.parentActivity.Runspace.Open();
            // SessionStateProxy can only be used after Open. The handler itself becomes $this.
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("this", this);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("context", parentActivity.__Context);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("site", site);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("web", web);

            if (!string.IsNullOrEmpty(parentActivity.__Context.ListId))
            {
                // A ListId equal to the empty GUID, in either letter case, means there is no list,
                // so $list and $item are defined only when the workflow runs on a real list.
                if (parentActivity.__Context.ListId.ToUpper() != Guid.Empty.ToString().ToUpper())
                {
                    SPList list = web.Lists[new Guid(parentActivity.__Context.ListId)];
                    this.parentActivity.Runspace.SessionStateProxy.SetVariable("list", list);
                    this.parentActivity.Runspace.SessionStateProxy.SetVariable("item", parentActivity.__Context.GetListItem(list, parentActivity.__Context.ItemId));
                }
            }

            // The three workflow services are passed to the script as they come from the execution
            // context.
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("sharePointService", executionContext.GetService<ISharePointService>());
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("taskService", executionContext.GetService<ITaskService>());
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("listItemService", executionContext.GetService<IListItemService>());

            // Set variables collection
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var1", parentActivity.Variable1);
            // These variables carry the activity's input values in; Invoke reads the same names
            // back after the run.
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var2", parentActivity.Variable2);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var3", parentActivity.Variable3);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var4", parentActivity.Variable4);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var5", parentActivity.Variable5);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var6", parentActivity.Variable6);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var7", parentActivity.Variable7);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var8", parentActivity.Variable8);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var9", parentActivity.Variable9);
            this.parentActivity.Runspace.SessionStateProxy.SetVariable("var10", parentActivity.Variable10);

            // Check and resolve credentials if any
            ResolveCredentials(site, web);

            // Prepare script
            StringBuilder scriptBuilder = new StringBuilder();
            // The script is built in a fixed order: the core script, then an optional Set-PSDebug
            // line, then the activity script with context data inserted.
            scriptBuilder.Append(PowerActivityConstants.CoreScript);

            // fix for non english systems, space will break the parsing
            scriptBuilder.Append("\n");

            // Debugging session
            if (parentActivity.Debug)
            {
                // The empty command string leaves the pipeline without commands until AddScript
                // below, and true adds the invocation to the runspace history.
                _pipeline = parentActivity.Runspace.CreatePipeline("", true);

                if (!string.IsNullOrEmpty(parentActivity.DebugOptions))
                {
                    // The signature does not cover the debug options, so they reach Set-PSDebug
                    // as named parameters ("-trace 1 -step"), never as script text.
                    Hashtable debugOptions = new Hashtable();
                    // A null separator splits on any whitespace, and empty entries are dropped.
                    string[] options = parentActivity.DebugOptions.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < options.Length; i++)
                    {
                        string name = options[i].TrimStart('-');
                        // Each "-name" token becomes a key. It takes the next token as its value
                        // unless that token also starts with "-", in which case it becomes a
                        // switch set to true. Example: "-trace 1 -step" gives i=0 storing
                        // trace="1" and advancing i to 1, then i=2 storing step=true.
                        debugOptions[name] = i + 1 < options.Length && !options[i + 1].StartsWith("-") ? (object)options[++i] : true;
                    }
                    parentActivity.Runspace.SessionStateProxy.SetVariable("debugOptions", debugOptions);
                    // @debugOptions splats the hashtable, so each key is bound as a Set-PSDebug
                    // parameter name; an unknown name makes the script fail at this line, before
                    // the activity script runs.
                    scriptBuilder.Append("Set-PSDebug @debugOptions");
                    scriptBuilder.Append("\n");
                }
            }
            else
            {
                _pipeline = parentActivity.Runspace.CreatePipeline();
            }

            // Add generic data and add to script
            NWWorkflowContext context = NWWorkflowContext.GetContext(parentActivity.__Context, parentActivity);
            // VerifySignature checks parentActivity.Script as stored, not the text produced by
            // this substitution.
            scriptBuilder.Append(context.AddContextDataToString(parentActivity.Script, true));

            // Create pipeline
            string finalScript = scriptBuilder.ToString();
            
            // The whole assembled text is added as a single script command.
            _pipeline.Commands.AddScript(finalScript);

            // Create out-host cmdlet
            if (parentActivity.Debug)
            {
                // Merging the script's error stream into its output sends non-terminating errors
                // through out-host to the console as well.
                _pipeline.Commands.Add("out-host");
                this._pipeline.Commands[0].MergeMyResults(
                    PipelineResultTypes.Error,
                    PipelineResultTypes.Output);
            }
        }

        private void ResolveCredentials(SPSite site, SPWeb web)
        {
            // Resolve credentials
            if (!string.IsNullOrEmpty(parentActivity.UserName))
            {
                string resolvedUser = string.Empty;
                string resolvedPassword = string.Empty;
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // The lookup runs elevated and fills resolvedUser and resolvedPassword through
                    // their ref parameters.
                    CredentialValue.DetermineRuntimeCredentials(parentActivity.UserName, parentActivity.Password, ref resolvedUser, ref resolvedPassword, web.ID, site.ID);
                });

                if (!string.IsNullOrEmpty(resolvedPassword) && resolvedPassword.StartsWith(PowerActivityConstants.PrefixEncryptedString))
                {
                    // Replace removes every occurrence of the prefix, not just the leading one,
                    // before the rest is decrypted.
                    resolvedPassword = PowerActivityUtility.DecryptString(resolvedPassword.Replace(PowerActivityConstants.PrefixEncryptedString, ""));
                }

                NetworkCredential credentials = new NetworkCredential(resolvedUser, resolvedPassword);
                parentActivity.Runspace.SessionStateProxy.SetVariable("credentials", credentials);
            }
        }

        private object GetPSVariable(string variableName)
        {
            // GetVariable gives null both for an unset variable and for one holding null, so both
            // come back as null. A PSObject is unwrapped, for example a PSObject over an Int32
            // returns the Int32.
            object result = parentActivity.Runspace.SessionStateProxy.GetVariable(variableName);
            if (result != null)
            {
                if (result is PSObject)
                {
                    return ((PSObject)result).BaseObject;
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return null;
            }
        }
        #endregion
    }
}
