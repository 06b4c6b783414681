// Stand-in for Nintex Workflow's farm-wide action registry, activation references, authorised
// types and data cache; their state lives as files in SP_FARM/nintex.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Nintex.Workflow
{
    internal static class NintexFolder
    {
        internal static string PathOf(string name)
        {
            var dir = Path.Combine(Environment.GetEnvironmentVariable("SP_FARM") ?? Path.Combine(Environment.CurrentDirectory, ".farm"), "nintex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        internal static List<T> Read<T>(string name)
        {
            var path = PathOf(name);
            if (!File.Exists(path))
            {
                return new List<T>();
            }
            using (var stream = File.OpenRead(path))
            {
                return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(stream);
            }
        }

        internal static void Write<T>(string name, List<T> items)
        {
            using (var stream = File.Create(PathOf(name)))
            {
                new XmlSerializer(typeof(List<T>)).Serialize(stream, items);
            }
        }
    }

    /// <summary>An action as registered with Nintex Workflow (and as an .nwa file describes it).</summary>
    public class ActivityReference
    {
        public int ActivityId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string ActivityAssembly { get; set; }
        public string ActivityType { get; set; }
        public string AdapterAssembly { get; set; }
        public string AdapterType { get; set; }
        public string HandlerUrl { get; set; }
        public string ConfigPage { get; set; }
        public string RenderBehaviour { get; set; }
        public string Icon { get; set; }
        public string ToolboxIcon { get; set; }
        public string WarningIcon { get; set; }
        public bool QuickAccess { get; set; }
        public string ListTypeFilter { get; set; }

        /// <summary>Reads each field from the element of the same name under the document's root.</summary>
        public static ActivityReference ReadFromNWA(XmlDocument nwa)
        {
            var result = new ActivityReference();
            foreach (var property in typeof(ActivityReference).GetProperties().Where(p => p.Name != "ActivityId"))
            {
                var element = nwa.DocumentElement[property.Name];
                if (element != null)
                {
                    property.SetValue(result, Convert.ChangeType(element.InnerText.Trim(), property.PropertyType), null);
                }
            }
            return result;
        }
    }

    public static class ActivityReferenceCollection
    {
        const string File = "activities.xml";
        static List<ActivityReference> cache;

        /// <summary>The registered actions as this process last read or wrote them.</summary>
        static List<ActivityReference> Cache
        {
            get { return cache ?? (cache = NintexFolder.Read<ActivityReference>(File)); }
        }

        /// <summary>Reads the farm's registry again, with the changes other processes made.</summary>
        public static void RefreshActivityCache()
        {
            cache = NintexFolder.Read<ActivityReference>(File);
        }

        /// <summary>Every registered action.</summary>
        public static List<ActivityReference> GetActivities()
        {
            return new List<ActivityReference>(Cache);
        }

        public static ActivityReference FindByAdapter(string adapterType, string adapterAssembly)
        {
            return Cache.FirstOrDefault(a => a.AdapterType == adapterType && a.AdapterAssembly == adapterAssembly);
        }

        public static ActivityReference FindByAdapter(Activities.Adapters.GenericRenderingAction adapter)
        {
            var type = adapter.GetType();
            return Cache.FirstOrDefault(a =>
                a.AdapterType == type.FullName && new System.Reflection.AssemblyName(a.AdapterAssembly).Name == type.Assembly.GetName().Name);
        }

        public static void AddActivity(string name, string description, string category, string activityAssembly, string activityType,
            string adapterAssembly, string adapterType, string handlerUrl, string configPage, string renderBehaviour,
            string icon, string toolboxIcon, string warningIcon, bool quickAccess, string listTypeFilter)
        {
            var all = NintexFolder.Read<ActivityReference>(File);
            var id = all.Count == 0 ? 1 : all.Max(a => a.ActivityId) + 1;
            all.Add(Create(id, name, description, category, activityAssembly, activityType, adapterAssembly, adapterType, handlerUrl,
                configPage, renderBehaviour, icon, toolboxIcon, warningIcon, quickAccess, listTypeFilter));
            NintexFolder.Write(File, cache = all);
        }

        public static void UpdateActivity(int activityId, string name, string description, string category, string activityAssembly, string activityType,
            string adapterAssembly, string adapterType, string handlerUrl, string configPage, string renderBehaviour,
            string icon, string toolboxIcon, string warningIcon, bool quickAccess, string listTypeFilter)
        {
            var all = NintexFolder.Read<ActivityReference>(File);
            var index = all.FindIndex(a => a.ActivityId == activityId);
            if (index < 0)
            {
                throw new ArgumentException("No action with id " + activityId + " is registered.");
            }
            all[index] = Create(activityId, name, description, category, activityAssembly, activityType, adapterAssembly, adapterType, handlerUrl,
                configPage, renderBehaviour, icon, toolboxIcon, warningIcon, quickAccess, listTypeFilter);
            NintexFolder.Write(File, cache = all);
        }

        public static void RemoveAction(int activityId)
        {
            var all = NintexFolder.Read<ActivityReference>(File);
            all.RemoveAll(a => a.ActivityId == activityId);
            NintexFolder.Write(File, cache = all);
        }

        static ActivityReference Create(int id, string name, string description, string category, string activityAssembly, string activityType,
            string adapterAssembly, string adapterType, string handlerUrl, string configPage, string renderBehaviour,
            string icon, string toolboxIcon, string warningIcon, bool quickAccess, string listTypeFilter)
        {
            return new ActivityReference
            {
                ActivityId = id, Name = name, Description = description, Category = category,
                ActivityAssembly = activityAssembly, ActivityType = activityType, AdapterAssembly = adapterAssembly, AdapterType = adapterType,
                HandlerUrl = handlerUrl, ConfigPage = configPage, RenderBehaviour = renderBehaviour, Icon = icon, ToolboxIcon = toolboxIcon,
                WarningIcon = warningIcon, QuickAccess = quickAccess, ListTypeFilter = listTypeFilter
            };
        }
    }

    /// <summary>Allows an action in a site collection and site (Guid.Empty for all of them).</summary>
    public class ActivityActivationReference
    {
        const string File = "activations.xml";

        public ActivityActivationReference()
        {
        }

        public ActivityActivationReference(int activityId, Guid siteId, Guid webId)
        {
            ActivityId = activityId;
            SiteId = siteId;
            WebId = webId;
        }

        public int ActivityId { get; set; }
        public Guid SiteId { get; set; }
        public Guid WebId { get; set; }

        public void AddOrUpdateActivationReference()
        {
            var all = NintexFolder.Read<ActivityActivationReference>(File);
            all.RemoveAll(a => a.ActivityId == ActivityId && a.SiteId == SiteId && a.WebId == WebId);
            all.Add(this);
            NintexFolder.Write(File, all);
        }

        /// <summary>True when the action registered for the activity's type is allowed in the web.</summary>
        public static bool IsAllowed(System.Workflow.ComponentModel.Activity activity, SPWeb web)
        {
            var type = activity.GetType();
            var reference = NintexFolder.Read<ActivityReference>("activities.xml").FirstOrDefault(a => a.ActivityType == type.FullName);
            return reference != null && NintexFolder.Read<ActivityActivationReference>(File).Any(a => a.ActivityId == reference.ActivityId &&
                (a.SiteId == Guid.Empty || a.SiteId == web.Site.ID) && (a.WebId == Guid.Empty || a.WebId == web.ID));
        }
    }

    public static class CacheDataBlobs
    {
        /// <summary>Stores the bytes in the farm and returns their new id.</summary>
        public static int AddDataToCache(byte[] data)
        {
            var id = 1;
            while (File.Exists(NintexFolder.PathOf("blob" + id + ".bin")))
            {
                id++;
            }
            File.WriteAllBytes(NintexFolder.PathOf("blob" + id + ".bin"), data);
            return id;
        }
    }
}

namespace Nintex.Workflow.Common
{
    public static class Utility
    {
        public static void ExtractNamespaceAndClassName(string fullName, out string namespaceName, out string className)
        {
            var dot = fullName.LastIndexOf('.');
            namespaceName = dot < 0 ? string.Empty : fullName.Substring(0, dot);
            className = fullName.Substring(dot + 1);
        }
    }
}

namespace Nintex.Workflow.Administration
{
    public static class AuthorisedTypes
    {
        /// <summary>Adds the authorizedType entry for the workflow type to the web application's web.config modifications.</summary>
        public static void InstallAuthorizedWorkflowTypes(SPWebApplication webApplication, string assembly, string typeName, string namespaceName)
        {
            var name = string.Format("authorizedType[@Assembly='{0}'][@Namespace='{1}'][@TypeName='{2}'][@Authorized='True']", assembly, namespaceName, typeName);
            var doc = new XmlDocument();
            var element = doc.CreateElement("authorizedType");
            element.SetAttribute("Assembly", assembly);
            element.SetAttribute("Namespace", namespaceName);
            element.SetAttribute("TypeName", typeName);
            element.SetAttribute("Authorized", "True");
            var mods = webApplication.WebConfigModifications;
            foreach (var old in mods.Where(m => m.Owner == "Nintex Workflow" && m.Name == name).ToList())
            {
                mods.Remove(old);
            }
            mods.Add(new SPWebConfigModification
            {
                Path = "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/targetFx",
                Name = name,
                Owner = "Nintex Workflow",
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = element.OuterXml
            });
            webApplication.Update();
        }
    }
}
