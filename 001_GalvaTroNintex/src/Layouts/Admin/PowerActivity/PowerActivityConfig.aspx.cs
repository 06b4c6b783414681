/*
 * Serves a farm-administrator settings page for PowerActivity. It loads the shared
 * PowerActivityStore on every request, fills the impersonation, designer and version fields on the
 * first load, and writes them back on save. The import buttons install new or changed power
 * modules through PowerModuleHandler, and a separate upload stores a signing key. Every handler
 * that changes data works on the store fetched in Page_Load and persists it with Update(true), so
 * Page_Load must run before any click handler. A static page method lets client script re-read the
 * module names after an import.
 */
using System;
using System.Drawing;
using System.Web.Services;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.PowerModules;
using GalvaTro.ProductLicensing.Validator.BusinessLogic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using SPContext = Microsoft.SharePoint.SPContext;

namespace GalvaTro.Nintex.Layouts.Admin.PowerActivity
{
    /// <summary>
    /// OnInit limits access: a non-administrator gets a SecurityException before any control or
    /// store is touched.
    /// </summary>
    public class PowerActivityConfig : LayoutsPageBase
    {
        /// <summary>
        /// Page_Load fetches this again on each request, and all event handlers of that request
        /// share it, so each handler assumes it is already set.
        /// </summary>
        private PowerActivityStore _store;
        protected InputFormSection InputFormSectionPowerModules;
        protected Label LabelMessage;
        protected Label LabelErrorMessage;
        protected Label LbProductVersion;
        protected InputFormCheckBox CheckBoxImpersonateAsSystem;
        protected UserControl InputFormControlUserName;
        protected InputFormTextBox TextBoxUserName;
        protected RequiredFieldValidator RequiredFieldValidatorTextBoxUserName;
        protected UserControl InputFormControlPassword;
        protected TextBox TextBoxPassword;
        protected RequiredFieldValidator RequiredFieldValidatorTextBoxPassword;
        protected CustomValidator CustomValidatorUserPasswordCorrect;
        protected InputFormCheckBox CheckBoxImpersonatingInActivity;
        protected PeopleEditor peopleEditorDesigners;
        protected Button btnImportModules;
        protected Button btnImportModulesModified;
        protected UserControl InputFormSectionSigningKey;
        protected FileUpload fileUploadSigningKey;
        protected Button buttonImportSigningKey;
        protected Label labelImportSigningKey;
        protected Button ButtonSaveConfiguration;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Client script toggles the username and password inputs when the system-impersonation
            // box is clicked.
            CheckBoxImpersonateAsSystem.Attributes.Add("onclick", "EnableControls();");
            InputFormSectionPowerModules.Collapsed = true ;
            _store = PowerActivityStore.GetStore();

            // Stored values are copied into the controls only on the first GET; on a postback the
            // posted values are kept so that they can be saved.
            if (!IsPostBack)
            {
                CheckBoxImpersonateAsSystem.Checked = _store.ImpersonateAsSystem;
                CheckBoxImpersonatingInActivity.Checked = _store.AllowOverrideImpersonationUser;
                TextBoxUserName.Text = _store.ImpersonationUser;
                // A password TextBox does not render its Text, so the stored value goes into the
                // value attribute. After a save this is the encrypted value, which
                // SaveConfigurationClicked then treats as unchanged.
                TextBoxPassword.Attributes["value"] = _store.ImpersonationPassword;
                LbProductVersion.Text = GetProductVersion();

                var powerModuleHandler = new PowerModuleHandler();
                var newModules = powerModuleHandler.GetNewAvailableModules(_store.PowerModuleObjects);
                // Import stays disabled when PowerModuleHandler reports no new modules beyond
                // those already in the store.
                if (newModules.Count > 0)
                {
                    btnImportModules.Enabled = true;
                    var modifiedModules = powerModuleHandler.GetUpdatesOfModifiedPowerModules(_store);
                    // The button is swapped only when every available module is a modified one.
                    // For example, 2 new and 2 modified shows the modified-module button, while 2
                    // new and 1 modified leaves the plain import button enabled.
                    if (modifiedModules.Count == newModules.Count)
                    {
                        UpdateImportModulesButtonForModifiedModules(modifiedModules);
                    }
                }
                else
                {
                    btnImportModules.Enabled = false;
                }
            }
            
