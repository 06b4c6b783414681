/*
 * Keeps the store's installed PowerModules in line with those delivered in an XML file under the
 * SharePoint layouts folder. LoadAllImportedPowerModules deserializes that file, and
 * GetNewestVersionOfEachPowerModule reduces it to one highest-version entry per name. The two Get
 * methods compare those entries with the installed list by Name and VersionByDO.
 * InstallNewPowerModules adds new modules and replaces modules flagged IsOriginalByDO, while
 * InstallModifiedPowerModules replaces unflagged ones with the delivered version; both write the
 * list back and call store.Update. The static helpers look modules up in the persisted store by
 * exact name.
 */
using GalvaTro.Nintex.Helper;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace GalvaTro.Nintex.PowerModules
{
    internal class PowerModuleHandler
    {
        /// <summary>
        /// The path is relative to TEMPLATE\LAYOUTS under the SharePoint setup path;
        /// LoadAllImportedPowerModules builds the full path from it.
        /// </summary>
        private const string PathToModuleXml = "NintexWorkflow\\CustomActions\\DOPowerActivity\\PowerModulesImport.xml";

        internal List<PowerModule> GetNewAvailableModules(List<PowerModule> existingPowerModules)
        {
            List<PowerModule> allDeliveredPowerModules = LoadAllImportedPowerModules();
            List<PowerModule> deliveredPowerModulesWithHighestVersion =
                GetNewestVersionOfEachPowerModule(allDeliveredPowerModules);

            List<PowerModule> newestDeliveredModulesThatAreNotYetInstalled = new List<PowerModule>();
            foreach (PowerModule deliveredPowerModule in deliveredPowerModulesWithHighestVersion)
            {
                // A delivered module counts as installed when some installed entry has the same
                // name and an equal or higher version. For example, installed v3 excludes a
                // delivered v3 or v2, but not a delivered v4.
                bool powerModuleAlreadyExists =
                    existingPowerModules.Any(
                        existingModule =>
                            existingModule.Name == deliveredPowerModule.Name &&
                            existingModule.VersionByDO >= deliveredPowerModule.VersionByDO);

                if (!powerModuleAlreadyExists)
                {
                    newestDeliveredModulesThatAreNotYetInstalled.Add(deliveredPowerModule);
                }
            }
            return newestDeliveredModulesThatAreNotYetInstalled;
        }

        internal List<PowerModule> GetUpdatesOfModifiedPowerModules(PowerActivityStore store)
        {
            List<PowerModule> installedPowerModules = store.PowerModuleObjects;
            List<PowerModule> allDeliveredPowerModules = LoadAllImportedPowerModules();
            List<PowerModule> deliveredPowerModulesWithHighestVersion =
                GetNewestVersionOfEachPowerModule(allDeliveredPowerModules);
            List<PowerModule> newAvailableVersionsOfModifiedPowerModules = new List<PowerModule>();

            foreach (PowerModule installedModule in installedPowerModules)
            {
                bool anyNewVersionsDelivered =
                    deliveredPowerModulesWithHighestVersion.Any(
                        availableModule =>
                            availableModule.Name == installedModule.Name &&
                            availableModule.VersionByDO > installedModule.VersionByDO);

                // Only installed modules without IsOriginalByDO are collected here; flagged ones
                // are replaced by InstallNewPowerModules instead.
                if (anyNewVersionsDelivered && !installedModule.IsOriginalByDO)
                {
                    // The delivered list holds one entry per name, so each qualifying installed
                    // entry adds exactly one module.
                    newAvailableVersionsOfModifiedPowerModules.AddRange(
                        deliveredPowerModulesWithHighestVersion.Where(
                            availableModule => availableModule.Name == installedModule.Name));
                }
            }

            return newAvailableVersionsOfModifiedPowerModules;
        }

        internal bool InstallNewPowerModules(PowerActivityStore store)
        {
            List<PowerModule> installedPowerModules = store.PowerModuleObjects;
            List<PowerModule> newAvailablePowerModules = GetNewAvailableModules(installedPowerModules);
            bool containsException = false;

            foreach (PowerModule deliveredPowerModule in newAvailablePowerModules)
            {
                PowerModule currentModule =
                    installedPowerModules.FirstOrDefault(
                        module => module.Name == deliveredPowerModule.Name);
                // A name with no installed entry is added as it is.
                if (currentModule == null)
                {
                    installedPowerModules.Add(deliveredPowerModule);
                }
                else
                {
                    // A flagged module is replaced outright by the newer delivery. An unflagged
                    // one with a lower version is left in place, and the method returns true.
                    if (currentModule.IsOriginalByDO && currentModule.VersionByDO < deliveredPowerModule.VersionByDO)
                    {
                        installedPowerModules.Remove(currentModule);
                        installedPowerModules.Add(deliveredPowerModule);
                    }
                    else if (currentModule.VersionByDO < deliveredPowerModule.VersionByDO)
                    {
                        containsException = true;
                    }
                }
            }
            
            // The list is assigned back and Update persists the store, even when nothing changed.
            store.PowerModuleObjects = installedPowerModules;
            store.Update();
            return containsException;
        }

        internal void InstallModifiedPowerModules(PowerActivityStore store)
        {
            List<PowerModule> installedPowerModules = store.PowerModuleObjects;
            List<PowerModule> updatedPowerModules = GetUpdatesOfModifiedPowerModules(store);
            foreach (PowerModule updatedModule in updatedPowerModules)
            {
                // Matching is by name only; a delivered module whose name is no longer installed
                // is skipped.
                PowerModule installedModule = installedPowerModules.FirstOrDefault(module => module.Name == updatedModule.Name);
                if (installedModule != null)
                {
                    installedPowerModules.Remove(installedModule);
                    installedPowerModules.Add(updatedModule);
                }
            }

            store.PowerModuleObjects = installedPowerModules;
            store.Update();
        }

        private List<PowerModule> LoadAllImportedPowerModules()
        {
            // GetCurrentGenericSetupPath resolves the path against the current SharePoint setup
            // folder, so the file must sit under its TEMPLATE\LAYOUTS folder.
            string path = SPUtility.GetCurrentGenericSetupPath("TEMPLATE\\LAYOUTS\\" + PathToModuleXml);
            PowerModulesWrapper moduleWrapper = null;
            // The file is read elevated. A missing or invalid file makes this method throw.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                XmlReader xmlReader = XmlReader.Create(path);
                XmlSerializer deserializer = new XmlSerializer(typeof(PowerModulesWrapper));
                moduleWrapper = (PowerModulesWrapper)deserializer.Deserialize(xmlReader);
                xmlReader.Close();
            });

            // moduleWrapper is assigned inside the delegate, which has already run by the time
            // this line executes.
            return moduleWrapper.PowerModules;
        }

        private List<PowerModule> GetNewestVersionOfEachPowerModule(List<PowerModule> allPowerModules)
        {
            List<PowerModule> deliveredPowerModulesWithHighestVersion = new List<PowerModule>();
            foreach (var powerModuleGroup in allPowerModules.GroupBy(module => module.Name))
            {
                // For each name, the first entry with the maximum version wins, so equal-version
                // duplicates keep file order. For example, A v1, A v3 and a second A v3 yield the
                // first A v3.
                deliveredPowerModulesWithHighestVersion.Add(
                    powerModuleGroup.First(
                        m1 => m1.VersionByDO == powerModuleGroup.Max(m2 => m2.VersionByDO)));
            }

            return deliveredPowerModulesWithHighestVersion;
        }

        public static List<PowerModule> GetAllPersistedPowerModules(PowerActivityStore store)
        {
            // A null store falls back to the current PowerActivityStore.
            if (store == null)
            {
                store = PowerActivityStore.GetStore();
            }
            return store.PowerModuleObjects;
        }

        public static PowerModule GetPowerModuleByName(PowerActivityStore store, string name)
        {
            return GetPowerModuleByName(GetAllPersistedPowerModules(store), name);
        }

        public static PowerModule GetPowerModuleByName(List<PowerModule> allPowerModules, string name)
        {
            // The match is exact and case-sensitive, and the method returns null when no module
            // has the name.
            return allPowerModules.FirstOrDefault(module => module.Name == name);
        }

        public static bool DoesPowerModuleAlreadyExist(PowerActivityStore store, string name)
        {
            return GetAllPersistedPowerModules(store).Any(module => module.Name == name);
        }
    }

    #region Module XML Specifications

    /// <summary>
    /// Without an XmlRoot attribute the root element is named after the class, PowerModulesWrapper,
    /// and holds a PowerModules element with PowerModule children.
    /// </summary>
    [XmlType(AnonymousType = true)]
    public class PowerModulesWrapper
    {
        [XmlArray(ElementName = "PowerModules")]
        [XmlArrayItem(ElementName = "PowerModule")]
        public List<PowerModule> PowerModules { get; set; }

        public PowerModulesWrapper()
        {
            // The list starts empty, so a file without a PowerModules element still gives an empty
            // list rather than null.
            PowerModules = new List<PowerModule>();
        }
    }

    public class PowerModule
    {
        [XmlElement (ElementName = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// The XML element is Version while the property is VersionByDO. Versions are whole numbers
        /// and are compared numerically.
        /// </summary>
        [XmlElement(ElementName = "Version")]
        public int VersionByDO { get; set; }

        [XmlElement(ElementName = "IsOriginalByDO")]
        public bool IsOriginalByDO { get; set; }

        [XmlElement(ElementName = "PowerShellScript")]
        public string PowerShellScript { get; set; }
    }

    #endregion
}
