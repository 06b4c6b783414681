// Stand-in for SharePoint's farm configuration store: persisted objects, the farm, its web
// application and its feature definitions live as readable files in the folder named by SP_FARM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    public class SPPersistedObject
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public SPPersistedObject Parent { get; set; }
        internal DateTime LoadedAt;

        public SPPersistedObject()
        {
        }

        public SPPersistedObject(string name, SPPersistedObject parent, Guid id)
        {
            Name = name;
            Parent = parent;
            Id = id;
        }

        public virtual void Update()
        {
            FarmFolder.Save(this);
        }

        public virtual void Update(bool ensure)
        {
            Update();
        }
    }

    /// <summary>Reads and writes persisted objects as XML files below SP_FARM.</summary>
    internal static class FarmFolder
    {
        internal static string Root
        {
            get { return Environment.GetEnvironmentVariable("SP_FARM") ?? Path.Combine(Environment.CurrentDirectory, ".farm"); }
        }

        internal static string Hive
        {
            get { return Environment.GetEnvironmentVariable("SP_HIVE") ?? Path.Combine(Root, "hive"); }
        }

        internal static string PathOf(string folder, Guid id)
        {
            var dir = Path.Combine(Root, folder);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, id.ToString() + ".xml");
        }

        static IEnumerable<FieldInfo> PersistedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(SPPersistedObject); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(PersistedAttribute), true))
                    {
                        yield return f;
                    }
                }
            }
        }

        /// <summary>
        /// Saving never checks LoadedAt, so the last writer wins. The real configuration store
        /// rejects updates made to an object that someone else has changed since it was read.
        /// </summary>
        internal static void Save(SPPersistedObject o)
        {
            var type = o.GetType();
            var root = new XElement("PersistedObject",
                new XAttribute("Type", type.FullName + ", " + type.Assembly.GetName().Name),
                new XAttribute("Name", o.Name ?? ""),
                new XAttribute("Id", o.Id));
            foreach (var f in PersistedFields(type))
            {
                var value = f.GetValue(o);
                var element = new XElement("Field", new XAttribute("Name", f.Name));
                if (value != null)
                {
                    var text = new StringWriter();
                    using (var w = XmlWriter.Create(text))
                    {
                        new DataContractSerializer(f.FieldType).WriteObject(w, value);
                    }
                    element.Add(XElement.Parse(text.ToString()));
                }
                root.Add(element);
            }
            var path = PathOf("objects", o.Id);
            root.Save(path);
            o.LoadedAt = File.GetLastWriteTimeUtc(path);
        }

        internal static SPPersistedObject Load(Guid id)
        {
            var path = PathOf("objects", id);
            if (!File.Exists(path))
            {
                return null;
            }
            var root = XElement.Load(path);
            var type = Type.GetType((string)root.Attribute("Type"), true);
            var o = (SPPersistedObject)Activator.CreateInstance(type, true);
            o.Id = id;
            o.Name = (string)root.Attribute("Name");
            // Every loaded object other than the farm gets the farm as its parent, whatever parent
            // it was saved with.
            o.Parent = type == typeof(SPFarm) ? null : SPFarm.Local;
            Fill(o, root);
            o.LoadedAt = File.GetLastWriteTimeUtc(path);
            return o;
        }

        /// <summary>Reads the fields again when another process saved the object since.</summary>
        internal static void Refresh(SPPersistedObject o)
        {
            var path = PathOf("objects", o.Id);
            if (File.Exists(path) && File.GetLastWriteTimeUtc(path) != o.LoadedAt)
            {
                Fill(o, XElement.Load(path));
                o.LoadedAt = File.GetLastWriteTimeUtc(path);
            }
        }

        static void Fill(SPPersistedObject o, XElement root)
        {
            foreach (var f in PersistedFields(o.GetType()))
            {
                var element = root.Elements("Field").FirstOrDefault(e => (string)e.Attribute("Name") == f.Name);
                if (element == null)
                {
                    continue;
                }
                var data = element.Elements().FirstOrDefault();
                // A field with no element stays at its constructor value. An empty Field element
                // sets the field to null.
                f.SetValue(o, data == null ? null : new DataContractSerializer(f.FieldType).ReadObject(data.CreateReader()));
            }
        }
    }

    public class SPFarm : SPPersistedObject
    {
        static readonly Guid FarmId = new Guid("5b1e2a70-0f3c-4c43-9d31-8a0c4b6f2c01");
        static SPFarm local;

        [Persisted]
        internal Dictionary<string, string> activatedFeatures = new Dictionary<string, string>();

        SPFarm()
        {
        }

        public static SPFarm Local
        {
            get
            {
                if (local == null)
                {
                    local = FarmFolder.Load(FarmId) as SPFarm ?? new SPFarm { Id = FarmId, Name = "Farm" };
                }
                FarmFolder.Refresh(local);
                return local;
            }
        }

        public SPPersistedObject GetObject(Guid id)
        {
            return FarmFolder.Load(id);
        }

        public bool CurrentUserIsAdministrator()
        {
            return CurrentUserIsAdministrator(false);
        }

        public bool CurrentUserIsAdministrator(bool allowContentApplicationAccess)
        {
            var user = SPContext.CurrentLogin;
            // Farm administrators come from the semicolon-separated SP_FARM_ADMINS list, compared
            // without regard to case. The real farm checks membership of its Farm Administrators
            // group.
            return (Environment.GetEnvironmentVariable("SP_FARM_ADMINS") ?? SPContext.DefaultUser)
                .Split(';').Any(a => string.Equals(a.Trim(), user, StringComparison.OrdinalIgnoreCase));
        }

        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return new SPFeatureDefinitionCollection(); }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(this, activatedFeatures); }
        }

        public SPServiceCollection Services
        {
            get { return new SPServiceCollection(); }
        }
    }

    public class SPServiceCollection
    {
        public T GetValue<T>() where T : class
        {
            if (typeof(T) == typeof(SPWebService))
            {
                return SPWebService.ContentService as T;
            }
            // SPWebService is the only service this collection knows; any other type gives null.
            return null;
        }
    }

    public class SPWebService
    {
        static readonly SPWebService content = new SPWebService();

        public static SPWebService ContentService
        {
            get { return content; }
        }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(); }
        }

        /// <summary>Records the web application's modifications as applied; the served web.config is left alone.</summary>
        public void ApplyWebConfigModifications()
        {
            var webApp = SPWebApplication.Local;
            webApp.appliedModifications = new List<SPWebConfigModification>(webApp.WebConfigModifications);
            webApp.Update();
        }
    }

    public class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        public IEnumerator<SPWebApplication> GetEnumerator()
        {
            // Enumeration always yields exactly one web application, the shared local one.
            yield return SPWebApplication.Local;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The farm's one web application, the same instance wherever it is reached.</summary>
    public class SPWebApplication : SPPersistedObject
    {
        static readonly Guid WebAppId = new Guid("5b1e2a70-0f3c-4c43-9d31-8a0c4b6f2c02");
        static SPWebApplication local;

        [Persisted]
        internal Dictionary<string, string> activatedFeatures = new Dictionary<string, string>();

        [Persisted]
        System.Collections.ObjectModel.Collection<SPWebConfigModification> modifications = new System.Collections.ObjectModel.Collection<SPWebConfigModification>();

        [Persisted]
        internal List<SPWebConfigModification> appliedModifications = new List<SPWebConfigModification>();

        SPWebApplication()
        {
        }

        internal static SPWebApplication Local
        {
            get
            {
                if (local == null)
                {
                    local = FarmFolder.Load(WebAppId) as SPWebApplication
                        ?? new SPWebApplication { Id = WebAppId, Name = "SharePoint - 80" };
                }
                // The parent is set again on each access, so it always points at the current
                // SPFarm.Local instance.
                local.Parent = SPFarm.Local;
                FarmFolder.Refresh(local);
                return local;
            }
        }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public System.Collections.ObjectModel.Collection<SPWebConfigModification> WebConfigModifications
        {
            get { return modifications; }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(this, activatedFeatures); }
        }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public string Path { get; set; }
        public string Name { get; set; }
        public uint Sequence { get; set; }
        public string Owner { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }
    }
}
