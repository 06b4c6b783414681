// Stand-in for SharePoint's feature tools: activates, deactivates and upgrades a feature from its
// Feature.xml as the farm does, calling the feature's receiver; `workflow` plays the Nintex designer
// and the workflow runtime for one action (Workflow.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace FarmTool
{
    public static class Program
    {
        const string Usage = "usage: farm activate|deactivate|upgrade <path to Feature.xml>\n       farm workflow <script file> [name=value ...]";

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && (args[0] == "activate" || args[0] == "deactivate" || args[0] == "upgrade"))
                {
                    Console.WriteLine(RunFeature(args[0], args[1]));
                    return 0;
                }
                if (args.Length >= 2 && args[0] == "workflow")
                {
                    WorkflowRun.Run(args[1], args.Skip(2), Console.Out);
                    return 0;
                }
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>Installs the definition, records the change at its scope and calls its receiver.</summary>
        public static string RunFeature(string verb, string manifestPath)
        {
            var definition = SPFeatureDefinition.FromManifest(XElement.Load(manifestPath));
            definition.Install();
            // Every scope other than Farm, including Site and Web, is recorded on the first web
            // application here; SharePoint activates a WebApplication feature on the web
            // application the caller names, and Site or Web features on a site collection or site.
            var parent = definition.Scope == "Farm" ? SPFarm.Local : (SPPersistedObject)SPWebService.ContentService.WebApplications.First();
            var features = parent is SPFarm ? ((SPFarm)parent).Features : ((SPWebApplication)parent).Features;
            var receiver = LoadReceiver(definition);
            var where = string.Format("{0} ({1}) at {2}", definition.DisplayName, definition.Id, parent.Name);

            switch (verb)
            {
                case "activate":
                    var previous = features[definition.Id];
                    var feature = features.Add(definition);
                    try
                    {
                        if (receiver != null)
                        {
                            receiver.FeatureActivated(Properties(feature, definition));
                        }
                    }
                    catch
                    {
                        if (previous == null)
                        {
                            features.Remove(definition.Id);
                        }
                        throw;
                    }
                    return "Activated " + where;

                case "deactivate":
                    var active = features[definition.Id];
                    if (active == null)
                    {
                        throw new InvalidOperationException("The feature " + definition.Id + " is not activated at " + parent.Name + ".");
                    }
                    if (receiver != null)
                    {
                        receiver.FeatureDeactivating(Properties(active, definition));
                    }
                    features.Remove(definition.Id);
                    return "Deactivated " + where;

                default:
                    var current = features[definition.Id];
                    if (current == null)
                    {
                        throw new InvalidOperationException("The feature " + definition.Id + " is not activated at " + parent.Name + ".");
                    }
                    var actions = definition.UpgradeActionsFrom(current.Version).ToList();
                    foreach (var action in actions)
                    {
                        if (receiver != null)
                        {
                            // This stub always passes an empty dictionary, whereas SharePoint
                            // passes the parameters the manifest gives for that upgrade action.
                            receiver.FeatureUpgrading(Properties(current, definition), action, new Dictionary<string, string>());
                        }
                    }
                    features.Add(definition);
                    return string.Format("Upgraded {0} from {1} to {2} ({3})", where, current.Version, definition.Version,
                        actions.Count == 0 ? "no upgrade actions" : string.Join(", ", actions));
            }
        }

        static SPFeatureReceiverProperties Properties(SPFeature feature, SPFeatureDefinition definition)
        {
            return new SPFeatureReceiverProperties { Feature = feature, Definition = definition };
        }

        static SPFeatureReceiver LoadReceiver(SPFeatureDefinition definition)
        {
            if (string.IsNullOrEmpty(definition.ReceiverClass))
            {
                return null;
            }
            // The farm loads the receiver's assembly by its name from the deployed assemblies.
            var assembly = Assembly.Load(new AssemblyName(definition.ReceiverAssembly).Name);
            return (SPFeatureReceiver)Activator.CreateInstance(assembly.GetType(definition.ReceiverClass, true));
        }
    }
}
