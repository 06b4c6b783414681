/*
 * Installs, removes and upgrades the PowerShell workflow action on a SharePoint web application.
 * Activation first clears web.config modifications owned by "WebConfigModifications" and ensures
 * the trust element's legacyCasModel attribute is false. It then registers or refreshes the Nintex
 * activity from its .nwa definition, authorises its workflow type for the web application, and
 * creates a farm-wide signing key in PowerActivityStore if none exists yet. Deactivation removes
 * the authorised-type entry from this web application, and unregisters the activity only when no
 * other web application still has the feature. The upgrade step renames the activity and moves
 * legacy PowerModules dictionary entries into serialized PowerModule objects in the same store.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Utilities;
using System.Collections.ObjectModel;
using GalvaTro.Nintex.Helper;
using System.Security.Cryptography;
using System.Security;
using GalvaTro.Nintex.PowerModules;

namespace GalvaTro.Nintex
{
    public class PowerActivityFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Relative to TEMPLATE\FEATURES; only activation reads the action definition from this
        /// file.
        /// </summary>
        private const string PathToNWA = "DOPowerActivity/PowerActivity/PowerActivity.nwa";
        /// <summary>
        /// These must equal the adapter type and assembly declared in the .nwa file, because
        /// deactivation and upgrade find the registered activity by these constants, while
        /// activation takes the values from the file.
        /// </summary>
        private const string AdapterType = "GalvaTro.Nintex.PowerActivityAdapter";
        private const string AdapterAssembly = "GalvaTro.Nintex.PowerActivity, Version=1.0.0.0, Culture=neutral, PublicKeyToken=7d3c850701dacb81";
        #region Feature Activation
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            Logger.LogInfo("Start activating GalvaTro 4 PowerShell feature");
            // The cast uses as, so webApp is null when the parent is not a web application;
            // RemoveAllCustomisations returns early on null, but the later steps expect a real web
            // application.
            var webApp = properties.Feature.Parent as SPWebApplication;

            // Runs before AddLegacyCasModel and removes only entries owned by
            // "WebConfigModifications", so the "Nintex Workflow" entry added next is not touched.
            RemoveAllCustomisations(webApp);

            AddLegacyCasModel(webApp);

            var toolboxItem = new XmlDocument();
            toolboxItem.Load(SPUtility.GetVersionedGenericSetupPath("TEMPLATE\\FEATURES\\" + PathToNWA, 15));
            // Refreshes the activity cache before FindByAdapter, so the lookup does not depend on
            // an earlier cached list.
            global::Nintex.Workflow.ActivityReferenceCollection.RefreshActivityCache();
            var activityRef = global::Nintex.Workflow.ActivityReference.ReadFromNWA(toolboxItem);
            var existingActivityRef = global::Nintex.Workflow.ActivityReferenceCollection.FindByAdapter(activityRef.AdapterType, activityRef.AdapterAssembly);
            
            // Reactivation takes this branch: the entry keeps its ActivityId, and every other
            // field is overwritten with the values read from the .nwa file.
            if (existingActivityRef != null)
            {
                global::Nintex.Workflow.ActivityReferenceCollection.UpdateActivity(existingActivityRef.ActivityId, activityRef.Name, activityRef.Description, activityRef.Category, activityRef.ActivityAssembly, activityRef.ActivityType, activityRef.AdapterAssembly, activityRef.AdapterType, activityRef.HandlerUrl, activityRef.ConfigPage, activityRef.RenderBehaviour, activityRef.Icon, activityRef.ToolboxIcon, activityRef.WarningIcon, activityRef.QuickAccess, activityRef.ListTypeFilter);
            }
            else
            {
                global::Nintex.Workflow.ActivityReferenceCollection.AddActivity(activityRef.Name, activityRef.Description, activityRef.Category, activityRef.ActivityAssembly, activityRef.ActivityType, activityRef.AdapterAssembly, activityRef.AdapterType, activityRef.HandlerUrl, activityRef.ConfigPage, activityRef.RenderBehaviour, activityRef.Icon, activityRef.ToolboxIcon, activityRef.WarningIcon, activityRef.QuickAccess, activityRef.ListTypeFilter);
                // Looked up again after adding, so existingActivityRef is non-null in both
                // branches; the steps below need its ActivityId, ActivityAssembly and
                // ActivityType.
                existingActivityRef = global::Nintex.Workflow.ActivityReferenceCollection.FindByAdapter(activityRef.AdapterType, activityRef.AdapterAssembly);
            }

            string namespaceString = String.Empty;
            string typeString = String.Empty;

            // InstallAuthorizedWorkflowTypes takes namespace and class name separately, and
            // IsAuthorizedTypeMatch compares those same parts when deactivating.
            global::Nintex.Workflow.Common.Utility.ExtractNamespaceAndClassName(existingActivityRef.ActivityType, out namespaceString, out typeString);
            global::Nintex.Workflow.Administration.AuthorisedTypes.InstallAuthorizedWorkflowTypes(webApp, existingActivityRef.ActivityAssembly, typeString, namespaceString);
            webApp.Update();

            global::Nintex.Workflow.ActivityActivationReference ar = new global::Nintex.Workflow.ActivityActivationReference(existingActivityRef.ActivityId, Guid.Empty, Guid.Empty);
            ar.AddOrUpdateActivationReference();


            var store = PowerActivityStore.GetStore();
            // The key is generated only once per farm; activating again, or on another web
            // application, keeps the existing key.
            if (store.SigningKey == null)
            {
                RSACryptoServiceProvider cspProvider = null;
                try
                {
                    // ExportCspBlob(true) includes the private parameters, and PersistKeyInCsp =
                    // false keeps the pair from staying in the machine key container. The exported
                    // blob in the store is what remains. Setting SigningKey throws
                    // SecurityException unless the user is a farm administrator.
                    cspProvider = new RSACryptoServiceProvider(new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore });
                    cspProvider.PersistKeyInCsp = false;
                    store.SigningKey = cspProvider.ExportCspBlob(true);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (cspProvider != null)
                    {
                        // Runs even when export or the SigningKey setter throws, so the provider
                        // is always released.
                        cspProvider.Clear();
                    }
                }
            }
            // Update runs even when the key already existed; on first activation it also creates
            // the store in the farm, since GetStore returns an unsaved instance when none is
            // found.
            store.Update();
            Logger.LogInfo("Successfully activated GalvaTro 4 PowerShell feature");
        }

        /// <summary>
        /// This removes the existing Web.config modifications owned by "WebConfigModifications" for the controlled web application
        /// </summary>
        private void RemoveAllCustomisations(SPWebApplication webApp)
        {
            if (webApp == null) return;
            Collection<SPWebConfigModification> mods = webApp.WebConfigModifications;
            int originalCount = mods.Count;

            // Walks from the end so each removal leaves the indexes still to visit unchanged. For
            // example, with entries 0, 1 and 2 where 0 and 2 match, removing 2 first leaves 0 and
            // 1 where they were.
            for (int index = originalCount - 1; index >= 0; index--)
            {
                SPWebConfigModification mod = mods[index];
                if (mod.Owner == ("WebConfigModifications"))
                {
                    mods.Remove(mod);
                }
            }
            // The web application is saved and the changes applied to the farm only when at least
            // one entry was removed.
            if (originalCount > mods.Count)
            {
                webApp.Update();
                webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
        }

        private void AddLegacyCasModel(SPWebApplication webApp)
        {
            /*
            <configuration>
              <system.web>
                <trust legacyCasModel="false"/>
              </system.web>
            </configuration>
            */
            var webConfigMod = new SPWebConfigModification();
            webConfigMod.Path = "configuration/system.web/trust";
            webConfigMod.Name = "legacyCasModel";
            webConfigMod.Sequence = 0;
            // Deactivation only inspects entries with this owner, and IsAuthorizedTypeMatch
            // rejects the value "false", so this entry survives deactivation.
            webConfigMod.Owner = "Nintex Workflow";
            webConfigMod.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
            webConfigMod.Value = "false";
            webApp.WebConfigModifications.Add(webConfigMod);
            webApp.Update();
            // Pushes the stored modification entries out to the web.config files; without it the
            // new attribute stays only in the configuration database.
            webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }
        #endregion
        #region Feature Deactivation
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            Logger.LogInfo("Start deactivating GalvaTro 4 PowerShell feature");
            SPWebApplication webApp = (SPWebApplication)properties.Feature.Parent;

            // Uses the constants rather than the .nwa file; if the registered adapter differs from
            // them, nothing here is removed.
            global::Nintex.Workflow.ActivityReference existingActivityRef = global::Nintex.Workflow.ActivityReferenceCollection.FindByAdapter(AdapterType, AdapterAssembly);
            if (existingActivityRef != null)
            {
                // The activity is registered farm-wide, so it is removed only when no other web
                // application still has this feature; the authorised type below is removed from
                // this web application in every case.
                if (!IsFeatureActivatedInAnyWebApp(webApp, properties.Definition.Id))
                {
                    global::Nintex.Workflow.ActivityReferenceCollection.RemoveAction(existingActivityRef.ActivityId);
                }

                string namespaceString;
                string typeString;
                global::Nintex.Workflow.Common.Utility.ExtractNamespaceAndClassName(existingActivityRef.ActivityType, out namespaceString, out typeString);

                var mods = webApp.WebConfigModifications;
                foreach (SPWebConfigModification mod in mods)
                {
                    if (mod.Owner != "Nintex Workflow") continue;
                    // Entries owned by "Nintex Workflow" also include the legacyCasModel
                    // attribute, which the match filters out by its value.
                    if (!IsAuthorizedTypeMatch(mod.Value, existingActivityRef.ActivityAssembly, typeString, namespaceString)) continue;

                    // The loop breaks straight after Remove, so the changed collection is never
                    // enumerated again, and at most one matching entry is removed per
                    // deactivation.
                    mods.Remove(mod);
                    webApp.Update();
                    webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
                    break;
                }
            }
            Logger.LogInfo("Sucessfully deactivated GalvaTro 4 PowerShell feature");
        }

        private bool IsFeatureActivatedInAnyWebApp(SPWebApplication thisWebApplication, Guid thisFeatureId)
        {
            SPWebService service = SPWebService.ContentService;
            if (service == null)
            {
                // Deactivation stops here when the content service is unavailable, before any
                // web.config change.
                throw new ApplicationException("Cannot access ContentService");
            }
            foreach (SPWebApplication otherWebApplication in service.WebApplications)
            {
                // Skips the web application being deactivated, whose feature is still present
                // while FeatureDeactivating runs.
                if (otherWebApplication == thisWebApplication)
                {
                    continue;
                }
                // The Features indexer yields null where the feature is not active.
                SPFeature feature = otherWebApplication.Features[thisFeatureId];
                if (feature != null)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsAuthorizedTypeMatch(string modification, string activityAssembly, string activityType, string activityNamespace)
        {
            // These two values come from attribute entries such as legacyCasModel and are not XML,
            // so they are rejected before LoadXml would throw on them.
            if (modification == "false" || modification == "true") return false;
            var doc = new XmlDocument();
            doc.LoadXml(modification);
            // Matches only when the root element is authorizedType and its TypeName, Namespace and
            // Assembly attributes all equal the given parts; each "//@" query takes the first such
            // attribute anywhere in the fragment.
            return doc.FirstChild.Name == "authorizedType" &&
            (doc.SelectSingleNode("//@TypeName").Value == activityType
            && doc.SelectSingleNode("//@Namespace").Value == activityNamespace
            && doc.SelectSingleNode("//@Assembly").Value == activityAssembly);
        }
        #endregion

        #region Feature Upgrading
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            Logger.LogInfo("Start upgrading GalvaTro 4 PowerShell feature");
            // Any other upgrade action name does nothing apart from the log lines.
            if (upgradeActionName == "Update2010To2100")
            {
                Update2010To2100();
            }
            Logger.LogInfo("Finished upgraded GalvaTro 4 PowerShell feature");
        }

        private void Update2010To2100()
        {
            global::Nintex.Workflow.ActivityReference existingActivityRef = global::Nintex.Workflow.ActivityReferenceCollection.FindByAdapter(AdapterType, AdapterAssembly);
            if (existingActivityRef != null)
            {
                // Only the name changes, to "GalvaTro 4 PowerShell"; every other field is passed
                // back unchanged.
                global::Nintex.Workflow.ActivityReferenceCollection.UpdateActivity(existingActivityRef.ActivityId, "GalvaTro 4 PowerShell", existingActivityRef.Description, existingActivityRef.Category, existingActivityRef.ActivityAssembly, existingActivityRef.ActivityType, existingActivityRef.AdapterAssembly, existingActivityRef.AdapterType, existingActivityRef.HandlerUrl, existingActivityRef.ConfigPage, existingActivityRef.RenderBehaviour, existingActivityRef.Icon, existingActivityRef.ToolboxIcon, existingActivityRef.WarningIcon, existingActivityRef.QuickAccess, existingActivityRef.ListTypeFilter);
            }
            Logger.LogInfo("Updated Nintex Activity name");

            var store = PowerActivityStore.GetStore();

            var powerModules = PowerModuleHandler.GetAllPersistedPowerModules(store);
            if (store.PowerModules != null)
            {
                foreach (var oldstyleModule in store.PowerModules)
                {
                    // Each legacy entry becomes a module named by its key, with its value as the
                    // script, VersionByDO 0 and IsOriginalByDO false.
                    powerModules.Add(new PowerModule() { Name = oldstyleModule.Key, VersionByDO = 0, IsOriginalByDO = false, PowerShellScript = oldstyleModule.Value });
                }
            }

            // Emptying the legacy dictionary means a repeated upgrade finds no legacy entries to
            // add again.
            store.PowerModules?.Clear();
            // The setter serializes every module to XML and replaces the whole stored list.
            store.PowerModuleObjects = powerModules;
            store.Update();
            // The count comes from deserializing the list just stored: 2 persisted modules plus 3
            // legacy entries logs "Migrated 5".
            Logger.LogInfo(String.Format("Migrated {0} existing PowerModules", store.PowerModuleObjects.Count));
        }

        #endregion
    }
}
