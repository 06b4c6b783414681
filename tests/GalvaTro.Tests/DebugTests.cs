/*
 * Runs scripts through the action in debug mode against a separate debug console process and
 * checks what it prints, checks the ping page that reaches that console, and checks the debug host
 * UI's choice prompt against an in-process console. The constructor activates the feature,
 * installs a fresh full licence and makes the admin account the only designer, running as system.
 * Each console test opens a Console, passes its URL to Run in the debugUrl setting and reads Shown
 * or Raw afterwards. Answers for the console's ReadLine are written to its input before the run,
 * in the order the script will ask for them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Host;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FarmTool;
using GalvaTro.Nintex;
using GalvaTro.Nintex.Debug;
using GalvaTro.Nintex.Helper;
using Xunit;
using P = GalvaTro.ProductLicensing.Validator.BusinessLogic;

namespace GalvaTro.Tests
{
    /// <summary>Debugging a script through the debug console stand-in, and the debug ping page.</summary>
    public class DebugTests : IClassFixture<WebHost>
    {
        readonly WebHost host;

        public DebugTests(WebHost host)
        {
            this.host = host;
            FarmTool.Program.RunFeature("activate", TestFarm.PathInRepo("001_GalvaTroNintex/src/Features/DOPowerActivity/Feature.xml"));
            var licences = P.LicenseStore.GetStore();
            licences.DeleteLicense(PowerActivityConstants.FeatureId.ToString());
            licences.AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, PowerActivityConstants.FeatureId.ToString()));
            var store = PowerActivityStore.GetStore();
            store.PowerActivityDesigners = new Dictionary<string, string> { { "GALVATRO\\admin", "User" } };
            store.ImpersonateAsSystem = true;
            store.Update();
        }

        /// <summary>The debug console stand-in on a free loopback port, answering ReadLine with the given lines.</summary>
        sealed class Console : IDisposable
        {
            readonly Process process;
            readonly StringBuilder shown = new StringBuilder();
            public readonly string Url;

            public Console(params string[] answers)
            {
                // Port 0 makes the system pick a free port, which is released again so the console
                // process can bind it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/debug";
                listener.Stop();
                // The console runs under mono with the URL as its only argument.
                process = Process.Start(new ProcessStartInfo("mono", TestFarm.PathInRepo("stubs/DebugConsole/bin/Debug/DebugConsole.exe") + " " + Url)
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                });
                // Output lines arrive on another thread, so each append and each read locks the
                // builder.
                process.OutputDataReceived += (s, e) => { lock (shown) shown.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // Blocks until the console reports on stderr that it listens, so no run posts
                // before it is ready.
                Assert.StartsWith("Debug console listening", process.StandardError.ReadLine());
                // All answers wait in the console's input before anything runs and are read as
                // prompts come.
                foreach (var answer in answers)
                {
                    process.StandardInput.WriteLine(answer);
                }
            }

            /// <summary>What the console printed, with its ANSI colours.</summary>
            public string Raw
            {
                get
                {
                    // The pause gives output still in flight time to arrive before the snapshot.
                    System.Threading.Thread.Sleep(300);
                    lock (shown) return shown.ToString();
                }
            }

            public string Shown
            {
                // Strips ANSI colour sequences of the form ESC[...m so tests can search plain
                // text.
                get { return System.Text.RegularExpressions.Regex.Replace(Raw, "\u001b\\[[0-9;]*m", ""); }
            }

            public void Dispose()
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Writes the script to a file and runs it as a published workflow; settings are name=value
        /// pairs for workflow variables and debug options, and the returned workflow holds the
        /// variables afterwards.
        /// </summary>
        PublishedWorkflow Run(string script, params string[] settings)
        {
            var file = Path.Combine(TestFarm.Root, "debugged.ps1");
            File.WriteAllText(file, script);
            return WorkflowRun.Run(file, settings, new StringWriter());
        }

        [Fact]
        public void ATracedRunShowsOnTheConsoleAndThePingPageReachesIt()
        {
            using (var console = new Console())
            {
                // -trace 1 echoes each line prefixed with ">>>> "; the session start, the traced
                // line, the script's output and the session end must appear in that order.
                var workflow = Run("$var2 = [int]$var1 * 2\nWrite-Host \"doubled $var1\"", "var1=21", "var2=0", "debug=true", "debugUrl=" + console.Url, "debugOptions=-trace 1");

                Assert.Equal(42, workflow["var2"]);
                var shown = console.Shown;
                var start = shown.IndexOf("Start Debug Session");
                var trace = shown.IndexOf(">>>> $var2 = [int]$var1 * 2");
                var output = shown.IndexOf("doubled 21");
                Assert.True(start >= 0 && trace > start && output > trace && shown.IndexOf("End Debug Session") > output, shown);

                // The ping page calls the console at the given URL and answers "Okay" when it gets
                // through.
                var ping = host.Client.GetStringAsync("_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/DebugPing.aspx?debugUrl=" + Uri.EscapeDataString(console.Url)).Result;
                Assert.Equal("Okay", ping);
                Assert.Contains("ping received.", console.Shown);

                // Text after the trace switch is not run as script: var1 keeps the string "21" it
                // came in with.
                var unsigned = Run("$var2 = 1", "var1=21", "var2=0", "debug=true", "debugUrl=" + console.Url, "debugOptions=-trace 0; $var1 = 5");
                Assert.Equal("21", unsigned["var1"]);

                // With no console at this URL the page answers with some non-empty text other than
                // "Okay".
                var nobody = host.Client.GetStringAsync("_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/DebugPing.aspx?debugUrl=http://127.0.0.1:9/debug").Result;
                Assert.NotEqual("Okay", nobody);
                Assert.NotEmpty(nobody);

                var store = PowerActivityStore.GetStore();
                store.PowerActivityDesigners = new Dictionary<string, string> { { "GALVATRO\\designer", "User" } };
                store.Update();
                // Once the admin account is no longer a designer the page refuses, and the console
                // still counts only the first ping.
                var refused = host.Client.GetAsync("_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/DebugPing.aspx?debugUrl=" + Uri.EscapeDataString(console.Url)).Result;
                Assert.Contains("Access Denied! Only GalvaTro 4 PowerShell Designers are allowed to edit scripts.", refused.Content.ReadAsStringAsync().Result);
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(console.Shown, "ping received."));
            }
        }

        [Fact]
        public void SteppingAsksBeforeEachLineAndSuspendsIntoANestedPrompt()
        {
            // y steps past the first line, s suspends at the second into a nested prompt, $var1 is
            // evaluated there, exit leaves it, and a answers yes to all remaining lines.
            using (var console = new Console("y", "s", "$var1", "exit", "a"))
            {
                var workflow = Run("$var2 = [int]$var1 * 2\n$var3 = 3\n$var4 = 4", "var1=21", "var2=0", "var3=0", "var4=0", "debug=true", "debugUrl=" + console.Url);

                Assert.Equal(4, workflow["var4"]);
                var shown = console.Shown;
                Assert.Contains("Nested prompt. Enter \"exit\" to exit...", shown);
                Assert.Contains("21", shown.Substring(shown.IndexOf("Nested prompt")));
                // The question appears three times: once for the first line and twice for the
                // second, before and after the nested prompt; after "a" it isn't asked again.
                Assert.True(3 == shown.Split(new[] { "Continue with this operation?" }, StringSplitOptions.None).Length - 1, shown);
            }
        }

        [Fact]
        public void AnErrorIsShownInRedBeforeTheEndOfTheSession()
        {
            using (var console = new Console())
            {
                // An uncaught throw shows its message in bright red (ANSI 91), so Raw is read, as
                // Shown drops colour codes.
                Run("throw 'boom'", "debug=true", "debugUrl=" + console.Url, "debugOptions=-trace 0");

                var raw = console.Raw;
                var red = raw.IndexOf("\u001b[91mboom");
                Assert.True(red > raw.IndexOf("Start Debug Session") && red < raw.IndexOf("End Debug Session"), raw);
            }
        }

        /// <summary>A console that records what is written and answers ReadLine from a queue.</summary>
        class ScriptedConsole : IPowerActivityDebug
        {
            public readonly Queue<string> Answers = new Queue<string>();
            public readonly StringBuilder Written = new StringBuilder();

            public void Write(string value, ConsoleColor foregroundColor)
            {
                Written.Append(value);
            }

            public void Write(string value, ConsoleColor foregroundColor, ConsoleColor backgroundColor)
            {
                Written.Append(value);
            }

            public string ReadLine()
            {
                return Answers.Dequeue();
            }
        }

        [Fact]
        public void PromptForChoiceMapsHotKeysAndLabelsAndAsksAgainForAnythingElse()
        {
            // The five answers serve the four prompts below: "" takes the default 2; "a" is the
            // hot key of Yes to All, giving 1; "no" matches the label No in other case, giving 2;
            // "x" matches nothing, so the prompt asks again and "Y" gives 0.
            var console = new ScriptedConsole();
            var ui = new PowerActivityDebugHostUI(console);
            var choices = new Collection<ChoiceDescription> { new ChoiceDescription("&Yes", ""), new ChoiceDescription("Yes to &All", ""), new ChoiceDescription("&No", "") };
            foreach (var answer in new[] { "", "a", "no", "x", "Y" })
            {
                console.Answers.Enqueue(answer);
            }

            Assert.Equal(2, ui.PromptForChoice("Step", "Continue?", choices, 2));
            Assert.Equal(1, ui.PromptForChoice("Step", "Continue?", choices, 0));
            Assert.Equal(2, ui.PromptForChoice("Step", "Continue?", choices, 0));
            Assert.Equal(0, ui.PromptForChoice("Step", "Continue?", choices, 2));
            // Each choice shows its hot key and its label without the ampersand, and the default
            // is named by its hot key.
            Assert.Contains("Step\nContinue?\n[Y] Yes  [A] Yes to All  [N] No (default is \"N\"): ", console.Written.ToString());
        }
    }
}
