// Stand-in for SharePoint's site objects, security, utilities and workflow services. The current
// user is SP_USER; generic setup paths map into the hive folder SP_HIVE.
using System;
using System.Collections;
using System.IO;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Text,
        Note,
        Boolean,
        Number
    }

    public class SPUser
    {
        public string LoginName { get; internal set; }
    }

    public class SPList
    {
        public Guid ID { get; internal set; }
    }

    public class SPListItem
    {
        public SPList ParentList { get; internal set; }
        public int ID { get; internal set; }
    }

    public class SPListCollection
    {
        public SPList this[Guid id]
        {
            get { return new SPList { ID = id }; }
        }
    }

    public class SPSite
    {
        public Guid ID { get; internal set; }

        public SPWebApplication WebApplication
        {
            get { return SPWebApplication.Local; }
        }
    }

    public class SPWeb
    {
        public Guid ID { get; internal set; }
        public SPSite Site { get; internal set; }
        public SPUser CurrentUser { get; internal set; }

        public SPListCollection Lists
        {
            get { return new SPListCollection(); }
        }
    }

    public class SPContext
    {
        internal const string DefaultUser = "GALVATRO\\admin";
        static readonly Guid SiteId = new Guid("5b1e2a70-0f3c-4c43-9d31-8a0c4b6f2c03");
        static readonly Guid WebId = new Guid("5b1e2a70-0f3c-4c43-9d31-8a0c4b6f2c04");

        internal static string CurrentLogin
        {
            get { return Environment.GetEnvironmentVariable("SP_USER") ?? DefaultUser; }
        }

        public static SPContext Current
        {
            get
            {
                var site = new SPSite { ID = SiteId };
                return new SPContext { Site = site, Web = new SPWeb { ID = WebId, Site = site, CurrentUser = new SPUser { LoginName = CurrentLogin } } };
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// The delegate runs directly under the current identity. The real method runs it under the
        /// application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.Navigation
{
    public class SPNavigation
    {
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public enum SPRedirectFlags
    {
        Default = 0
    }

    public static class SPUtility
    {
        /// <summary>
        /// The version argument is ignored and the current hive path is used. The real method
        /// resolves the setup folder of the requested version.
        /// </summary>
        public static string GetVersionedGenericSetupPath(string path, int version)
        {
            return GetCurrentGenericSetupPath(path);
        }

        public static string GetCurrentGenericSetupPath(string path)
        {
            // Backslashes become forward slashes so that Windows-style setup paths combine with
            // the hive folder on any platform.
            return Path.Combine(FarmFolder.Hive, path.Replace('\\', '/'));
        }

        /// <summary>Answers the request with the message, as SharePoint's error page does.</summary>
        public static void TransferToErrorPage(string message)
        {
            var response = HttpContext.Current.Response;
            response.Clear();
            response.Write(HttpUtility.HtmlEncode(message));
            response.End();
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(url, true);
            return true;
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public enum SPWorkflowHistoryEventType
    {
        None,
        WorkflowStarted,
        WorkflowCompleted,
        WorkflowCancelled,
        WorkflowDeleted,
        TaskCreated,
        TaskCompleted,
        TaskModified,
        TaskRolledBack,
        TaskDeleted,
        WorkflowError,
        WorkflowComment
    }

    public class SPItemKey
    {
    }

    public interface ISharePointService
    {
        void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration, string outcome, string description, string otherData);
    }

    public interface IListItemService
    {
        void UpdateListItem(Guid id, Guid listId, int itemId, Hashtable itemProperties);
    }

    public interface ITaskService
    {
    }
}

namespace Microsoft.SharePoint.WorkflowActions
{
    public class WorkflowContext
    {
        public SPSite Site { get; set; }
        public SPWeb Web { get; set; }
        public string ListId { get; set; }
        public int ItemId { get; set; }
        public Guid WorkflowInstanceId { get; set; }

        public SPListItem GetListItem(SPList list, int itemId)
        {
            return new SPListItem { ParentList = list, ID = itemId };
        }
    }
}