            // Designers are stored keyed by account name, so each key is turned back into a
            // PickerEntity to pre-fill the people picker.
            if (!IsPostBack && _store.PowerActivityDesigners != null && _store.PowerActivityDesigners.Count > 0)
            {
                var selectedEntities = new ArrayList();
                foreach (string userName in _store.PowerActivityDesigners.Keys)
                {
                    var pickerEntity = new PickerEntity();
                    pickerEntity.Key = userName;
                    selectedEntities.Add(pickerEntity);
                    peopleEditorDesigners.UpdateEntities(selectedEntities);
                }
            }
            // Username and password checks apply only when the page is not impersonating as
            // system. This runs on every request, so a posted checkbox change takes effect before
            // Validate.
            CustomValidatorUserPasswordCorrect.Enabled = !(CheckBoxImpersonateAsSystem.Checked);
            RequiredFieldValidatorTextBoxUserName.Enabled = !(CheckBoxImpersonateAsSystem.Checked);
            RequiredFieldValidatorTextBoxPassword.Enabled = !(CheckBoxImpersonateAsSystem.Checked);
            // The handler is wired on every load because dynamically added handlers are not kept
            // across requests. Postback click events are raised after Page_Load, so this is in
            // time.
            buttonImportSigningKey.Click += buttonImportSigningKey_Click;
            labelImportSigningKey.Text = "";
        }

        void buttonImportSigningKey_Click(object sender, EventArgs e)
        {
            try
            {
                // A missing or empty upload gives the red message and leaves the stored key as it
                // is.
                if (fileUploadSigningKey.FileBytes!= null && fileUploadSigningKey.FileBytes.Length >0)
                {
                    // The raw uploaded bytes are kept as the key without parsing, and the message
                    // of any exception from saving them is shown.
                    _store.SigningKey = fileUploadSigningKey.FileBytes;
                    _store.Update(true);
                    labelImportSigningKey.Text = "Signing key has been successfully imported.";
                    labelImportSigningKey.ForeColor = Color.Green;
                }
                else
                {
                    labelImportSigningKey.Text = "Not a valid file!";
                    labelImportSigningKey.ForeColor = Color.Red;
                }
                    
            } catch (Exception ex)
            {
                labelImportSigningKey.Text = ex.Message;
                labelImportSigningKey.ForeColor= Color.Red;
            }
        } 

        protected void SaveConfigurationClicked(object sender, EventArgs e)
        {
            // Validate runs every enabled validator, including the credential check that OnInit
            // attached.
            Validate();
            if (Page.IsValid)
            {
                _store.ImpersonateAsSystem = CheckBoxImpersonateAsSystem.Checked;
                _store.AllowOverrideImpersonationUser = CheckBoxImpersonatingInActivity.Checked;
                _store.ImpersonationUser = TextBoxUserName.Text;
                StorePowerActivityDesigners();
                // A new, non-empty password is encrypted. When the box still holds the stored
                // value that Page_Load rendered, or is empty, that value is written back as it is,
                // so an encrypted password is not encrypted twice.
                if (_store.ImpersonationPassword != TextBoxPassword.Text && !String.IsNullOrEmpty(TextBoxPassword.Text))
                {
                    _store.ImpersonationPassword = PowerActivityUtility.EncryptString(TextBoxPassword.Text);
                }
                else
                {
                    _store.ImpersonationPassword = TextBoxPassword.Text;
                }
                _store.Update(true);
                // After persisting, the browser is sent to the site root.
                SPUtility.Redirect("/", SPRedirectFlags.Default, Context);
            }
        }

        private void CustomValidatorUserPasswordCorrect_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // Credentials are checked through PowerActivityUtility.ValidateUser only when both
            // fields are filled and system impersonation is off. Otherwise args keeps its default,
            // and the required-field validators report the empty fields.
            if (!(CheckBoxImpersonateAsSystem.Checked) && !String.IsNullOrEmpty(TextBoxUserName.Text) && !String.IsNullOrEmpty(TextBoxPassword.Text))
            {
                string errorMessage;
                args.IsValid = PowerActivityUtility.ValidateUser(TextBoxUserName.Text, TextBoxPassword.Text,out errorMessage);
                CustomValidatorUserPasswordCorrect.ErrorMessage = errorMessage;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            // The check comes before base.OnInit, so no child control initialises for a
            // non-administrator.
            if (!SPFarm.Local.CurrentUserIsAdministrator())
                throw new System.Security.SecurityException(
                    PowerActivityConstants.AccessDeniedMessage);
            // Page methods must be enabled for client script to call GetPowerModules.
            ScriptManager.GetCurrent(this).EnablePageMethods = true;
            CustomValidatorUserPasswordCorrect.ServerValidate += CustomValidatorUserPasswordCorrect_ServerValidate;
            base.OnInit(e);
        }

