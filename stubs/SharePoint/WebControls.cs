// Stand-in for SharePoint's page base classes, form controls, people picker and ribbon. The
// ribbon is shown as plain buttons that run each command through the page manager (SP.Ribbon.js).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Web.CommandUI
{
    public class Ribbon : WebControl
    {
        readonly HashSet<string> availableTabs = new HashSet<string>();

        public bool Minimized { get; set; }
        public bool CommandUIVisible { get; set; }
        public string InitialTabId { get; set; }

        public bool IsTabAvailable(string tabId)
        {
            return availableTabs.Contains(tabId);
        }

        /// <summary>
        /// The contextualGroupId argument is ignored here and the tab id is only added to a set,
        /// whereas SharePoint places the tab inside the named contextual group.
        /// </summary>
        public void MakeTabAvailable(string tabId, string contextualGroupId)
        {
            availableTabs.Add(tabId);
        }

        /// <summary>
        /// In this stub only ids in the available-tab set are removed, while SharePoint's TrimById
        /// hides any ribbon element with that id, such as a group or control.
        /// </summary>
        public void TrimById(string id)
        {
            availableTabs.Remove(id);
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
    }

    /// <summary>
    /// The body is empty, so pages derived from it get no permission checks, unlike SharePoint's
    /// LayoutsPageBase, which checks the current user's rights before the page runs.
    /// </summary>
    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
    }

    public class SPGridView : GridView
    {
    }

    public class ScriptLink : Control
    {
        /// <summary>Includes the script in the page; a bare name is looked up in the layouts folder.</summary>
        public static void RegisterScriptAfterUI(Page page, string name, bool localizable, bool defer)
        {
            var url = name.StartsWith("/") ? name : "/_layouts/15/" + name;
            page.ClientScript.RegisterClientScriptInclude(typeof(ScriptLink), name, url);
        }
    }

    /// <summary>A titled section of an input form; its inner markup becomes its child controls.</summary>
    [ParseChildren(false), PersistChildren(true)]
    public class InputFormSection : UserControl
    {
        public string Title { get; set; }
        public bool Collapsed { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute("data-collapsed", Collapsed ? "true" : "false");
            writer.RenderBeginTag(HtmlTextWriterTag.Fieldset);
            writer.RenderBeginTag(HtmlTextWriterTag.Legend);
            writer.WriteEncodedText(Title ?? "");
            writer.RenderEndTag();
            base.Render(writer);
            writer.RenderEndTag();
        }
    }

    /// <summary>One labelled field of an input form; its inner markup becomes its child controls.</summary>
    [ParseChildren(false), PersistChildren(true)]
    public class InputFormControl : UserControl
    {
        public string LabelText { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderBeginTag(HtmlTextWriterTag.Label);
            writer.WriteEncodedText(LabelText ?? "");
            writer.RenderEndTag();
            base.Render(writer);
            writer.RenderEndTag();
        }
    }

    public class InputFormCheckBox : CheckBox
    {
    }

    public class InputFormTextBox : TextBox
    {
    }

    public static class PeopleEditorEntityDataKeys
    {
        public const string AccountName = "AccountName";
        public const string PrincipalType = "PrincipalType";
    }

    public class PickerEntity
    {
        public PickerEntity()
        {
            EntityData = new Hashtable();
        }

        public string Key { get; set; }
        public Hashtable EntityData { get; set; }
    }

    /// <summary>A text box of logins separated by ';', each resolved to a user entity.</summary>
    public class PeopleEditor : TextBox
    {
        public void UpdateEntities(ArrayList entities)
        {
            Text = string.Join(";", entities.Cast<PickerEntity>().Select(e => e.Key));
        }

        /// <summary>
        /// Each non-empty login is taken as a resolved User with no directory lookup, unlike
        /// SharePoint's people picker, which resolves entries through its providers and can leave
        /// some unresolved.
        /// </summary>
        public ArrayList ResolvedEntities
        {
            get
            {
                var result = new ArrayList();
                foreach (var login in (Text ?? "").Split(';').Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    var entity = new PickerEntity { Key = login };
                    entity.EntityData[PeopleEditorEntityDataKeys.AccountName] = login;
                    entity.EntityData[PeopleEditorEntityDataKeys.PrincipalType] = "User";
                    result.Add(entity);
                }
                return result;
            }
        }
    }

    public interface IRibbonCommand
    {
        string Id { get; }
        string HandlerStatement { get; }
        string EnabledStatement { get; }
    }

    public class SPRibbonCommand : IRibbonCommand
    {
        public SPRibbonCommand(string id, string handlerStatement)
            : this(id, handlerStatement, "true")
        {
        }

        public SPRibbonCommand(string id, string handlerStatement, string enabledStatement)
        {
            Id = id;
            HandlerStatement = handlerStatement;
            EnabledStatement = enabledStatement;
        }

        public string Id { get; protected set; }
        public string HandlerStatement { get; protected set; }
        public string EnabledStatement { get; protected set; }
    }

    public class SPRibbonPostBackEvent
    {
        public string Id { get; set; }
    }

    /// <summary>A command whose handler posts {"id":"eventId"} back to its control; its page renders the post-back script.</summary>
    public class SPRibbonPostBackCommand : SPRibbonCommand
    {
        public SPRibbonPostBackCommand(string id, IPostBackEventHandler control, string eventId, object[] eventArguments, string enabledStatement)
            : base(id, null, enabledStatement)
        {
            var page = control as Page ?? ((Control)control).Page;
            var argument = "{\"id\":" + new JavaScriptSerializer().Serialize(eventId) + "}";
            HandlerStatement = page.ClientScript.GetPostBackEventReference((Control)control, argument);
        }

        public static SPRibbonPostBackEvent DeserializePostBackEvent(string eventArgument)
        {
            return new JavaScriptSerializer().Deserialize<SPRibbonPostBackEvent>(eventArgument);
        }
    }

    public class SPRibbon : Microsoft.Web.CommandUI.Ribbon
    {
        /// <summary>
        /// If the page has no ribbon, one is created and stored in Page.Items, so this never
        /// returns null, whereas SharePoint returns null when the page has no ribbon.
        /// </summary>
        public static SPRibbon GetCurrent(Page page)
        {
            var ribbon = page.Items[typeof(SPRibbon)] as SPRibbon;
            if (ribbon == null)
            {
                ribbon = new SPRibbon();
                page.Items[typeof(SPRibbon)] = ribbon;
            }
            return ribbon;
        }
    }

    /// <summary>Emits the ribbon's client functions and shows each command as a plain button.</summary>
    public class SPRibbonScriptManager
    {
        static string Quote(string s)
        {
            return HttpUtility.JavaScriptStringEncode(s ?? "", true);
        }

        public void RegisterGetCommandsFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            var ids = string.Join(",", commands.Select(c => Quote(c.Id)));
            page.ClientScript.RegisterClientScriptBlock(typeof(SPRibbonScriptManager), functionName,
                "function " + functionName + "(){return [" + ids + "];}", true);
        }

        public void RegisterCommandEnabledFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            var body = new StringBuilder("function " + functionName + "(commandId){switch(commandId){");
            foreach (var c in commands)
            {
                body.Append("case " + Quote(c.Id) + ": return (" + (string.IsNullOrEmpty(c.EnabledStatement) ? "true" : c.EnabledStatement) + ");");
            }
            body.Append("}return false;}");
            page.ClientScript.RegisterClientScriptBlock(typeof(SPRibbonScriptManager), functionName, body.ToString(), true);
        }

        public void RegisterHandleCommandFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            var body = new StringBuilder("function " + functionName + "(commandId){switch(commandId){");
            var buttons = new StringBuilder();
            foreach (var c in commands.Where(c => !string.IsNullOrEmpty(c.HandlerStatement)))
            {
                body.Append("case " + Quote(c.Id) + ": " + c.HandlerStatement + "; break;");
                buttons.Append("<input type=\"button\" class=\"ribbon-command\" disabled=\"disabled\" value=\"" + HttpUtility.HtmlAttributeEncode(c.Id) +
                    "\" onclick=\"" + HttpUtility.HtmlAttributeEncode("SP.Ribbon.PageManager.get_instance().executeRootCommand(" + Quote(c.Id) + ")") + "\" />");
            }
            body.Append("}}");
            page.ClientScript.RegisterClientScriptBlock(typeof(SPRibbonScriptManager), functionName, body.ToString(), true);
            page.ClientScript.RegisterClientScriptBlock(typeof(SPRibbonScriptManager), functionName + "Buttons", "<div class=\"ribbon\">" + buttons + "</div>", false);
        }
    }
}
