/*
 * Sets up one temporary farm folder and its environment for the test run, and starts the web host
 * as a child process for HTTP tests. The static constructor of TestFarm runs once, sets
 * environment variables that in-process code and child processes inherit, finds the repository
 * root and runs the deploy script. WebHost launches the host script on a free loopback port with
 * its own SP_FARM, PORT and SP_USER. PostBack turns a page's hidden fields into a form for posting
 * back. Parallel tests are off because every test shares this one folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalvaTro.Tests
{
    /// <summary>One farm folder for the whole test run, shared with the web host the tests start.</summary>
    public static class TestFarm
    {
        public const string ProductNamespace = "http://galvatro.de/licensing/schema/2008/12/29";
        public const string SharePointNamespace = "http://galvatro.example/licensing/schema/2008/12/29";
        /// <summary>
        /// A new GUID per run keeps this folder apart from those of earlier or concurrent runs.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "galvatro-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Repo;
        /// <summary>The accounts the Windows logon stand-in knows.</summary>
        public static readonly string Accounts = Path.Combine(Root, "accounts.txt");

        static TestFarm()
        {
            Environment.SetEnvironmentVariable("SP_FARM", Root);
            // Setting null removes the variable.
            Environment.SetEnvironmentVariable("SP_HIVE", null);
            Environment.SetEnvironmentVariable("SP_USER", "GALVATRO\\admin");
            Environment.SetEnvironmentVariable("SP_FARM_ADMINS", "GALVATRO\\admin");
            Environment.SetEnvironmentVariable("LOGON_ACCOUNTS", Accounts);
            Directory.CreateDirectory(Root);
            File.WriteAllText(Accounts, "GALVATRO\\runner s3cret\n");
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it reaches the folder that holds the
            // solution file.
            while (!File.Exists(Path.Combine(dir, "GalvaTro.slnx")))
            {
                // TrimEnd is needed because BaseDirectory ends with a separator.
                // GetDirectoryName("/r/bin/") gives "/r/bin", which would not move up a level,
                // while "/r/bin" gives "/r".
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            // Repo must be set before PathInRepo is called on the next line.
            Repo = dir;
            Environment.SetEnvironmentVariable("POWERSHELL_ENGINE", PathInRepo("stubs/PowerShellEngine/bin/Debug/PowerShellEngine.dll"));
            // The farm tool's wrapper deploys the hive before each run; the tests call the tool in-process.
            Process.Start(new ProcessStartInfo("bash", PathInRepo("stubs/deploy.sh")) { UseShellExecute = false }).WaitForExit();
        }

        public static string PathInRepo(string relative)
        {
            return Path.Combine(Repo, relative);
        }

        /// <summary>A licence file as a vendor would issue it, in the given library's schema, without a signature.</summary>
        public static byte[] Licence(string ns, string name, string type = "Full", DateTime? expires = null, params string[] machines)
        {
            // With no machines, MachineNames stays empty.
            var machineNames = string.Concat(machines.Select(m => "<MachineName>" + m + "</MachineName>"));
            // {1} fills both the Type attribute and LicenseID, so type "Trial" gives LicenseID
            // "LIC-Trial". {4:s} writes the sortable form, and the default expiry prints as
            // 2030-01-01T00:00:00.
            return System.Text.Encoding.UTF8.GetBytes(string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><XmlLicense xmlns=\"{0}\" Type=\"{1}\"><LicenseName>{2}</LicenseName>" +
                "<ProductName>GalvaTro 4 PowerShell 2013</ProductName><LicenseID>LIC-{1}</LicenseID><ProductVersion>1.0.0.0</ProductVersion>" +
                "<ProductCompany>GalvaTro</ProductCompany><IssuedBy>GalvaTro Licensing</IssuedBy><IssuedAt>2026-01-02T00:00:00</IssuedAt>" +
                "<IssuedTo>Contoso</IssuedTo><MachineNames>{3}</MachineNames><ExpiresAt>{4:s}</ExpiresAt><AllowedActivations>1</AllowedActivations>" +
                "<AllowedProcessors>4</AllowedProcessors><DigitalSignature /></XmlLicense>",
                ns, type, name, machineNames, expires ?? new DateTime(2030, 1, 1)));
        }
    }

    /// <summary>The project's web host (stubs/webhost/start) serving the test farm on a free port.</summary>
    public class WebHost : IDisposable
    {
        readonly Process process;
        public readonly HttpClient Client;

        public WebHost()
            : this("GALVATRO\\admin")
        {
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port. Stopping the listener frees it again
        /// for the host to bind.
        /// </summary>
        protected WebHost(string user)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo("bash", TestFarm.PathInRepo("stubs/webhost/start"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["SP_FARM"] = TestFarm.Root;
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["SP_USER"] = user;
            process = Process.Start(start);
            // This blocks until the host writes its first line. The "Serving" check makes that
            // line the sign that the host is ready.
            var line = process.StandardOutput.ReadLine();
            Assert.Contains("Serving", line);
            // Redirects are not followed, so tests see the redirect responses themselves.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>The hidden fields of an ASP.NET form (view state, event validation).</summary>
        public static MultipartFormDataContent PostBack(string html, params string[] except)
        {
            var form = new MultipartFormDataContent();
            // The pattern matches only when the attributes appear in the order type, name, id,
            // value.
            foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
            {
                if (except.Contains(m.Groups[1].Value))
                {
                    continue;
                }
                // Values are HTML-decoded because the markup stores them escaped.
                form.Add(new StringContent(WebUtility.HtmlDecode(m.Groups[2].Value)), m.Groups[1].Value);
            }
            return form;
        }

        public void Dispose()
        {
            Client.Dispose();
            // Sends SIGTERM and then waits at most 20 seconds for the host to exit.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(20000);
        }
    }
}
