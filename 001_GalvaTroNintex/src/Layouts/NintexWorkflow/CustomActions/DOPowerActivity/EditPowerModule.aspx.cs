/*
 * Backs a dialog for creating, editing and deleting one power module held in PowerActivityStore. A
 * name query parameter switches to edit mode, which locks the name field and loads that module's
 * script. The ribbon is then built with Save, Cancel and PowerGui commands, plus Delete in edit
 * mode only. Save and Delete come back through RaisePostBackEvent, which rewrites the whole module
 * list in the store and persists it.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using GalvaTro.Nintex.PowerModules;
using GalvaTro.Nintex.Helper;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.Web.CommandUI;

namespace GalvaTro.Nintex.Layouts.NintexWorkflow.CustomActions.DOPowerActivity
{
    /// <summary>
    /// Implementing IPostBackEventHandler lets the ribbon's postbacks aimed at '__Page' reach
    /// RaisePostBackEvent.
    /// </summary>
    public class EditPowerModule : LayoutsPageBase, IPostBackEventHandler
    {
        private PowerActivityStore store;
        protected InputFormTextBox textBoxName;
        protected RequiredFieldValidator requiredFieldValidatorName;
        protected CustomValidator customValidatorName;
        protected HtmlTextArea ScriptContent;
        protected CustomValidator CustomValidatorScript;

        protected void Page_Load(object sender, EventArgs e)
        {
            store = PowerActivityStore.GetStore();

            if (!IsPostBack)
            {
                // A name in the request selects edit mode. The disabled textBoxName is what the
                // validator, the ribbon and the save path later read as edit mode.
                String powerModuleName = Request["name"];
                if (!string.IsNullOrEmpty(powerModuleName))
                {
                    textBoxName.Text = powerModuleName;
                    textBoxName.Enabled = false;
                    // The lookup result is used directly, so the name must match an existing
                    // module.
                    var content = PowerModuleHandler.GetPowerModuleByName(store, powerModuleName).PowerShellScript;
                    ScriptContent.Value = content;
                }
            }
            // Wired on every load because handlers are not kept across requests.
            customValidatorName.ServerValidate += customValidatorName_ServerValidate;
            InitializeRibbon();


        }
        void customValidatorName_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // Uniqueness is checked only for a new module; in edit mode the name is fixed and
            // already exists.
            if (textBoxName.Enabled)
            {
                args.IsValid = ! PowerModuleHandler.DoesPowerModuleAlreadyExist(store,textBoxName.Text);
            }
            else
            {
                args.IsValid = true;
            }
        }

        protected void CustomValidatorScript_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // Only an empty script fails; a script of whitespace passes.
            if (ScriptContent.Value != string.Empty)
            {
                args.IsValid = true;
            }
            else
            {
                args.IsValid = false;
            }
        }
        private void InitializeRibbon()
        {
            SPRibbon ribbon = SPRibbon.GetCurrent(Page);
            ribbon.Minimized = false;
            ribbon.CommandUIVisible = true;
            if (!ribbon.IsTabAvailable("Ribbon.PowerActivity.PowerModule.Edit"))
            {
                ribbon.MakeTabAvailable("Ribbon.PowerActivity.PowerModule.Edit", "true");
            }
            ribbon.InitialTabId = "Ribbon.PowerActivity.PowerModule.Edit";
            // TrimById removes the standard Read tab so that only the module tab shows.
            ribbon.TrimById("Ribbon.Read");
            ribbon.Enabled = true;

            ScriptLink.RegisterScriptAfterUI(Page, "SP.Runtime.js", false, true);
            ScriptLink.RegisterScriptAfterUI(Page, "SP.js", false, true);
            ScriptLink.RegisterScriptAfterUI(Page, "CUI.js", false, true);
            var nintexRibbonScriptManager = new PowerActivityRibbonScriptManager("/_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/");
            nintexRibbonScriptManager.RegisterInitializeFunction(
                    this,
                    "InitPageComponent",
                    "PowerActivityRibbon.js",
                    false,
                    "GalvaTro.Nintex.PowerActivity.Ribbon.RibbonAppPageComponent.initialize()");

            // all global commands in a list for later reference:
            List<IRibbonCommand> globalCommandsList = new List<IRibbonCommand>();
            globalCommandsList.Add(new SPRibbonCommand("Ribbon.PowerActivity.PowerModule.Edit", ""));
            globalCommandsList.Add(new SPRibbonCommand("Ribbon.PowerActivity.PowerModule.Edit.Actions", ""));
            // Delete is offered only in edit mode. Its client handler posts back to the page with
            // {"id":"Delete"}, which RaisePostBackEvent deserializes.
            if (!textBoxName.Enabled)
            {
                globalCommandsList.Add(new SPRibbonCommand("Ribbon.PowerActivity.PowerModule.Edit.Actions.Delete", "if(confirm('Delete PowerModule?')){ __doPostBack('__Page','{\"id\":\"Delete\"}')};", "true"));
            }
            globalCommandsList.Add(new SPRibbonPostBackCommand("Ribbon.PowerActivity.PowerModule.Edit.Actions.Save", this, "Save", null, "true"));
            globalCommandsList.Add(new SPRibbonCommand("Ribbon.PowerActivity.PowerModule.Edit.Actions.Cancel", "close(SP.UI.DialogResult.cancel,'cancel');"));
            globalCommandsList.Add(new SPRibbonCommand("Ribbon.PowerActivity.PowerModule.Edit.Editor", ""));
            // Enabled only when client script has set powerGui.
            globalCommandsList.Add(new SPRibbonCommand("Ribbon.PowerActivity.PowerModule.Edit.Editor.PowerGui", "startPowerGui()", "powerGui!=null"));


            // always create a SPRibbonScriptManager:
            SPRibbonScriptManager scriptManager = new SPRibbonScriptManager();

            // The same command list feeds all three ribbon callbacks, so a command left out of it
            // is neither listed, enabled nor handled.
            scriptManager.RegisterGetCommandsFunction(
                this,
                "getGlobalCommands",
                globalCommandsList);

            scriptManager.RegisterCommandEnabledFunction(
                this,
                "commandEnabled",
                globalCommandsList);

            scriptManager.RegisterHandleCommandFunction(
                this,
                "handleCommand",
                globalCommandsList);

        }

        public void RaisePostBackEvent(string eventArgument)
        {
            SPRibbonPostBackEvent postBackEvent = SPRibbonPostBackCommand.DeserializePostBackEvent(eventArgument);

            // Validation runs for every postback event, but only Save checks IsValid; Delete goes
            // ahead regardless.
            Page.Validate();
            if (postBackEvent.Id == "Save")
            {
                if (Page.IsValid)
                {
                    // In create mode a duplicate name already fails validation, so the else branch
                    // is reached in edit mode.
                    if (!PowerModuleHandler.DoesPowerModuleAlreadyExist(store, textBoxName.Text))
                    {
                        var pmList = PowerModuleHandler.GetAllPersistedPowerModules(store);
                        // A new module starts with VersionByDO 0 and IsOriginalByDO false.
                        pmList.Add(new PowerModule() { Name = textBoxName.Text, VersionByDO = 0, IsOriginalByDO = false, PowerShellScript = ScriptContent.Value });
                        store.PowerModuleObjects = pmList;
                    }
                    else
                    {
                        var pmList = PowerModuleHandler.GetAllPersistedPowerModules(store);
                        PowerModule pm = PowerModuleHandler.GetPowerModuleByName(pmList, textBoxName.Text);
                        // Saving an edit marks the module as no longer original.
                        pm.IsOriginalByDO = false;
                        pm.PowerShellScript = ScriptContent.Value;
                        // pm was changed in place inside pmList, and the whole list is assigned
                        // back to the store.
                        store.PowerModuleObjects = pmList;
                    }
                    this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "closeDialog", "saved();", true);
                }

            }
            if (postBackEvent.Id == "Delete")
            {
                var pmList = PowerModuleHandler.GetAllPersistedPowerModules(store);
                PowerModule pm = PowerModuleHandler.GetPowerModuleByName(pmList, textBoxName.Text);
                // Removes by reference the entry just fetched from the same list.
                pmList.Remove(pm);
                store.PowerModuleObjects = pmList;
                this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "closeDialog", "deleted();", true);

            }
            // Runs for every event, including a Save that failed validation and changed nothing.
            store.Update(true);
        }
    }
}
