/*
 * Connects PowerShell execution to a remote debug console that is reached over a basic HTTP
 * service channel. PowerActivityDebugPing is a page that first checks the license and design
 * rights, then opens a short-lived channel to the URL in the debugUrl request parameter and writes
 * one timestamped ping line; it answers "Okay" or the exception message. PowerActivityDebugHost is
 * the PSHost given to a runspace when an activity runs in debug mode. Its constructor opens one
 * channel to the activity's DebugUrl, and that channel carries the host UI output, the session
 * banners and the nested prompt. EnterNestedPrompt reads lines from the console and runs each one
 * as a nested pipeline on the activity's runspace until "exit" is entered.
 */
using GalvaTro.Nintex.Helper;
using GalvaTro.ProductLicensing.Validator.BusinessLogic;
using System;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.ServiceModel;
using System.Web.UI;

namespace GalvaTro.Nintex.Debug
{
    public class PowerActivityDebugPing : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            // The license check runs first and the design-right check second. Both sit outside the
            // try block, so their exceptions propagate instead of being written as the response
            // text.
            LicenseManager.ValidateFeatureLicense(PowerActivityConstants.FeatureId, true);

            if (!PowerActivityUtility.EnsureDesignRight())
            {
                throw new UnauthorizedAccessException(PowerActivityConstants.AccessDeniedMessage);
            }

            try
            {
                // The parameter is used as given. A missing or malformed value makes the
                // EndpointAddress constructor throw, and the catch below writes that message as
                // the response.
                string debugUrl = Request["debugUrl"];

                BasicHttpBinding myBinding = new BasicHttpBinding();
                // Both timeouts are 30 seconds, so an unreachable console can keep this request
                // waiting up to that long before the error text is returned.
                myBinding.ReceiveTimeout = new TimeSpan(0, 0, 30);
                myBinding.SendTimeout = new TimeSpan(0, 0, 30);

                EndpointAddress myEndpoint = new EndpointAddress(debugUrl);

                ChannelFactory<IPowerActivityDebug> myChannelFactory = new ChannelFactory<IPowerActivityDebug>(myBinding, myEndpoint);

                IPowerActivityDebug debugConsole = myChannelFactory.CreateChannel();

                // DateTime.Now.ToString() uses the server thread's current culture, so the
                // timestamp format follows that setting.
                debugConsole.Write(DateTime.Now.ToString() + " ping received.\n", ConsoleColor.Gray, ConsoleColor.White);
                // The factory is closed right after the single write. If Write throws, the catch
                // handles it and only the message reaches the response.
                myChannelFactory.Close();

                Response.Write("Okay");
            }
            catch (Exception ex)
            {
                Response.Write(ex.Message);
            }

            // Response.End finishes the request with the text written above, so no page markup is
            // sent after it.
            Response.End();

