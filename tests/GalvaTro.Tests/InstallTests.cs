/*
 * Drives the feature's activate, deactivate and upgrade verbs through the farm tool and checks the
 * Nintex Workflow action registration, the first web application's web.config modifications and
 * the stored signing key and modules. The constructor clears the nintex folder, one stored object
 * file and every web.config modification, so each test starts from an uninstalled farm. Upgrade
 * tests first activate a copy of the manifest marked as the older release, give the action its old
 * name and fill the obsolete module dictionary, then run upgrade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GalvaTro.Nintex;
using Microsoft.SharePoint.Administration;
using Nintex.Workflow;
using Xunit;

namespace GalvaTro.Tests
{
    /// <summary>Installing, uninstalling and upgrading the PowerShell action through its feature receiver.</summary>
    public class InstallTests
    {
        const string Manifest = "001_GalvaTroNintex/src/Features/DOPowerActivity/Feature.xml";
        const string Adapter = "GalvaTro.Nintex.PowerActivityAdapter";
        const string AdapterAssembly = "GalvaTro.Nintex.PowerActivity, Version=1.0.0.0, Culture=neutral, PublicKeyToken=7d3c850701dacb81";
        readonly SPWebApplication webApp = SPWebService.ContentService.WebApplications.First();

        public InstallTests()
        {
            var nintex = Path.Combine(TestFarm.Root, "nintex");
            if (Directory.Exists(nintex))
            {
                Directory.Delete(nintex, true);
            }
            // Removes this stored object file so state saved by earlier tests doesn't carry over.
            File.Delete(Path.Combine(TestFarm.Root, "objects", "15525b6d-84ad-423c-9d84-3ba1e60576bf.xml"));
            webApp.WebConfigModifications.Clear();
            webApp.Update();
        }

        static string Run(string verb, string manifest = Manifest)
        {
            return FarmTool.Program.RunFeature(verb, TestFarm.PathInRepo(manifest));
        }

        /// <summary>
        /// Modifications are matched by the start of their name, such as "authorizedType".
        /// </summary>
        List<SPWebConfigModification> Modifications(string nameStart)
        {
            return webApp.WebConfigModifications.Where(m => m.Name.StartsWith(nameStart)).ToList();
        }

        [Fact]
        public void ActivationRegistersTheActionAuthorisesItsTypeAndCreatesTheSigningKey()
        {
            Run("activate");

            var action = ActivityReferenceCollection.FindByAdapter(Adapter, AdapterAssembly);
            Assert.Equal("GalvaTro 4 PowerShell", action.Name);
            Assert.Equal("GalvaTro.Nintex.PowerActivity", action.ActivityType);
            // Activation adds exactly one authorizedType entry owned by Nintex Workflow and one
            // legacyCasModel entry set to false.
            var authorised = Assert.Single(Modifications("authorizedType"));
            Assert.Equal("Nintex Workflow", authorised.Owner);
            Assert.Contains("Namespace=\"GalvaTro.Nintex\" TypeName=\"PowerActivity\"", authorised.Value);
            Assert.Equal("false", Assert.Single(Modifications("legacyCasModel")).Value);
            // Throws if the stored key is no valid CSP blob.
            new RSACryptoServiceProvider().ImportCspBlob(PowerActivityStore.GetStore().SigningKey);
        }

        [Fact]
        public void ActivatingAgainUpdatesTheActionAndKeepsTheSigningKey()
        {
            Run("activate");
            var key = PowerActivityStore.GetStore().SigningKey;
            var id = ActivityReferenceCollection.FindByAdapter(Adapter, AdapterAssembly).ActivityId;

            // A second activation keeps the key and the activity id and adds no second authorized
            // type.
            Run("activate");

            Assert.Equal(key, PowerActivityStore.GetStore().SigningKey);
            Assert.Equal(id, ActivityReferenceCollection.FindByAdapter(Adapter, AdapterAssembly).ActivityId);
            Assert.Single(Modifications("authorizedType"));
        }

        [Fact]
        public void DeactivationRemovesTheActionAndItsAuthorisedTypeOnly()
        {
            Run("activate");
            // An entry of the same kind with another owner must survive deactivation.
            webApp.WebConfigModifications.Add(new SPWebConfigModification { Owner = "Someone", Name = "authorizedType[x]", Value = "<authorizedType />" });
            webApp.Update();

            Run("deactivate");

            Assert.Null(ActivityReferenceCollection.FindByAdapter(Adapter, AdapterAssembly));
            Assert.Equal("Someone", Assert.Single(Modifications("authorizedType")).Owner);
            // The legacyCasModel entry stays; only the action and its own authorized type are
            // removed.
            Assert.Single(Modifications("legacyCasModel"));
            Assert.Null(webApp.Features[new Guid("F0439CAA-7E60-4581-8FD1-F29199DCD987")]);
        }

        /// <summary>Activates the feature as version 2.0.1.0, the release before PowerModule objects.</summary>
        static void ActivateOldRelease(Dictionary<string, string> oldModules)
        {
            var old = Path.Combine(TestFarm.Root, "Feature-2.0.1.0.xml");
            // The copied manifest differs only in its version, so activation records the older
            // release for upgrade to act on.
            File.WriteAllText(old, File.ReadAllText(TestFarm.PathInRepo(Manifest)).Replace("Version=\"2.1.1.0\"", "Version=\"2.0.1.0\""));
            Run("activate", old);
            var action = ActivityReferenceCollection.FindByAdapter(Adapter, AdapterAssembly);
            // Gives the action its old name and keeps every other field as registered.
            ActivityReferenceCollection.UpdateActivity(action.ActivityId, "DO4PS", action.Description, action.Category, action.ActivityAssembly, action.ActivityType,
                action.AdapterAssembly, action.AdapterType, action.HandlerUrl, action.ConfigPage, action.RenderBehaviour, action.Icon, action.ToolboxIcon,
                action.WarningIcon, action.QuickAccess, action.ListTypeFilter);
            var store = PowerActivityStore.GetStore();
#pragma warning disable 612, 618
            // The obsolete name-to-script dictionary that upgrade migrates into module objects.
            store.PowerModules = oldModules;
#pragma warning restore 612, 618
            store.Update();
        }

        [Fact]
        public void UpgradeFromOldReleaseRenamesTheActionAndMigratesPowerModules()
        {
            ActivateOldRelease(new Dictionary<string, string> { { "one", "function One { 1 }" }, { "two", "function Two { 2 }" } });

            // Upgrade reports the step it ran.
            Assert.Contains("Update2010To2100", Run("upgrade"));

            Assert.Equal("GalvaTro 4 PowerShell", ActivityReferenceCollection.FindByAdapter(Adapter, AdapterAssembly).Name);
            var store = PowerActivityStore.GetStore();
            Assert.Equal(new[] { "one", "two" }, store.PowerModuleObjects.Select(m => m.Name).OrderBy(n => n));
            // Migrated modules count as user modules: version 0 and not original.
            Assert.All(store.PowerModuleObjects, m => Assert.True(m.VersionByDO == 0 && !m.IsOriginalByDO));
            Assert.Equal("function Two { 2 }", store.PowerModuleObjects.Single(m => m.Name == "two").PowerShellScript);
#pragma warning disable 612, 618
            // The old dictionary is emptied once migrated.
            Assert.Empty(store.PowerModules);
#pragma warning restore 612, 618
        }

        [Fact]
        public void UpgradeWithoutOldModulesOnlyRenamesAndIsNotRepeatedOnceCurrent()
        {
            // With no old dictionary the upgrade only renames and leaves an empty module list.
            ActivateOldRelease(null);

            Run("upgrade");

            Assert.Equal("GalvaTro 4 PowerShell", ActivityReferenceCollection.FindByAdapter(Adapter, AdapterAssembly).Name);
            Assert.Empty(PowerActivityStore.GetStore().PowerModuleObjects);
            // A second upgrade finds the feature current and does nothing.
            Assert.Contains("no upgrade actions", Run("upgrade"));
        }
    }
}
