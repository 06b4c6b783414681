// Stand-in for Workflow Foundation 3: dependency properties whose bindings resolve through the
// parent workflow, composite activities, and an execution context that runs one activity.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus
    {
        Initialized,
        Executing,
        Canceling,
        Closed,
        Compensating,
        Faulting
    }

    public sealed class DependencyProperty
    {
        DependencyProperty(string name, Type propertyType)
        {
            Name = name;
            PropertyType = propertyType;
        }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }

        /// <summary>
        /// ownerType is ignored and nothing is registered, so registering the same name twice gives
        /// two distinct properties without the error Workflow Foundation raises.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty(name, propertyType);
        }

        internal object DefaultValue
        {
            get { return PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null; }
        }
    }

    /// <summary>Names a member of another activity: a field or property, else a string indexer.</summary>
    public class ActivityBind
    {
        public ActivityBind(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; set; }
        public string Path { get; set; }

        Activity Target(Activity from)
        {
            var root = from;
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            var target = root.Name == Name ? root : root.Descendants().FirstOrDefault(a => a.Name == Name);
            if (target == null)
            {
                throw new InvalidOperationException("Activity '" + Name + "' of the binding is not in the workflow.");
            }
            return target;
        }

        /// <summary>
        /// Path is taken as a single member name, with a string indexer as fallback, whereas
        /// Workflow Foundation accepts a dotted member path.
        /// </summary>
        public object GetRuntimeValue(Activity activity)
        {
            var target = Target(activity);
            var member = Member(target);
            if (member is FieldInfo)
            {
                return ((FieldInfo)member).GetValue(target);
            }
            if (member is PropertyInfo)
            {
                return ((PropertyInfo)member).GetValue(target, null);
            }
            return Indexer(target).GetValue(target, new object[] { Path });
        }

        public void SetRuntimeValue(Activity activity, object value)
        {
            var target = Target(activity);
            var member = Member(target);
            if (member is FieldInfo)
            {
                ((FieldInfo)member).SetValue(target, value);
            }
            else if (member is PropertyInfo)
            {
                ((PropertyInfo)member).SetValue(target, value, null);
            }
            else
            {
                Indexer(target).SetValue(target, value, new object[] { Path });
            }
        }

        MemberInfo Member(Activity target)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return (MemberInfo)target.GetType().GetField(Path, flags) ?? target.GetType().GetProperty(Path, flags);
        }

        static PropertyInfo Indexer(Activity target)
        {
            var indexer = target.GetType().GetProperties().FirstOrDefault(p =>
                p.GetIndexParameters().Select(i => i.ParameterType).SequenceEqual(new[] { typeof(string) }));
            if (indexer == null)
            {
                throw new InvalidOperationException("Activity '" + target.Name + "' has no member of that name.");
            }
            return indexer;
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        readonly Dictionary<DependencyProperty, ActivityBind> bindings = new Dictionary<DependencyProperty, ActivityBind>();

        public object GetValue(DependencyProperty dependencyProperty)
        {
            ActivityBind bind;
            if (bindings.TryGetValue(dependencyProperty, out bind))
            {
                return bind.GetRuntimeValue((Activity)this);
            }
            object value;
            return values.TryGetValue(dependencyProperty, out value) ? value : dependencyProperty.DefaultValue;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            ActivityBind bind;
            if (bindings.TryGetValue(dependencyProperty, out bind))
            {
                bind.SetRuntimeValue((Activity)this, value);
                return;
            }
            values[dependencyProperty] = value;
        }

        public void SetBinding(DependencyProperty dependencyProperty, ActivityBind bind)
        {
            bindings[dependencyProperty] = bind;
        }

        public ActivityBind GetBinding(DependencyProperty dependencyProperty)
        {
            ActivityBind bind;
            return bindings.TryGetValue(dependencyProperty, out bind) ? bind : null;
        }
    }

    public class Activity : DependencyObject
    {
        Guid workflowInstanceId;

        public Activity()
        {
            Name = GetType().Name + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public CompositeActivity Parent { get; internal set; }

        public Guid WorkflowInstanceId
        {
            get { return Parent != null ? Parent.WorkflowInstanceId : workflowInstanceId; }
            set { workflowInstanceId = value; }
        }

        internal IEnumerable<Activity> Descendants()
        {
            var composite = this as CompositeActivity;
            if (composite == null)
            {
                yield break;
            }
            foreach (var child in composite.Activities)
            {
                yield return child;
                foreach (var grandChild in child.Descendants())
                {
                    yield return grandChild;
                }
            }
        }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }

        protected internal virtual ActivityExecutionStatus HandleFault(ActivityExecutionContext executionContext, Exception exception)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    public class ActivityCollection : Collection<Activity>
    {
        readonly CompositeActivity owner;

        internal ActivityCollection(CompositeActivity owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class CompositeActivity : Activity
    {
        public CompositeActivity()
        {
            Activities = new ActivityCollection(this);
        }

        public ActivityCollection Activities { get; private set; }
    }

    /// <summary>Offers the runtime's services to an activity and runs it as the runtime does.</summary>
    public class ActivityExecutionContext : IServiceProvider
    {
        readonly object[] services;

        public ActivityExecutionContext(Activity activity, params object[] services)
        {
            Activity = activity;
            this.services = services;
        }

        public Activity Activity { get; private set; }

        /// <summary>The exception Execute threw, handed to HandleFault; null when it ran through.</summary>
        public Exception Fault { get; private set; }

        public object GetService(Type serviceType)
        {
            return services.FirstOrDefault(serviceType.IsInstanceOfType);
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        /// <summary>Executes the activity; when it throws, hands the exception to its HandleFault.</summary>
        public ActivityExecutionStatus Run()
        {
            try
            {
                return Activity.Execute(this);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                Fault = ex;
                return Activity.HandleFault(this, ex);
            }
        }
    }
}

namespace System.Workflow.ComponentModel.Compiler
{
    public enum ValidationOption
    {
        None,
        Optional,
        Required
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValidationOptionAttribute : Attribute
    {
        public ValidationOptionAttribute(ValidationOption validationOption)
        {
            ValidationOption = validationOption;
        }

        public ValidationOption ValidationOption { get; private set; }
    }
}

namespace System.Workflow.Activities
{
    /// <summary>
    /// Execute is not overridden, so in this stub a sequence closes at once without running its
    /// child activities, while Workflow Foundation's SequenceActivity runs them one after another.
    /// </summary>
    public class SequenceActivity : System.Workflow.ComponentModel.CompositeActivity
    {
    }
}