            base.OnLoad(e);
        }
    }

    /// <summary>
    /// Every instance of this host talks to exactly one console channel, created in the constructor
    /// and shared by the UI object and the banner methods.
    /// </summary>
    class PowerActivityDebugHost : PSHost
    {
        /// <summary>
        /// Holds the reference to the power activity instance
        /// </summary>
        GalvaTro.Nintex.PowerActivity powerActivity;

        /// <summary>
        /// Private field for returning host user interface info.
        /// </summary>
        private PowerActivityDebugHostUI debugUI;

        /// <summary>
        /// Debug console.
        /// </summary>
        private IPowerActivityDebug debugConsole;

        /// <summary>
        /// Set up a few static instance variables that will
        /// be used throughout the lifetime of the application.
        /// </summary>
        private static Guid myId = Guid.NewGuid();

        /// <summary>
        /// Save the current culture so it can be restored in the
        /// finalizer if it gets changed by the pipeline execution
        /// </summary>
        private System.Globalization.CultureInfo originalCultureInfo =
            System.Threading.Thread.CurrentThread.CurrentCulture;

        /// <summary>
        /// Save the current UI culture so it can be restored in the
        /// finalizer if it gets changed by the pipeline execution
        /// </summary>
        private System.Globalization.CultureInfo originalUICultureInfo =
            System.Threading.Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PowerActivityDebugHost(GalvaTro.Nintex.PowerActivity powerActivity)
        {
            // The activity reference is kept so EnterNestedPrompt can reach its Runspace; DebugUrl
            // is read from it once below.
            this.powerActivity = powerActivity;

            // Establish connection to debugger service.
            BasicHttpBinding myBinding = new BasicHttpBinding();
            // No transport or message security is configured for the console channel.
            myBinding.Security.Mode = BasicHttpSecurityMode.None;
            myBinding.ReceiveTimeout = new TimeSpan(0, 0, 10);
            // On a client channel a request-reply call is bounded by the send timeout. This lets
            // ReadLine in the nested prompt wait about five minutes for typed input, while the
            // 10-second receive timeout does not limit those calls.
            myBinding.SendTimeout = new TimeSpan(0, 5, 10);

            EndpointAddress myEndpoint = new EndpointAddress(powerActivity.DebugUrl);

            ChannelFactory<IPowerActivityDebug> myChannelFactory = new ChannelFactory<IPowerActivityDebug>(myBinding, myEndpoint);

            // Creating the channel does not contact the endpoint. An unreachable console first
            // shows up on the first call, which is StartDebugSession when the handler builds the
            // runspace.
            this.debugConsole = myChannelFactory.CreateChannel();

            // The UI object gets the same channel, so host output and the banners share one
            // connection.
            this.debugUI = new PowerActivityDebugHostUI(this.debugConsole);
        }

        #region PowerShell host related

        /// <summary>
        /// The handler calls this right after creating the runspace with this host; it writes a
        /// three-line banner with the server timestamp.
        /// </summary>
        internal void StartDebugSession()
        {
            debugConsole.Write("======================================================================================\n", ConsoleColor.DarkBlue);
            debugConsole.Write(string.Format("{0}: Start Debug Session\n", DateTime.Now.ToString()), ConsoleColor.Black);
            debugConsole.Write("======================================================================================\n", ConsoleColor.DarkBlue);
        }

        /// <summary>
        /// The handler calls this after a successful run, and again on its error path, where any
        /// exception from it is swallowed.
        /// </summary>
        internal void EndDebugSession()
        {
            debugConsole.Write("======================================================================================\n", ConsoleColor.DarkBlue);
            debugConsole.Write(string.Format("{0}: End Debug Session\n", DateTime.Now.ToString()), ConsoleColor.Black);
            debugConsole.Write("======================================================================================\n", ConsoleColor.DarkBlue);
        }

        /// <summary>
        /// Gets current culture. This property should be returning
        /// the original CurrentCulture that was saved in the constructor
        /// System.Threading.Thread.CurrentThread.CurrentCulture.
        /// </summary>
        public override System.Globalization.CultureInfo CurrentCulture
        {
            // The field initializer captures the culture of the thread that constructs the host,
            // so later culture changes on any thread do not change what is returned.
            get { return originalCultureInfo; }
        }

        /// <summary>
        /// Gets current UI culture. This property should be returning
        /// the original CurrentUICulture that was saved in the constructor
        /// System.Threading.Thread.CurrentThread.CurrentUICulture.
        /// </summary>
        public override System.Globalization.CultureInfo CurrentUICulture
        {
            get { return this.originalUICultureInfo; }
        }

        /// <summary>
        /// This API is called when a remote break point is hit.
        /// </summary>
        public override void EnterNestedPrompt()
        {
            // NestedMode is set before the loop and reset in finally, so it is true exactly while
            // console commands are being read and run.
            debugUI.NestedMode = true;

            debugConsole.Write("Nested prompt. Enter \"exit\" to exit...\n", ConsoleColor.DarkBlue, ConsoleColor.White);
            Pipeline nestedPipeline = null;
            try
            {
                while (true)
                {
                    // An empty write with the prompt colors is sent before each read.
                    debugConsole.Write("", ConsoleColor.DarkBlue, ConsoleColor.White);
                    string readLine = debugConsole.ReadLine();

                    // The line is compared in lowercase, so "EXIT" and "Exit" also leave the loop.
                    // A null line would throw here and end the prompt through the finally block.
                    if (readLine.ToLower() == "exit")
                    {
                        break;
                    }

                    // Only one nested pipeline exists at a time: the previous one is disposed
                    // before the next line gets its own.
                    if (nestedPipeline != null)
                    {
                        nestedPipeline.Dispose();
                    }
                    nestedPipeline = powerActivity.Runspace.CreateNestedPipeline();
                    nestedPipeline.Commands.AddScript(readLine);
                    // Piping into out-host sends results to this host's UI, and so to the remote
                    // console, instead of returning them from Invoke.
                    nestedPipeline.Commands.Add("out-host");

                    try
                    {
                        // Only RuntimeException is caught per command, so a script error is
                        // printed in red and the loop keeps reading. Any other exception leaves
                        // the loop.
                        nestedPipeline.Invoke();
                    }
                    catch (RuntimeException e)
                    {
                        debugConsole.Write(e.ErrorRecord + "\n", ConsoleColor.Red, ConsoleColor.Black);
                    }
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }
            finally
            {
                // This runs whether the loop ended through "exit" or through an exception, so the
                // mode is reset and the last pipeline is disposed in both cases.
                debugUI.NestedMode = false;

                if (nestedPipeline != null)
                {
                    nestedPipeline.Dispose();
                    nestedPipeline = null;
                }
            }
        }

        /// <summary>
        /// This API is called when a remote break point exits nested prompt
        /// </summary>
        public override void ExitNestedPrompt()
        {
        }

        /// <summary>
        /// Gets Host's identifier.
        /// </summary>
        public override Guid InstanceId
        {
            // myId is static, so every debug host in the process reports the same identifier.
            get { return myId; }
        }

        /// <summary>
        /// Gets Host's name.
        /// </summary>
        public override string Name
        {
            get { return "GalvaTro4PowerShellDebugHost"; }
        }

        /// <summary>
        /// A NotifyBeginApplication() call notifies the host that the
        /// executing program is about to enter a code section that
        /// requires processing, optimum responsiveness, or restricted user
        /// interaction (generally such as collecting input through the
        /// Read*() APIs is prohibited, such as when the
        /// System.Management.Automation engine is evaluating a script in
        /// support of tab completion, intellisense, or Get-Help.</summary>
        /// <remarks>This method is provided for hosts that may wish to
        /// alter their UI or behavior as a result of the pending restricted
        /// processing. For instance, a host integrating a runspace might
        /// hide or disable any asynchronous local commands (such as GUI
        /// event handlers) it exposes during this period, then reenable
        /// them when processing completes.
        /// When possible, the displaying of any progress UI for such
        /// background use of a runspace (such as when the engine implicitly
        /// uses it to evaluate a tab-completion request) should be deferred
        /// briefly to subvert flicker for very quick operations that can
        /// complete before perceptibly disrupting the user's flow.</remarks>
        public override void NotifyBeginApplication()
        {
        }

        /// <summary>
        /// A NotifyEndApplication() call notifies the host that the state
        /// or processing requirements of the executing program has now
        /// returned to normal.
        /// </summary>
        /// <remarks>This method is provided for hosts that may wish to
        /// alter their UI or behavior as a result of the earlier restricted
        /// processing. For instance, a host integrating a runspace might
        /// hide or disable any asynchronous local commands (such as GUI
        /// event handlers) it exposes during this period, then reenable
        /// them when processing completes.
        /// If the host had deferred display of progress UI, it should
        /// cancel any such pending displays before returning.</remarks>
        public override void NotifyEndApplication()
        {
        }

        /// <summary>
        /// Sets/ Indicates the return code (to the hosting environment)
        /// of the PowerShell program that was executed.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
        }

        /// <summary>
        /// Exposes UI object
        /// </summary>
        public override PSHostUserInterface UI
        {
            // All host UI calls from the runspace, including the handler's WriteErrorLine and
            // WriteDebugLine, go through this object to the remote console.
            get { return debugUI; }
        }

        /// <summary>
        /// Gets the version...shoud not really matter here as
        /// we aren't actually implemented a real console.
        /// </summary>
        public override Version Version
        {
            get
            {
                return new Version(1, 0, 0, 0);
            }
        }

        #endregion
    }
}
