// Stand-in for SharePoint's feature definitions, activations and receivers. Installed definitions
// are the Feature.xml manifests the farm tool copied to SP_FARM/features.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPFeatureDefinition
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/sharepoint/";

        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }
        public string Scope { get; private set; }
        public Version Version { get; private set; }
        public string ReceiverAssembly { get; private set; }
        public string ReceiverClass { get; private set; }
        public XElement Manifest { get; private set; }

        /// <summary>Reads a definition from its Feature.xml.</summary>
        public static SPFeatureDefinition FromManifest(XElement feature)
        {
            return new SPFeatureDefinition
            {
                Id = new Guid((string)feature.Attribute("Id")),
                DisplayName = (string)feature.Attribute("Title"),
                Scope = (string)feature.Attribute("Scope"),
                Version = new Version((string)feature.Attribute("Version") ?? "0.0.0.0"),
                ReceiverAssembly = (string)feature.Attribute("ReceiverAssembly"),
                ReceiverClass = (string)feature.Attribute("ReceiverClass"),
                Manifest = feature
            };
        }

        /// <summary>Records the definition as installed in the farm.</summary>
        public void Install()
        {
            Manifest.Save(FarmFolder.PathOf("features", Id));
        }

        /// <summary>The custom upgrade actions whose version range holds the given version.</summary>
        public IEnumerable<string> UpgradeActionsFrom(Version activeVersion)
        {
            foreach (var range in Manifest.Descendants(Ns + "VersionRange"))
            {
                var begin = new Version((string)range.Attribute("BeginVersion") ?? "0.0.0.0");
                var end = new Version((string)range.Attribute("EndVersion") ?? "99999.0.0.0");
                if (activeVersion >= begin && activeVersion < end)
                {
                    foreach (var action in range.Elements(Ns + "CustomUpgradeAction"))
                    {
                        yield return (string)action.Attribute("Name");
                    }
                }
            }
        }
    }

    public class SPFeatureDefinitionCollection
    {
        public SPFeatureDefinition this[Guid id]
        {
            get
            {
                var path = FarmFolder.PathOf("features", id);
                return File.Exists(path) ? SPFeatureDefinition.FromManifest(XElement.Load(path)) : null;
            }
        }
    }

    public class SPFeature
    {
        public Guid DefinitionId { get; internal set; }
        public SPFeatureDefinition Definition { get; internal set; }
        public object Parent { get; internal set; }
        public Version Version { get; internal set; }
    }

    /// <summary>The features activated at a web application or the farm, by definition id.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        readonly SPPersistedObject owner;
        readonly Dictionary<string, string> activated;

        internal SPFeatureCollection(SPPersistedObject owner, Dictionary<string, string> activated)
        {
            this.owner = owner;
            this.activated = activated;
        }

        public SPFeature this[Guid featureId]
        {
            get
            {
                string version;
                if (!activated.TryGetValue(featureId.ToString(), out version))
                {
                    return null;
                }
                return new SPFeature
                {
                    DefinitionId = featureId,
                    Definition = SPFarm.Local.FeatureDefinitions[featureId],
                    Parent = owner,
                    Version = new Version(version)
                };
            }
        }

        /// <summary>Records the activation of a definition at this version and saves the owner.</summary>
        public SPFeature Add(SPFeatureDefinition definition)
        {
            // SharePoint runs the feature receiver's FeatureActivated when a feature is added;
            // this stub only records the version and saves the owner, so no receiver is called.
            activated[definition.Id.ToString()] = definition.Version.ToString();
            owner.Update();
            return this[definition.Id];
        }

        /// <summary>
        /// No FeatureDeactivating receiver call is made here, unlike SharePoint, where deactivation
        /// runs it before removal.
        /// </summary>
        public void Remove(Guid featureId)
        {
            activated.Remove(featureId.ToString());
            owner.Update();
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            return activated.Keys.ToList().Select(id => this[new Guid(id)]).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
        public SPFeatureDefinition Definition { get; set; }
    }

    /// <summary>
    /// This stub has no FeatureInstalled or FeatureUninstalling overrides, which SharePoint's
    /// receiver also offers.
    /// </summary>
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
        }
    }
}
