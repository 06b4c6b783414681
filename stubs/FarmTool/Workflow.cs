// Stand-in for the Nintex designer and SharePoint's workflow runtime, for one action: configures
// the registered action as a designer would, publishes it into a workflow and runs it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Nintex.Workflow;
using Nintex.Workflow.Activities.Adapters;

namespace FarmTool
{
    /// <summary>The published workflow: the members actions bind to, and its variables by name.</summary>
    public class PublishedWorkflow : CompositeActivity
    {
        public WorkflowContext __context;
        public SPItemKey __item = new SPItemKey();
        public string __list = string.Empty;
        public readonly Dictionary<string, object> Variables = new Dictionary<string, object>();

        public object this[string name]
        {
            get
            {
                object value;
                return Variables.TryGetValue(name, out value) ? value : null;
            }
            set { Variables[name] = value; }
        }
    }

    /// <summary>The runtime's services: the history list and list items are printed.</summary>
    public class RuntimeServices : ISharePointService, IListItemService, ITaskService
    {
        readonly TextWriter output;

        public RuntimeServices(TextWriter output)
        {
            this.output = output;
        }

        public void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration, string outcome, string description, string otherData)
        {
            // The user id, duration and other data are dropped here, while SharePoint stores them
            // in the history list item along with the event, outcome and description.
            output.WriteLine("history: {0} {1}: {2}", eventId, outcome, description);
        }

        public void UpdateListItem(Guid id, Guid listId, int itemId, Hashtable itemProperties)
        {
            output.WriteLine("list item {0}/{1} updated: {2}", listId, itemId,
                string.Join(", ", itemProperties.Keys.Cast<object>().Select(k => k + "=" + itemProperties[k])));
        }
    }

    public static class WorkflowRun
    {
        /// <summary>
        /// Configures the action with the script and settings (varN=value binds varN to a workflow variable,
        /// errors=A,B captures errors into A and B, list=ID item=ID run the workflow on that list item, other
        /// names set that parameter), publishes and runs it.
        /// </summary>
        public static PublishedWorkflow Run(string scriptFile, IEnumerable<string> settings, TextWriter output)
        {
            var registered = ActivityReferenceCollection.GetActivities().FirstOrDefault();
            if (registered == null)
            {
                throw new InvalidOperationException("No action is registered: activate the action's feature first.");
            }
            var adapterType = Assembly.Load(new AssemblyName(registered.AdapterAssembly).Name).GetType(registered.AdapterType, true);
            var adapter = (GenericRenderingAction)Activator.CreateInstance(adapterType);

            var workflow = new PublishedWorkflow { Name = "Workflow", WorkflowInstanceId = Guid.NewGuid() };
            var config = adapter.GetDefaultConfig(new GetDefaultConfigContext());
            var parameters = config.Parameters.ToDictionary(p => p.Name);
            parameters["script"].PrimitiveValue.Value = File.ReadAllText(scriptFile);
            var listId = string.Empty;
            var itemId = 0;
            foreach (var setting in settings)
            {
                var name = setting.Substring(0, setting.IndexOf('='));
                var value = setting.Substring(name.Length + 1);
                if (name == "errors")
                {
                    var names = value.Split(',');
                    config.ErrorHandling = new ErrorHandling { CaptureErrors = true, ErrorOccurredVariable = names[0], ErrorMessageVariable = names[1] };
                    workflow[names[0]] = null;
                    workflow[names[1]] = null;
                }
                else if (name == "list")
                {
                    listId = value;
                }
                else if (name == "item")
                {
                    itemId = int.Parse(value);
                }
                else if (!parameters.ContainsKey(name))
                {
                    throw new ArgumentException("The action has no parameter " + name + ".");
                }
                else if (parameters[name].Variable != null)
                {
                    parameters[name].Variable = new NWWorkflowVariable { Name = name };
                    workflow[name] = value;
                }
                else
                {
                    parameters[name].PrimitiveValue.Value = value;
                }
            }

            var context = new ActivityContext { Configuration = config };
            output.WriteLine("ValidateConfig: {0}", adapter.ValidateConfig(context));
            foreach (var error in adapter.ValidationSummary.Errors)
            {
                output.WriteLine("validation error: {0}", error);
            }
            output.WriteLine("Summary: {0}", adapter.BuildSummary(context).Text);

            var variables = new WorkflowVariableCollection();
            variables.AddRange(workflow.Variables.Keys.Select(n => new NWWorkflowVariable { Name = n }));
            var web = SPContext.Current.Web;
            adapter.AddActivityToWorkflow(new PublishContext { Config = config, Variables = variables, ParentWorkflow = workflow, ParentActivity = workflow, Web = web });
            var activity = workflow.Activities.Last();
            output.WriteLine("Published {0} as {1}", registered.Name, activity.Name);

            var published = adapter.GetConfig(new RetrieveConfigContext { Activity = activity, Variables = variables });
            foreach (var parameter in published.Parameters)
            {
                output.WriteLine("  {0} = {1}", parameter.Name, parameter.Variable != null && !string.IsNullOrEmpty(parameter.Variable.Name)
                    ? "{WorkflowVariable:" + parameter.Variable.Name + "}" : parameter.PrimitiveValue == null ? "" : parameter.PrimitiveValue.Value);
            }

            workflow.__context = new WorkflowContext { Site = web.Site, Web = web, ListId = listId, ItemId = itemId, WorkflowInstanceId = workflow.WorkflowInstanceId };
            var services = new RuntimeServices(output);
            var execution = new ActivityExecutionContext(activity, services);
            var status = execution.Run();
            output.WriteLine(execution.Fault == null ? "Run: {0}" : "Run: faulted ({1}), handled: {0}", status, execution.Fault == null ? null : execution.Fault.Message);
            foreach (var variable in workflow.Variables)
            {
                output.WriteLine("{0} = {1}", variable.Key, variable.Value);
            }
            return workflow;
        }
    }
}
