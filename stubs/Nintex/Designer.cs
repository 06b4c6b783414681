// Stand-in for Nintex Workflow's designer and runtime objects: action configurations and their
// parameters, labels, the workflow context, credentials and the layouts page base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Workflow.ComponentModel;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WorkflowActions;
using Nintex.Workflow.Activities.Adapters;

namespace Nintex.Workflow
{
    public class PrimitiveValue
    {
        public string Value { get; set; }
        public string ValueType { get; set; }
    }

    public class NWWorkflowVariable
    {
        public string Name { get; set; }
    }

    public class WorkflowVariableCollection : List<NWWorkflowVariable>
    {
    }

    public class ActivityParameter
    {
        public string Name { get; set; }
        public NWWorkflowVariable Variable { get; set; }
        public PrimitiveValue PrimitiveValue { get; set; }
    }

    /// <summary>The labels of an action, kept in its activity's Description.</summary>
    public class ActivityFlags
    {
        public string TLabel { get; set; }

        public void AddLabelsFromConfig(NWActionConfig config)
        {
            TLabel = config.TLabel;
        }

        public void AssignTo(Activity activity)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(ActivityFlags)).Serialize(writer, this);
                activity.Description = writer.ToString();
            }
        }

        public static ActivityFlags Deserialize(string serialized)
        {
            using (var reader = new StringReader(serialized))
            {
                return (ActivityFlags)new XmlSerializer(typeof(ActivityFlags)).Deserialize(reader);
            }
        }
    }

    public class NWWorkflowContext
    {
        public static NWWorkflowContext GetContext(WorkflowContext context, Activity activity)
        {
            throw new NotImplementedException("The workflow context runs in issue 5.");
        }

        public string AddContextDataToString(string text, bool encode)
        {
            throw new NotImplementedException("The workflow context runs in issue 5.");
        }
    }

    public static class CredentialValue
    {
        /// <summary>Plain credentials: the given user and password are the runtime ones.</summary>
        public static void DetermineRuntimeCredentials(string user, string password, ref string resolvedUser, ref string resolvedPassword, Guid webId, Guid siteId)
        {
            resolvedUser = user;
            resolvedPassword = password;
        }
    }
}

namespace Nintex.Workflow.Activities
{
    public class ProgressTrackingActivity : Activity
    {
        protected void LogProgressStart(NWWorkflowContext context)
        {
            throw new NotImplementedException("Progress tracking runs in issue 5.");
        }

        protected void LogProgressEnd(NWWorkflowContext context, ActivityExecutionContext executionContext)
        {
            throw new NotImplementedException("Progress tracking runs in issue 5.");
        }
    }
}

namespace Nintex.Workflow.Activities.Adapters
{
    public enum ValidationSummaryErrorType
    {
        General,
        InvalidParameter,
        MissingParameter
    }

    public class ValidationSummary
    {
        public List<string> Errors { get; } = new List<string>();

        public void AddError(string message)
        {
            Errors.Add(message);
        }

        public void AddError(string parameterName, ValidationSummaryErrorType errorType)
        {
            Errors.Add(parameterName + ": " + errorType);
        }
    }

    public class ActionSummary
    {
        public ActionSummary(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class ErrorHandling
    {
        public void AssignTo(Activity activity, DependencyProperty captureErrors, DependencyProperty errorOccurred, DependencyProperty errorMessage,
            WorkflowVariableCollection variables, Activity parentWorkflow)
        {
            throw new NotImplementedException("Error handling runs in issue 5.");
        }

        public static ErrorHandling BuildFrom(Activity activity, DependencyProperty captureErrors, DependencyProperty errorOccurred, DependencyProperty errorMessage,
            WorkflowVariableCollection variables)
        {
            throw new NotImplementedException("Error handling runs in issue 5.");
        }
    }

    public class ActivityParameterHelper
    {
        public ActivityParameterHelper(ActivityParameter parameter)
        {
            Parameter = parameter;
        }

        public ActivityParameter Parameter { get; private set; }

        public string Value
        {
            get { return Parameter.PrimitiveValue == null ? null : Parameter.PrimitiveValue.Value; }
        }

        public void AssignTo(Activity activity, DependencyProperty property, PublishContext context)
        {
            throw new NotImplementedException("Publishing runs in issue 5.");
        }

        public void RetrieveValue(Activity activity, DependencyProperty property, Guid listId, WorkflowVariableCollection variables)
        {
            throw new NotImplementedException("Publishing runs in issue 5.");
        }

        public bool Validate(Type type, ActivityContext context)
        {
            throw new NotImplementedException("Validation runs in issue 5.");
        }
    }

    public class NWActionConfig
    {
        public NWActionConfig(GenericRenderingAction adapter)
        {
            Adapter = adapter;
        }

        public GenericRenderingAction Adapter { get; private set; }
        public ActivityParameter[] Parameters { get; set; }
        public ErrorHandling ErrorHandling { get; set; }
        public string TLabel { get; set; }
        public bool IsValid { get; set; }

        public Dictionary<string, ActivityParameterHelper> GetParameterHelpers()
        {
            return Parameters.Where(p => p != null).ToDictionary(p => p.Name, p => new ActivityParameterHelper(p));
        }
    }

    public class GetDefaultConfigContext
    {
    }

    public class RetrieveConfigContext : GetDefaultConfigContext
    {
        public Activity Activity { get; set; }
        public Guid ListId { get; set; }
        public WorkflowVariableCollection Variables { get; set; }
    }

    public class ActivityContext
    {
        public NWActionConfig Configuration { get; set; }
    }

    public class ImportContext
    {
    }

    public class PublishContext
    {
        public NWActionConfig Config { get; set; }
        public WorkflowVariableCollection Variables { get; set; }
        public CompositeActivity ParentWorkflow { get; set; }
        public CompositeActivity ParentActivity { get; set; }
        public Microsoft.SharePoint.SPWeb Web { get; set; }
    }

    public abstract class GenericRenderingAction
    {
        protected ValidationSummary validationSummary = new ValidationSummary();

        public ValidationSummary ValidationSummary
        {
            get { return validationSummary; }
        }

        public abstract NWActionConfig GetDefaultConfig(GetDefaultConfigContext context);
        public abstract NWActionConfig GetConfig(RetrieveConfigContext context);
        public abstract bool ValidateConfig(ActivityContext context);
        public abstract CompositeActivity AddActivityToWorkflow(PublishContext context);
        public abstract ActionSummary BuildSummary(ActivityContext context);

        public virtual void OnImport(NWActionConfig activityConfig, ImportContext importContext)
        {
        }
    }
}

namespace Nintex.Workflow.Activities.Adapters.Serialization
{
    public class ActionConfigSerializer
    {
    }
}

namespace Nintex.Workflow.ApplicationPages
{
    public static class ScriptFiles
    {
        public static void RegisterActivityId(Page page, string activityId)
        {
            page.ClientScript.RegisterClientScriptBlock(typeof(ScriptFiles), "activityId",
                "var activityId=" + HttpUtility.JavaScriptStringEncode(activityId, true) + ";", true);
        }
    }
}

namespace Nintex.Workflow.ServerControls
{
    public class NintexLayoutsBase : LayoutsPageBase
    {
    }
}

namespace Nintex.Workflow.ServerControls.Dialogs
{
    public class DialogBase
    {
    }
}
