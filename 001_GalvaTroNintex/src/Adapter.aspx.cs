/*
 * Prepares the configuration dialog for the PowerShell workflow action. OnInit checks the feature
 * licence and the user's design rights. A failed licence sends the request to the error page, and
 * missing rights hide the ribbon. Otherwise it emits the impersonationAllowed client variable,
 * enables page methods and registers the ribbon page component and command functions. Client
 * script can then call ValidateUser.
 */
#region

using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.UI;
using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.Layouts.NintexWorkflow.CustomActions.DOPowerActivity;
using GalvaTro.ProductLicensing.Validator.BusinessLogic;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Nintex.Workflow.ApplicationPages;

#endregion

namespace GalvaTro.Nintex {
    public class PowerActivityAdapterDialog : global::Nintex.Workflow.ServerControls.NintexLayoutsBase {
        /// <summary>
        /// Set in OnInit and read by IsDesigner; it stays false if read before OnInit runs.
        /// </summary>
        private bool _hasDesignRights;
        private bool _isLicenseValid;

        protected override void OnInit(EventArgs e) {
            _isLicenseValid = LicenseManager.ValidateFeatureLicense(PowerActivityConstants.FeatureId, false);
            _hasDesignRights = PowerActivityUtility.EnsureDesignRight();

            // The licence check comes first: an invalid licence goes to the error page even when
            // design rights are present, and only the exception's message text is passed on.
            if(!_isLicenseValid) {
                SPUtility.TransferToErrorPage(new Exception(
                        "The GalvaTro 4 PowerShell licence is not valid")
                    .Message);
                return;
            }
            // Without design rights the ribbon is hidden, and the early return skips every
            // registration below, including base.OnInit.
            if(!_hasDesignRights) {
                SPRibbon.GetCurrent(this)
                    .Visible = false;
                return;
            }
            ScriptFiles.RegisterActivityId(Page, "PowerAction");
            // Both branches register under the same key and type, so client script always finds
            // impersonationAllowed defined as either true or false.
            if(PowerActivityStore.GetStore()
                .AllowOverrideImpersonationUser) {
                ScriptManager.RegisterClientScriptBlock(Page, typeof(PowerActivityAdapterDialog),
                    "impersonationAllowed",
                    "var impersonationAllowed=true;", true);
            }
            else {
                ScriptManager.RegisterClientScriptBlock(Page, typeof(PowerActivityAdapterDialog),
                    "impersonationAllowed",
                    "var impersonationAllowed=false;", true);
            }
            // Page methods must be on for client script to reach the static ValidateUser web
            // method.
            ScriptManager.GetCurrent(Page)
                .EnablePageMethods = true;
            var scriptManager =
                new PowerActivityRibbonScriptManager("/_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/");
            scriptManager.RegisterInitializeFunction(this, "InitPageComponent", "PowerActivityRibbon.js", false,
                "GalvaTro.Nintex.PowerActivity.Ribbon.RibbonAppPageComponent.initialize()");

            var globalCommands = new List<IRibbonCommand>();
            var ribbonScriptManager = new SPRibbonScriptManager();

            ribbonScriptManager.RegisterGetCommandsFunction(this, "getGlobalCommands", globalCommands);
            ribbonScriptManager.RegisterCommandEnabledFunction(this, "commandEnabled", globalCommands);
            ribbonScriptManager.RegisterHandleCommandFunction(this, "handleCommand", globalCommands);
            base.OnInit(e);
        }


        #region Helpers

        public bool IsTrial {
            get { return LicenseManager.IsFeatureTrial(PowerActivityConstants.FeatureId); }
        }

        public bool IsDesigner {
            get { return _hasDesignRights; }
        }

        [WebMethod]
        public static string ValidateUser(string userName, string password) {
            var message = "";
            // The out value replaces the empty default, and a null message comes back as an empty
            // string.
            PowerActivityUtility.ValidateUser(userName, password, out message);
            return message ?? "";
        }

        #endregion
    }
}
