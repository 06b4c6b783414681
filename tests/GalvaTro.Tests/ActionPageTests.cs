/*
 * Exercises the action's pages over HTTP against a test web host: the farm settings page, the
 * module editor, the UDA import page and the adapter dialog, plus static checks the dialog and
 * utility expose. The constructor activates the feature and resets the shared store (no modules,
 * only the admin account as designer, running as system, no credentials), then delivers both
 * modules at version 1, so each test starts from the same state although the store outlives a
 * test. Requests go through Get and Post, and Post rebuilds the form from a page already fetched,
 * so a test always gets a page before posting back to it. Results are checked in the returned HTML
 * and in the store, decrypting or verifying with the farm's signing key where a page encrypts or
 * signs.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GalvaTro.Nintex;
using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.PowerModules;
using Nintex.Workflow;
using Xunit;

namespace GalvaTro.Tests
{
    /// <summary>The action's settings, module, import and dialog pages served by the web host.</summary>
    public class ActionPageTests : IClassFixture<WebHost>
    {
        const string Settings = "_layouts/15/Admin/PowerActivity/PowerActivityConfig.aspx";
        /// <summary>
        /// These paths are relative, so they resolve against the host client's base address;
        /// Settings sits under Admin, the others in the action's folder.
        /// </summary>
        const string Folder = "_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/";
        const string Module = Folder + "EditPowerModule.aspx";
        const string Import = Folder + "DOPowerActivity.aspx";
        const string Dialog = Folder + "Adapter.aspx";
        /// <summary>
        /// XAML namespace of PowerActivity elements in a workflow's XOML; Action writes elements in
        /// it and the import test finds the re-signed actions by it.
        /// </summary>
        static readonly XNamespace ActionNs = "clr-namespace:GalvaTro.Nintex;Assembly=GalvaTro.Nintex.PowerActivity";
        readonly WebHost host;

        public ActionPageTests(WebHost host)
        {
            this.host = host;
            // Activation comes before the store is read, so the action and the signing key FarmKey
            // loads exist for every test.
            FarmTool.Program.RunFeature("activate", TestFarm.PathInRepo("001_GalvaTroNintex/src/Features/DOPowerActivity/Feature.xml"));
            var store = PowerActivityStore.GetStore();
            // With no stored modules, an import sees both delivered modules as new.
            store.PowerModuleObjects = null;
            // The page requests pass the designer check through this entry alone, as the refusal
            // tests show by replacing it with another account.
            store.PowerActivityDesigners = new System.Collections.Generic.Dictionary<string, string> { { "GALVATRO\\admin", "User" } };
            store.ImpersonateAsSystem = true;
            store.ImpersonationUser = null;
            store.ImpersonationPassword = null;
            store.Update();
            // Earlier tests may have rewritten the delivered file with higher versions, so both go
            // back to 1.
            DeliverModules(1, 1);
        }

        /// <summary>Replaces the delivered modules in the hive with core and template at the given versions.</summary>
        static void DeliverModules(int coreVersion, int templateVersion)
        {
            // The hive copy is the file the settings page imports from; it is rebuilt from the
            // repository source on every call.
            var path = Path.Combine(TestFarm.Root, "hive/TEMPLATE/LAYOUTS/NintexWorkflow/CustomActions/DOPowerActivity/PowerModulesImport.xml");
            var xml = File.ReadAllText(TestFarm.PathInRepo("001_GalvaTroNintex/src/Layouts/NintexWorkflow/CustomActions/DOPowerActivity/PowerModulesImport.xml"));
            // Matches are replaced in document order with the next value, so with (2, 1) the first
            // version tag (core) becomes 2 and the second (template) stays 1.
            var versions = new[] { coreVersion, templateVersion }.GetEnumerator();
            File.WriteAllText(path, Regex.Replace(xml, "<Version>1</Version>", m => { versions.MoveNext(); return "<Version>" + versions.Current + "</Version>"; }));
        }

        /// <summary>
        /// Writes the module list straight into the store, bypassing the pages, so a test can start
        /// from any mix of original and edited modules.
        /// </summary>
        static void SetModules(params PowerModule[] modules)
        {
            var store = PowerActivityStore.GetStore();
            store.PowerModuleObjects = modules.ToList();
            store.Update();
        }

        string Get(string url)
        {
            // GetStringAsync fails on a non-success status, so tests expecting an error response
            // use GetAsync or Post instead.
            return host.Client.GetStringAsync(url).Result;
        }

        /// <summary>Posts the page's form back with the given fields (name, value, name, value ...).</summary>
        HttpResponseMessage Post(string url, string page, params object[] fields)
        {
            // Only the string entries go to WebHost.PostBack; file bytes are never passed to it.
            var form = WebHost.PostBack(page, fields.OfType<string>().ToArray());
            // Fields come in name/value pairs, except a file, which takes three entries: name,
            // bytes, file name. For ("buttonImportUda", "Import", "fileUploadUda", bytes,
            // "flow.uda") i runs 0, then 2, the extra i++ makes it 3, and the step to 5 ends the
            // loop.
            for (int i = 0; i < fields.Length; i += 2)
            {
                // A control inside an input form section or control is named after it too.
                var inContainer = Regex.Match(page, "name=\"([^\"]*\\$" + Regex.Escape((string)fields[i]) + ")\"");
                // The first rendered name ending in "$" plus the field, such as
                // a$b$TextBoxUserName, wins; if none exists the bare field name is sent.
                var name = inContainer.Success ? inContainer.Groups[1].Value : (string)fields[i];
                var file = fields[i + 1] as byte[];
                if (file != null)
                {
                    // The third argument sets the part's file name, whose extension the import
                    // page checks.
                    form.Add(new ByteArrayContent(file), name, (string)fields[i + 2]);
                    i++;
                }
                else
                {
                    form.Add(new StringContent((string)fields[i + 1]), name);
                }
            }
            // The settings test reads a 302 from this response, so the host's client does not
            // follow redirects.
            return host.Client.PostAsync(url, form).Result;
        }

        string PostText(string url, string page, params object[] fields)
        {
            return Post(url, page, fields).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Reads the key blob from the store on every call, so a key a test has just imported is
        /// the one used to decrypt and verify.
        /// </summary>
        static RSACryptoServiceProvider FarmKey()
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(PowerActivityStore.GetStore().SigningKey);
            return rsa;
        }

        /// <summary>
        /// Calls an ASP.NET page method by posting JSON; the reply wraps the result as {"d": ...}.
        /// </summary>
        string PageMethod(string url, string json)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return host.Client.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void SettingsPageSavesDesignersAndTheRunAsAccount()
        {
            // A fresh page shows the feature version, the designer set by the constructor and that
            // no licence is installed.
            var page = Get(Settings);
            Assert.Contains("<span id=\"LbProductVersion\">2.1.1.0</span>", page);
            Assert.Contains("value=\"GALVATRO\\admin\"", page);
            Assert.Contains("Licence: not valid</p>", page);

            // Checking the impersonation box turns off running as system; the designers field
            // takes names separated by "; ".
            var saved = Post(Settings, page, "CheckBoxImpersonatingInActivity", "on", "TextBoxUserName", "GALVATRO\\runner", "TextBoxPassword", "s3cret",
                "peopleEditorDesigners", "GALVATRO\\designer; GALVATRO\\admin", "ButtonSaveConfiguration", "Save");

            // A successful save redirects back to the settings page rather than rendering a
            // result.
            Assert.Equal(HttpStatusCode.Found, saved.StatusCode);
            Assert.Contains(Settings, Get(saved.Headers.Location.OriginalString));
            var store = PowerActivityStore.GetStore();
            // Designers keep the order typed and each new one gets the value "User".
            Assert.Equal(new[] { "GALVATRO\\designer", "GALVATRO\\admin" }, store.PowerActivityDesigners.Keys);
            Assert.Equal("User", store.PowerActivityDesigners["GALVATRO\\designer"]);
            Assert.False(store.ImpersonateAsSystem);
            Assert.Equal("GALVATRO\\runner", store.ImpersonationUser);
            // The password is stored base64 encoded and encrypted with the farm key using OAEP
            // padding (the true argument), so decrypting it here gives back what was typed.
            Assert.Equal("s3cret", Encoding.UTF8.GetString(FarmKey().Decrypt(Convert.FromBase64String(store.ImpersonationPassword), true)));
        }

        [Fact]
        public void SettingsPageRefusesAWrongPasswordAndImportsOnlyANonEmptyKey()
        {
            // A password that fails validation leaves the store as the constructor set it: still
            // running as system, no user.
            var refused = PostText(Settings, Get(Settings), "TextBoxUserName", "GALVATRO\\runner", "TextBoxPassword", "wrong", "ButtonSaveConfiguration", "Save");
            Assert.Contains("Invalid User or Password!", refused);
            Assert.Null(PowerActivityStore.GetStore().ImpersonationUser);
            Assert.True(PowerActivityStore.GetStore().ImpersonateAsSystem);

            // An empty upload is refused; a 1024-bit key blob exported with its private part is
            // accepted and stored byte for byte.
            Assert.Contains("Not a valid file!", PostText(Settings, Get(Settings), "buttonImportSigningKey", "Import key", "fileUploadSigningKey", new byte[0], "empty.snk"));
            var key = new RSACryptoServiceProvider(1024).ExportCspBlob(true);
            Assert.Contains("Signing key has been successfully imported.", PostText(Settings, Get(Settings), "buttonImportSigningKey", "Import key", "fileUploadSigningKey", key, "key.snk"));
            Assert.Equal(key, PowerActivityStore.GetStore().SigningKey);
        }

        [Fact]
        public void SettingsPageImportsDeliveredModulesAndAsksBeforeReplacingEditedOnes()
        {
            // Importing renders a script that refreshes the list through the GetPowerModules page
            // method, which then returns both delivered modules by name.
            Assert.Contains("getPowerModules()", PostText(Settings, Get(Settings), "btnImportModules", "Import modules"));
            Assert.Equal("{\"d\":[\"core\",\"template\"]}", PageMethod(Settings + "/GetPowerModules", "{}"));
            // Imported modules are marked as delivered originals at the version read from the hive
            // file.
            Assert.All(PowerActivityStore.GetStore().PowerModuleObjects, m => Assert.True(m.IsOriginalByDO && m.VersionByDO == 1));

            var edit = Get(Module + "?name=core");
            Assert.Contains("Get-PowerModuleGreeting", edit);
            // The ribbon's Save arrives as a postback on __Page whose JSON argument names the
            // command; after this edit core no longer counts as an original.
            Post(Module + "?name=core", edit, "ScriptContent", "function global:Get-PowerModuleGreeting { 'edited' }", "__EVENTTARGET", "__Page", "__EVENTARGUMENT", "{\"id\":\"Save\"}");
            // The hive now offers core at version 2 while the stored copy is edited, so the page
            // asks before overwriting it.
            DeliverModules(2, 1);

            var page = Get(Settings);
            // The confirm lists the edited module names as an HTML-encoded JavaScript array.
            Assert.Contains("return confirm(getConfirmationToUpdateModifiedPowerModulesString([&#39;core&#39;]))", page);
            // This button replaces the edited copy with the delivered one, restoring the original
            // flag, version 2 and the delivered script.
            PostText(Settings, page, "btnImportModulesModified", "Import modified modules");
            var core = PowerActivityStore.GetStore().PowerModuleObjects.Single(m => m.Name == "core");
            Assert.True(core.IsOriginalByDO && core.VersionByDO == 2);
            Assert.Contains("Hello from the core PowerModule", core.PowerShellScript);
        }

        [Fact]
        public void ImportingModulesReplacesOlderOriginalsButNotEditedOnes()
        {
            // core is an unedited original at version 1 and template an edited copy; both are then
            // offered at version 2.
            SetModules(new PowerModule { Name = "core", VersionByDO = 1, IsOriginalByDO = true, PowerShellScript = "old" },
                new PowerModule { Name = "template", VersionByDO = 1, IsOriginalByDO = false, PowerShellScript = "mine" });
            DeliverModules(2, 2);

            // A plain import upgrades only the original, keeps the edit and names the held-back
            // module in the confirm script of the returned page.
            var page = PostText(Settings, Get(Settings), "btnImportModules", "Import modules");

            var modules = PowerActivityStore.GetStore().PowerModuleObjects;
            Assert.Equal(2, modules.Single(m => m.Name == "core").VersionByDO);
            Assert.Equal("mine", modules.Single(m => m.Name == "template").PowerShellScript);
            Assert.Contains("getConfirmationToUpdateModifiedPowerModulesString([&#39;template&#39;])", page);
        }

        [Fact]
        public void ModulePageSavesEditsAndDeletesAModule()
        {
            const string save = "{\"id\":\"Save\"}";
            // Without ?name the page creates a module named by textBoxName, and the reply runs the
            // page's saved() script.
            var created = PostText(Module, Get(Module), "textBoxName", "mine", "ScriptContent", "function global:Mine { 1 }", "__EVENTTARGET", "__Page", "__EVENTARGUMENT", save);
            Assert.Contains("saved();", created);
            // In a browser the ribbon's Save posts back through ASP.NET's post-back script, and each handler statement ends before its break.
            Assert.Contains("window.__doPostBack = function", created);
            Assert.Contains("case \"Ribbon.PowerActivity.PowerModule.Edit.Actions.Save\": __doPostBack('__Page','{\"id\":\"Save\"}'); break;", created);
            Assert.Contains("startPowerGui(); break;", created);

            // With ?name the page loads that module for editing and offers to delete it.
            var edit = Get(Module + "?name=mine");
            Assert.Contains("function global:Mine { 1 }", edit);
            Assert.Contains("Delete PowerModule?", edit);
            // Saving under ?name edits in place without posting the name field; the store still
            // holds a single module, now with the new script.
            Post(Module + "?name=mine", edit, "ScriptContent", "function global:Mine { 2 }", "__EVENTTARGET", "__Page", "__EVENTARGUMENT", save);
            Assert.Equal("function global:Mine { 2 }", PowerActivityStore.GetStore().PowerModuleObjects.Single().PowerShellScript);

            // Delete leaves an empty list rather than none, or Assert.Empty would fail.
            Assert.Contains("deleted();", PostText(Module + "?name=mine", Get(Module + "?name=mine"), "__EVENTTARGET", "__Page", "__EVENTARGUMENT", "{\"id\":\"Delete\"}"));
            Assert.Empty(PowerActivityStore.GetStore().PowerModuleObjects);
        }

        [Fact]
        public void ModulePageRefusesATakenNameAndAnEmptyScript()
        {
            SetModules(new PowerModule { Name = "mine", PowerShellScript = "1" });

            // A create with a taken name and a create with an empty script both fail with a
            // message, and the existing module keeps the script "1".
            var taken = PostText(Module, Get(Module), "textBoxName", "mine", "ScriptContent", "2", "__EVENTTARGET", "__Page", "__EVENTARGUMENT", "{\"id\":\"Save\"}");
            var empty = PostText(Module, Get(Module), "textBoxName", "other", "ScriptContent", "", "__EVENTTARGET", "__Page", "__EVENTARGUMENT", "{\"id\":\"Save\"}");

            Assert.Contains("A PowerModule of this name exists already.", taken);
            Assert.Contains("Enter the script.", empty);
            Assert.Equal("1", PowerActivityStore.GetStore().PowerModuleObjects.Single().PowerShellScript);
        }

        /// <summary>
        /// Builds a PowerActivity element as it appears in a workflow's XOML, with a forged
        /// signature and the given password in both password attributes. The Description is
        /// whatever ActivityFlags with TLabel set to the title leaves on a blank Activity; the
        /// import review shows that title back.
        /// </summary>
        static XElement Action(string title, string script, string password)
        {
            var labels = new System.Workflow.ComponentModel.Activity();
            new ActivityFlags { TLabel = title }.AssignTo(labels);
            return new XElement(ActionNs + "PowerActivity", new XAttribute("Description", labels.Description), new XAttribute("Script", script),
                new XAttribute("DebugUrl", ""), new XAttribute("PublishedBy", "GALVATRO\\designer"), new XAttribute("PublishedAt", "2026-03-04T00:00:00"),
                new XAttribute("Signature", "forged"), new XAttribute("ImpersonationPassword", password), new XAttribute("Password", password));
        }

        /// <summary>A User Defined Action package: an OPC package whose /Xoml.xoml holds the workflow.</summary>
        static byte[] Uda(params XElement[] actions)
        {
            // ToArray is read after the package is closed, which is when the package writes its
            // parts to the stream.
            var zip = new MemoryStream();
            using (var package = Package.Open(zip, FileMode.Create))
            {
                var part = package.CreatePart(new Uri("/Xoml.xoml", UriKind.Relative), "text/xml");
                using (var stream = part.GetStream())
                {
                    // Actions sit directly under a SequenceActivity in the workflow XAML
                    // namespace; with no actions the package still holds an empty sequence.
                    new XElement((XNamespace)"http://schemas.microsoft.com/winfx/2006/xaml/workflow" + "SequenceActivity", actions).Save(stream);
                }
            }
            return zip.ToArray();
        }

        HttpResponseMessage Upload(string fileName, byte[] file)
        {
            // Each upload fetches the import page first so the posted form matches it; the page
            // judges the file by the name's extension, as the .zip case shows.
            return Post(Import, Get(Import), "buttonImportUda", "Import", "fileUploadUda", file, fileName);
        }

        [Fact]
        public void ImportPageResignsTheActionsOfAUdaAndClearsTheirPasswords()
        {
            // The first action carries the password pw1, the second an empty one.
            var review = Upload("flow.uda", Uda(Action("First", "Write-Host 1", "pw1"), Action("Second", "Write-Host 2", ""))).Content.ReadAsStringAsync().Result;

            Assert.Contains("Title: First", review);
            Assert.Contains("Title: Second", review);
            Assert.Contains("Created by GALVATRO\\designer at", review);
            Assert.Contains("Write-Host 2", review);
            // One notice of each kind confirms only the non-empty password is reported as reset.
            Assert.Single(Regex.Matches(review, "Impersonation password has been reseted."));
            Assert.Single(Regex.Matches(review, "Credentials password has been reseted."));
            // The review's confirm button posts back "confirmed," plus a number that identifies
            // the stored upload; its quotes are HTML encoded, hence &#39; in the pattern.
            var confirm = Regex.Match(review, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;confirmed,(\\d+)&#39;\\)");
            Assert.True(confirm.Success, review);

            // Posting that argument to the same event target stores the package and closes the
            // dialog with result 1 and the same number.
            var closed = PostText(Import, review, "__EVENTTARGET", confirm.Groups[1].Value, "__EVENTARGUMENT", "confirmed," + confirm.Groups[2].Value);
            Assert.Contains("commonModalDialogClose(1, \"" + confirm.Groups[2].Value + "\");", closed);

            // The stored package is read from the blob file named by that number.
            var stored = File.ReadAllBytes(Path.Combine(TestFarm.Root, "nintex", "blob" + confirm.Groups[2].Value + ".bin"));
            using (var package = Package.Open(new MemoryStream(stored)))
            {
                var xoml = XDocument.Load(package.GetPart(new Uri("/Xoml.xoml", UriKind.Relative)).GetStream());
                var actions = xoml.Descendants(ActionNs + "PowerActivity").ToList();
                Assert.Equal(2, actions.Count);
                foreach (var action in actions)
                {
                    // Each Script is now signed with the farm key (SHA-1, PKCS#1 through
                    // VerifyData) in place of the forged signature, and both passwords are
                    // blanked.
                    Assert.True(FarmKey().VerifyData(Encoding.UTF8.GetBytes((string)action.Attribute("Script")), new SHA1CryptoServiceProvider(),
                        Convert.FromBase64String((string)action.Attribute("Signature"))));
                    Assert.Equal("", (string)action.Attribute("ImpersonationPassword"));
                    Assert.Equal("", (string)action.Attribute("Password"));
                }
            }
            // Cancel with the same number closes the dialog with result 0 and no value.
            Assert.Contains("commonModalDialogClose(0,'');", PostText(Import, review, "__EVENTTARGET", confirm.Groups[1].Value, "__EVENTARGUMENT", "cancel," + confirm.Groups[2].Value));
        }

        [Fact]
        public void ImportPageClosesAtOnceWithoutActionsRefusesOtherFilesAndNonDesigners()
        {
            // A package without actions skips the review and closes at once, still with a number.
            Assert.Matches("commonModalDialogClose\\(1, \"\\d+\"\\);", Upload("empty.uda", Uda()).Content.ReadAsStringAsync().Result);
            // The same package under a .zip name is refused.
            Assert.Contains("Not a valid UDA file.", Upload("flow.zip", Uda()).Content.ReadAsStringAsync().Result);

            var store = PowerActivityStore.GetStore();
            // Once only the designer account is listed, the host's requests are no longer allowed
            // to import.
            store.PowerActivityDesigners = new System.Collections.Generic.Dictionary<string, string> { { "GALVATRO\\designer", "User" } };
            store.Update();
            var refused = Upload("flow.uda", Uda(Action("First", "Write-Host 1", "")));
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("Access Denied! Only GalvaTro 4 PowerShell Designers are allowed to edit scripts.", refused.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DialogRefusesWithoutAValidLicenceAndValidatesAccounts()
        {
            // Without a licence the dialog answers with this message alone.
            Assert.Equal("The GalvaTro 4 PowerShell licence is not valid", Get(Dialog));
            var licences = ProductLicensing.Validator.BusinessLogic.LicenseStore.GetStore();
            // A Trial licence for the feature is still refused; the finally removes it so later
            // tests see no licence.
            licences.AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, PowerActivityConstants.FeatureId.ToString(), "Trial"));
            try
            {
                Assert.Equal("The GalvaTro 4 PowerShell licence is not valid", Get(Dialog));
            }
            finally
            {
                licences.DeleteLicense(PowerActivityConstants.FeatureId.ToString());
            }

            // As a page method, ValidateUser returns an empty string for good credentials and the
            // message otherwise.
            Assert.Equal("{\"d\":\"\"}", PageMethod(Dialog + "/ValidateUser", "{\"userName\":\"GALVATRO\\\\runner\",\"password\":\"s3cret\"}"));
            Assert.Equal("{\"d\":\"Invalid User or Password!\"}", PageMethod(Dialog + "/ValidateUser", "{\"userName\":\"GALVATRO\\\\runner\",\"password\":\"wrong\"}"));
        }

        [Fact]
        public void ValidateUserNeedsADomainAndAcceptsPasswordsEncryptedByTheFarmKey()
        {
            // The prefix marks a base64 password encrypted with the farm key using OAEP, which
            // ValidateUser accepts like the plain one.
            var encrypted = PowerActivityConstants.PrefixEncryptedString + Convert.ToBase64String(FarmKey().Encrypt(Encoding.UTF8.GetBytes("s3cret"), true));

            Assert.Equal("", PowerActivityAdapterDialog.ValidateUser("GALVATRO\\runner", "s3cret"));
            Assert.Equal("", PowerActivityAdapterDialog.ValidateUser("GALVATRO\\runner", encrypted));
            // A name without domain, a password in other case and an unknown account all fail, so
            // the check is case-sensitive on the password.
            Assert.Equal("Invalid User or Password!", PowerActivityAdapterDialog.ValidateUser("runner", "s3cret"));
            Assert.Equal("Invalid User or Password!", PowerActivityAdapterDialog.ValidateUser("GALVATRO\\runner", "S3CRET"));
            Assert.Equal("Invalid User or Password!", PowerActivityAdapterDialog.ValidateUser("GALVATRO\\other", "s3cret"));
        }

        [Fact]
        public void EnsureDesignRightComparesTheLoginWithoutItsClaimsPrefix()
        {
            try
            {
                // SP_USER sets the login EnsureDesignRight sees; a claims login whose name differs
                // from the designer entry only in case still passes.
                Environment.SetEnvironmentVariable("SP_USER", "i:0#.w|galvatro\\ADMIN");
                Assert.True(PowerActivityUtility.EnsureDesignRight());
                Environment.SetEnvironmentVariable("SP_USER", "GALVATRO\\designer");
                Assert.False(PowerActivityUtility.EnsureDesignRight());
            }
            finally
            {
                // Restored in finally so a failing assertion can't leave later checks running
                // under another login.
                Environment.SetEnvironmentVariable("SP_USER", "GALVATRO\\admin");
            }
            Assert.True(PowerActivityUtility.EnsureDesignRight());
        }
    }

    /// <summary>
    /// A web host whose requests run as the visitor account, for checks that depend on who asks.
    /// </summary>
    public class VisitorWebHost : WebHost
    {
        public VisitorWebHost()
            : base("GALVATRO\\visitor")
        {
        }
    }

    /// <summary>The settings page served to a user who is no farm administrator.</summary>
    public class VisitorPageTests : IClassFixture<VisitorWebHost>
    {
        readonly WebHost host;

        public VisitorPageTests(VisitorWebHost host)
        {
            this.host = host;
        }

        [Fact]
        public void SettingsPageRefusesUsersWhoAreNoFarmAdministrators()
        {
            // A non-administrator gets a 500 carrying the same message used for non-designers.
            var refused = host.Client.GetAsync("_layouts/15/Admin/PowerActivity/PowerActivityConfig.aspx").Result;
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("Access Denied! Only GalvaTro 4 PowerShell Designers are allowed to edit scripts.", refused.Content.ReadAsStringAsync().Result);
        }
    }
}
