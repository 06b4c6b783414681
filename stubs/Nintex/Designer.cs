// Stand-in for Nintex Workflow's designer and runtime objects: action configurations and their
// parameters, labels, the workflow context, credentials and the layouts page base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Workflow.ComponentModel;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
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

    /// <summary>The running action's view of its workflow: the variables of the workflow it is part of.</summary>
    public class NWWorkflowContext
    {
        Activity activity;
        internal DateTime Started;

        public static NWWorkflowContext GetContext(WorkflowContext context, Activity activity)
        {
            return new NWWorkflowContext { activity = activity };
        }

        /// <summary>Replaces each {WorkflowVariable:name} token with that workflow variable's value.</summary>
        public string AddContextDataToString(string text, bool encode)
        {
            var root = activity;
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            // Only {WorkflowVariable:name} tokens are replaced and the encode argument is ignored
            // in this stub; the real method also resolves other kinds of inserted reference
            // tokens.
            return Regex.Replace(text ?? string.Empty, @"\{WorkflowVariable:([^}]+)\}",
                m => Convert.ToString(new ActivityBind(root.Name, m.Groups[1].Value).GetRuntimeValue(activity), CultureInfo.InvariantCulture));
        }
    }

    public static class CredentialValue
    {
        /// <summary>Plain credentials: the given user and password are the runtime ones.</summary>
        public static void DetermineRuntimeCredentials(string user, string password, ref string resolvedUser, ref string resolvedPassword, Guid webId, Guid siteId)
        {
            // webId and siteId are ignored in this stub, while the real method can resolve a
            // credential workflow constant into the stored user name and password.
            resolvedUser = user;
            resolvedPassword = password;
        }
    }
}

namespace Nintex.Workflow.Activities
{
    /// <summary>An action that records when it started and ended in the workflow history.</summary>
    public class ProgressTrackingActivity : Activity
    {
        protected void LogProgressStart(NWWorkflowContext context)
        {
            context.Started = DateTime.Now;
        }

        protected void LogProgressEnd(NWWorkflowContext context, ActivityExecutionContext executionContext)
        {
            var history = executionContext.GetService<ISharePointService>();
            history.LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowComment, -1, TimeSpan.Zero, "Progress",
                Name + " started at " + context.Started.ToString("s"), string.Empty);
            history.LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowComment, -1, DateTime.Now - context.Started, "Progress",
                Name + " ended at " + DateTime.Now.ToString("s"), string.Empty);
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

    /// <summary>Whether an action captures its errors, and the workflow variables that receive them.</summary>
    public class ErrorHandling
    {
        public bool CaptureErrors { get; set; }
        public string ErrorOccurredVariable { get; set; }
        public string ErrorMessageVariable { get; set; }

        public void AssignTo(Activity activity, DependencyProperty captureErrors, DependencyProperty errorOccurred, DependencyProperty errorMessage,
            WorkflowVariableCollection variables, Activity parentWorkflow)
        {
            activity.SetValue(captureErrors, CaptureErrors);
            if (CaptureErrors)
            {
                activity.SetBinding(errorOccurred, new ActivityBind(parentWorkflow.Name, ErrorOccurredVariable));
                activity.SetBinding(errorMessage, new ActivityBind(parentWorkflow.Name, ErrorMessageVariable));
            }
        }

        public static ErrorHandling BuildFrom(Activity activity, DependencyProperty captureErrors, DependencyProperty errorOccurred, DependencyProperty errorMessage,
            WorkflowVariableCollection variables)
        {
            var occurred = activity.GetBinding(errorOccurred);
            var message = activity.GetBinding(errorMessage);
            return new ErrorHandling
            {
                CaptureErrors = (bool)activity.GetValue(captureErrors),
                ErrorOccurredVariable = occurred == null ? null : occurred.Path,
                ErrorMessageVariable = message == null ? null : message.Path
            };
        }
    }

    /// <summary>Moves one configured parameter onto the activity's property and back: a bound workflow variable, else its value.</summary>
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

        bool IsBound
        {
            get { return Parameter.Variable != null && !string.IsNullOrEmpty(Parameter.Variable.Name); }
        }

        static object ConvertValue(string value, Type type)
        {
            if (type == typeof(object) || type == typeof(string))
            {
                return value;
            }
            if (string.IsNullOrEmpty(value))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public void AssignTo(Activity activity, DependencyProperty property, PublishContext context)
        {
            if (IsBound)
            {
                activity.SetBinding(property, new ActivityBind(context.ParentWorkflow.Name, Parameter.Variable.Name));
            }
            else if (Parameter.PrimitiveValue != null)
            {
                activity.SetValue(property, ConvertValue(Value, property.PropertyType));
            }
        }

        public void RetrieveValue(Activity activity, DependencyProperty property, Guid listId, WorkflowVariableCollection variables)
        {
            var bind = activity.GetBinding(property);
            if (bind != null)
            {
                Parameter.Variable = new NWWorkflowVariable { Name = bind.Path };
            }
            else if (Parameter.PrimitiveValue != null)
            {
                Parameter.PrimitiveValue.Value = Convert.ToString(activity.GetValue(property), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>True when a variable is bound or the value converts to the type.</summary>
        public bool Validate(Type type, ActivityContext context)
        {
            try
            {
                if (!IsBound)
                {
                    ConvertValue(Value, type);
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }
    }

    public class NWActionConfig
    {
        public NWActionConfig(GenericRenderingAction adapter)
        {
        }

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
