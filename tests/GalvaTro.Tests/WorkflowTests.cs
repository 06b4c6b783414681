/*
 * Exercises the PowerShell workflow action end to end: configuring it through the designer
 * adapter, publishing it into a workflow, and running its script in the PowerShell engine. The
 * constructor activates the action's feature, installs exactly one licence for it, and resets the
 * shared settings store to one designer, an impersonation account with encrypted password, and one
 * PowerModule. This gives every test the same farm state. Run writes the script to a file and
 * passes it to WorkflowRun with name=value settings. All runs in a test append to the same output
 * writer, so its text accumulates across runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FarmTool;
using GalvaTro.Nintex;
using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.PowerModules;
using Nintex.Workflow;
using Nintex.Workflow.Activities.Adapters;
using Xunit;
using P = GalvaTro.ProductLicensing.Validator.BusinessLogic;

namespace GalvaTro.Tests
{
    /// <summary>Designing, publishing and running the action through the real PowerShell engine.</summary>
    public class WorkflowTests
    {
        /// <summary>
        /// Doubles var1 into var2 and writes one host line and one warning, which become history
        /// comments. With var1=21, var2 ends as 42.
        /// </summary>
        const string DoubleScript = "$var2 = [int]$var1 * 2; Write-Host \"doubled $var1\"; Write-Warning \"careful\"";
        /// <summary>
        /// One writer per test instance, so text from earlier runs in the same test stays in it.
        /// </summary>
        readonly StringWriter output = new StringWriter();

        public WorkflowTests()
        {
            FarmTool.Program.RunFeature("activate", TestFarm.PathInRepo("001_GalvaTroNintex/src/Features/DOPowerActivity/Feature.xml"));
            var licences = P.LicenseStore.GetStore();
            foreach (var name in licences.BinaryLicenses.Keys.ToList())
            {
                licences.DeleteLicense(name);
            }
            licences.AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, PowerActivityConstants.FeatureId.ToString()));
            var store = PowerActivityStore.GetStore();
            // The account listed here is the one a published action reports as its publisher.
            // Replacing this list locks that account out of publishing.
            store.PowerActivityDesigners = new Dictionary<string, string> { { "GALVATRO\\admin", "User" } };
            // Runs as system by default, while letting an action's own account take over. The
            // settings account is used only when neither applies.
            store.ImpersonateAsSystem = true;
            store.AllowOverrideImpersonationUser = true;
            store.ImpersonationUser = "GALVATRO\\runner";
            // The store keeps only the encrypted form, made with its own key through Encrypt.
            store.ImpersonationPassword = Encrypt("s3cret");
            // The module defines a global function, so after an import the script can call it
            // directly.
            store.PowerModuleObjects = new List<PowerModule> { new PowerModule { Name = "core", VersionByDO = 1, IsOriginalByDO = true,
                PowerShellScript = "function global:Get-PowerModuleGreeting { 'Hello from the core PowerModule' }" } };
            // Update saves these settings so that the runs which read the store see them.
            store.Update();
        }

        static string Encrypt(string password)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(PowerActivityStore.GetStore().SigningKey);
            // The true argument selects OAEP padding, which is random. Encrypting the same
            // password twice therefore gives different strings.
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), true));
        }

        PublishedWorkflow Run(string script, params string[] settings)
        {
            // The same script file is overwritten on every run.
            var file = Path.Combine(TestFarm.Root, "script.ps1");
            File.WriteAllText(file, script);
            return WorkflowRun.Run(file, settings, output);
        }

        static PowerActivity Action(PublishedWorkflow workflow)
        {
            // Single throws if the published workflow holds anything other than exactly one
            // activity.
            return (PowerActivity)workflow.Activities.Single();
        }

        [Fact]
        public void TheDesignerGetsValidatesSummarisesAndReimportsTheConfiguration()
        {
            var adapter = new PowerActivityAdapter();
            var config = adapter.GetDefaultConfig(new GetDefaultConfigContext());
            // The default configuration has 19 parameters; the import check below relies on that
            // count.
            Assert.Equal(19, config.Parameters.Length);
            Assert.Equal("GalvaTro 4 PowerShell", config.TLabel);
            Assert.Equal("-step", config.GetParameterHelpers()["debugOptions"].Value);
            // Parameter 0 holds the script. The summary HTML-encodes it, so ' becomes &#39; and <
            // and > become &lt; and &gt;.
            config.Parameters[0].PrimitiveValue.Value = "Write-Host '<b>'";
            var context = new ActivityContext { Configuration = config };

            Assert.True(adapter.ValidateConfig(context));
            Assert.Equal("<b>PowerShell Script: </b><br/>Write-Host &#39;&lt;b&gt;&#39;", adapter.BuildSummary(context).Text);

            // A configuration saved by an older release lacks the newer parameters; importing adds each once.
            config.Parameters = config.Parameters.Where(p => !new[] { "impersonationUser", "var7", "var10" }.Contains(p.Name)).ToArray();
            // The first import adds back the three removed parameters, restoring 19. The second
            // finds them present and adds none, which the distinct-name count confirms.
            adapter.OnImport(config, new ImportContext());
            Assert.Equal(19, config.Parameters.Length);
            adapter.OnImport(config, new ImportContext());
            Assert.Equal(19, config.Parameters.Select(p => p.Name).Distinct().Count());
            Assert.Equal(19, config.Parameters.Length);
        }

        [Fact]
        public void ValidateConfigReportsAWrongActionAccount()
        {
            var adapter = new PowerActivityAdapter();
            var config = adapter.GetDefaultConfig(new GetDefaultConfigContext());
            // An account with a wrong password fails validation with exactly one error message.
            config.Parameters.Single(p => p.Name == "impersonationUser").PrimitiveValue.Value = "GALVATRO\\runner";
            config.Parameters.Single(p => p.Name == "impersonationPassword").PrimitiveValue.Value = "wrong";

            Assert.False(adapter.ValidateConfig(new ActivityContext { Configuration = config }));
            Assert.Equal("Invalid User or Password!", adapter.ValidationSummary.Errors.Single());
        }

        [Fact]
        public void PublishingSignsForTheDesignerAndTheRunReturnsVariablesAndHostOutput()
        {
            var workflow = Run(DoubleScript, "var1=21", "var2=0");

            var action = Action(workflow);
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(PowerActivityStore.GetStore().SigningKey);
            // The signature is an RSA signature with SHA1 over the UTF-8 script text, stored in
            // base64, using the store's key.
            Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(DoubleScript), new SHA1CryptoServiceProvider(), Convert.FromBase64String(action.Signature)));
            Assert.Equal("GALVATRO\\admin", action.PublishedBy);
            // The output lists each variable mapping as it is published.
            Assert.Contains("  var2 = {WorkflowVariable:var2}", output.ToString());
            Assert.Contains("history: WorkflowComment Comment: doubled 21", output.ToString());
            Assert.Contains("history: WorkflowComment Warning: careful", output.ToString());
            // 21 doubled gives 42, read back as an int.
            Assert.Equal(42, workflow["var2"]);
            Assert.Contains("Run: Closed", output.ToString());
        }

        [Fact]
        public void AddPowerModuleImportsAStoredModuleAndFailsForAnUnknownOne()
        {
            Assert.Equal("Hello from the core PowerModule", Run("Add-PowerModule core; $var1 = Get-PowerModuleGreeting", "var1=x")["var1"]);
            // The failed import leaves var1 at its input x although the script assigned y first.
            // Variables are therefore not copied back from a run that fails.
            Assert.Equal("x", Run("$var1 = 'y'; Add-PowerModule nothere", "var1=x")["var1"]);
            Assert.Contains("PowerModule nothere has not been found.", output.ToString());
        }

        [Fact]
        public void AScriptUpdatesTheWorkflowsListItemAndFailsWithoutOne()
        {
            const string list = "6f1b6c0e-3a51-4c9e-9d1e-1f2a3b4c5d6e";
            // The list and item settings appear as $list and $item. The script reads their IDs
            // back into var1.
            var workflow = Run("$this.UpdateListItem($item, @{ Title = \"Done\"; Count = 3 }); $var1 = \"$($list.ID)/$($item.ID)\"", "var1=x", "list=" + list, "item=7");

            Assert.Equal(list + "/7", workflow["var1"]);
            // The regex accepts either order of the two fields, since a PowerShell hashtable does
            // not fix its key order.
            Assert.Matches("list item " + list + "/7 updated: (Title=Done, Count=3|Count=3, Title=Done)\n", output.ToString());

            // With no list or item set, $item is null and the call faults the run.
            Run("$this.UpdateListItem($item, @{ Title = \"Done\" })");
            Assert.Contains("Run: faulted (Exception calling \"UpdateListItem\" with \"2\" argument(s): \"Object reference not set", output.ToString());
        }

        [Fact]
        public void AScriptErrorFaultsTheRunUnlessErrorsAreCaptured()
        {
            Run("throw 'boom'");
            Assert.Contains("history: WorkflowError Error: boom", output.ToString());
            Assert.Contains("Run: faulted (boom)", output.ToString());

            // The errors setting names two variables: the first receives true and the second the
            // error message. In that case the run is not faulted.
            var captured = Run("throw 'boom'", "errors=V1,V2");
            Assert.Equal(true, captured["V1"]);
            Assert.Equal("boom", captured["V2"]);
            // Only output after the last ValidateConfig entry is searched, so the faulted first
            // run does not count.
            Assert.DoesNotContain("Run: faulted", output.ToString().Substring(output.ToString().LastIndexOf("ValidateConfig")));
        }

        [Fact]
        public void CredentialsAndPSObjectsReachTheWorkflowAsPlainValues()
        {
            // The userName and password settings build $credentials. Assigning it whole gives the
            // workflow a NetworkCredential rather than a wrapped PowerShell object.
            var workflow = Run("$var3 = $credentials.UserName; $var4 = $credentials", "var3=x", "var4=y", "userName=GALVATRO\\bob", "password=pw");

            Assert.Equal("GALVATRO\\bob", workflow["var3"]);
            Assert.IsType<System.Net.NetworkCredential>(workflow["var4"]);
            // The stored password is encrypted and marked with the prefix.
            Assert.StartsWith(PowerActivityConstants.PrefixEncryptedString, Action(workflow).Password);
        }

        [Fact]
        public void PublishingNeedsADesignerAndALicenceFileAndAnEmptyScriptDoesNotRun()
        {
            // An empty script still closes the run and records an end time.
            Run("");
            Assert.Contains("Run: Closed", output.ToString());
            Assert.Contains("ended at", output.ToString());

            P.LicenseStore.GetStore().DeleteLicense(PowerActivityConstants.FeatureId.ToString());
            // Without the feature's licence, publishing fails before anything runs.
            Assert.Equal("No license file found!", Assert.Throws<FileNotFoundException>(() => Run("1")).Message);

            var store = PowerActivityStore.GetStore();
            store.PowerActivityDesigners = new Dictionary<string, string> { { "GALVATRO\\designer", "User" } };
            store.Update();
            // The licence is restored so that only the designer check, which now excludes the
            // publishing account, can fail.
            P.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, PowerActivityConstants.FeatureId.ToString()));
            Assert.Equal("Access Denied! Only GalvaTro 4 PowerShell Designers are allowed to edit scripts.", Assert.Throws<UnauthorizedAccessException>(() => Run("1")).Message);
        }

        [Fact]
        public void AScriptChangedAfterPublishingIsRefused()
        {
            var workflow = Run("$var1 = 1", "var1=x");
            var action = Action(workflow);
            // Editing the published action's script breaks the stored signature.
            action.Script = "$var1 = 2";

            // Re-running the action directly shows it refuses the changed script. var1 keeps the 1
            // from the first run.
            new System.Workflow.ComponentModel.ActivityExecutionContext(action, new RuntimeServices(output)).Run();

            Assert.Contains("Invalid script signature!", output.ToString());
            Assert.Equal(1, workflow["var1"]);
        }

        [Fact]
        public void TheScriptRunsAsTheSettingsAccountOrTheActionsOwn()
        {
            var store = PowerActivityStore.GetStore();
            // With system impersonation off, the settings account is logged on, and its stored
            // password is valid.
            store.ImpersonateAsSystem = false;
            store.Update();
            Assert.Equal("ok", Run("$var1 = 'ok'", "var1=x")["var1"]);

            // An action account's plain password is stored encrypted with the prefix, and the
            // script still runs.
            var action = Action(Run("$var1 = 'ok'", "var1=x", "impersonationUser=GALVATRO\\runner", "impersonationPassword=s3cret"));
            Assert.Equal("ok", ((PublishedWorkflow)action.Parent)["var1"]);
            Assert.StartsWith(PowerActivityConstants.PrefixEncryptedString, action.ImpersonationPassword);
            // A wrong action password is refused at publishing with an ArgumentException.
            Assert.Equal("GalvaTro 4 PowerShell: Invalid User or Password!", Assert.Throws<ArgumentException>(
                () => Run("1", "impersonationUser=GALVATRO\\runner", "impersonationPassword=wrong")).Message);

            // Replacing the settings password makes the settings account's logon fail. The run
            // records the failure in its history.
            store.ImpersonationPassword = Encrypt("no longer valid");
            store.Update();
            Run("$var1 = 'ok'", "var1=x");
            Assert.Contains("history: WorkflowError Error: Logon failure", output.ToString());
        }

        [Fact]
        public void RunAsSystemUnlessTheStoreSaysOtherwiseOrAnAllowedActionAccountIsSet()
        {
            var store = PowerActivityStore.GetStore();
            store.ImpersonationPassword = Encrypt("no longer valid");
            store.Update();
            // System by default: the settings account is not logged on.
            Assert.Equal("ok", Run("$var1 = 'ok'", "var1=x")["var1"]);
            // An action account overrides the system default when overriding is allowed.
            Assert.Equal("ok", Run("$var1 = 'ok'", "var1=x", "impersonationUser=GALVATRO\\runner", "impersonationPassword=s3cret")["var1"]);

            store.AllowOverrideImpersonationUser = false;
            // With override forbidden and system impersonation off, only the settings account, now
            // with a bad password, is left.
            store.ImpersonateAsSystem = false;
            store.Update();
            // Overriding forbidden: the settings account is used, even with an action account set.
            Run("$var1 = 'ok'", "var1=x", "impersonationUser=GALVATRO\\runner", "impersonationPassword=s3cret");
            Assert.Contains("history: WorkflowError Error: Logon failure", output.ToString());
        }

        [Fact]
        public void PasswordsAlreadyEncryptedAreNotEncryptedAgain()
        {
            // A value that already carries the prefix is kept unchanged. The script still receives
            // the decrypted password, s3cret.
            var encrypted = PowerActivityConstants.PrefixEncryptedString + Encrypt("s3cret");

            var action = Action(Run("$var1 = $credentials.Password", "var1=x", "userName=GALVATRO\\bob", "password=" + encrypted,
                "impersonationUser=GALVATRO\\runner", "impersonationPassword=" + encrypted));

            Assert.Equal(encrypted, action.ImpersonationPassword);
            Assert.Equal(encrypted, action.Password);
            Assert.Equal("s3cret", ((PublishedWorkflow)action.Parent)["var1"]);
        }
    }
}