        /// <summary>
        /// Both license properties query LicenseManager for PowerActivityConstants.FeatureId on
        /// every access; nothing here caches the result.
        /// </summary>
        public bool IsTrial
        {
            get
            {
                return LicenseManager.IsFeatureTrial(PowerActivityConstants.FeatureId);
            }
        }
        
        public bool IsLicenseValid
        {
            get
            {
                return LicenseManager.ValidateFeatureLicense(PowerActivityConstants.FeatureId,false);
            }
        }

        protected void btnImportModules_Click(object sender, EventArgs e)
        {
            var newPowerModuleHandler = new PowerModuleHandler();
            // InstallNewPowerModules returns whether modified modules remain, which decides
            // whether the modified-module button replaces the import button.
            var enableBtnForModifiedModules = newPowerModuleHandler.InstallNewPowerModules(_store);
            // Emits a client call to getPowerModules so the page re-reads its module list after
            // the install.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "reloadPowerModules", "getPowerModules()", true);
            if (enableBtnForModifiedModules) 
            {
                UpdateImportModulesButtonForModifiedModules(newPowerModuleHandler.GetUpdatesOfModifiedPowerModules(_store));
            }
            else
            {
                btnImportModules.Enabled = false;
            }
        }

        protected void btnImportModulesModified_Click(object sender, EventArgs e)
        {
            var powerModuleHandler = new PowerModuleHandler();
            powerModuleHandler.InstallModifiedPowerModules(_store);
            btnImportModulesModified.Enabled = false;
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "reloadPowerModules", "getPowerModules()", true);
        }

        /// <summary>
        /// This method is static and has no page state. It reads a fresh store and returns the
        /// module names sorted by name for client script.
        /// </summary>
        [WebMethod]
        public static string[] GetPowerModules()
        {
            var powerModuleList = PowerActivityStore.GetStore().PowerModuleObjects;
            var powerModuleNamesForAddingToList = new List<string>();
            foreach (var pm in powerModuleList.OrderBy(pm => pm.Name))
            {
                powerModuleNamesForAddingToList.Add(pm.Name);
            }
            return powerModuleNamesForAddingToList.ToArray();
        }

        private void StorePowerActivityDesigners()
        {
            // The list is cleared and then rebuilt so that designers removed from the picker are
            // dropped. Keys are account names and values are principal types, matching the keys
            // Page_Load turns back into picker entries.
            _store.PowerActivityDesigners.Clear();
            foreach (var entity in peopleEditorDesigners.ResolvedEntities)
            {
                PickerEntity val = entity as PickerEntity;
                _store.PowerActivityDesigners.Add(val.EntityData[PeopleEditorEntityDataKeys.AccountName].ToString(), val.EntityData[PeopleEditorEntityDataKeys.PrincipalType].ToString());
            }
        }

        /// <summary>
        /// Hides the plain import button and attaches a browser confirm that lists the module
        /// names. It expects at least one module; Page_Load calls it only when the count is above
        /// zero.
        /// </summary>
        private void UpdateImportModulesButtonForModifiedModules(List<PowerModule> updatesForModifiedModules)
        {
            btnImportModules.Visible = false;
            btnImportModulesModified.Visible = true;
            btnImportModulesModified.Enabled = true;
            StringBuilder updates = new StringBuilder();
            updates.Append("['");
            foreach (var pm in updatesForModifiedModules)
            {
                updates.Append(pm.Name).Append("', '");
            }
            // Trims the trailing separator. For A and B the builder holds "['A', 'B', '", removing
            // three characters from Length-4 drops "', ", and the appended bracket gives "['A',
            // 'B']".
            updates.Remove(updates.Length - 4, 3).Append("]");
            btnImportModulesModified.OnClientClick = "return confirm(getConfirmationToUpdateModifiedPowerModulesString(" + updates.ToString() + "))";

        }

        private string GetProductVersion()
        {
            // Looks for the feature among those activated on the current web application; when it
            // is not activated, an empty string is shown.
            var feature = SPContext.Current.Site.WebApplication.Features.FirstOrDefault(f => f.DefinitionId == PowerActivityConstants.FeatureId);

            if (feature != null)
            {
                return feature.Definition.Version.ToString();
            }
            else
            {
                return String.Empty;
            }
        }
    }
}
