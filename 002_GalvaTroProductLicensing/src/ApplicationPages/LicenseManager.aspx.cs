/*
 * Two SharePoint layouts pages for managing licenses held in the farm's LicenseStore.
 * LicenseManager lists every stored license in a grid, adds an uploaded license file, and deletes
 * a license on a DeleteLicense row command, then rebinds the grid after each change.
 * LicenseDetails reads a license name from the query string and shows that license's fields
 * HTML-encoded, along with a valid/invalid image. When the license fails, it validates again in
 * recording mode to show the message left in HelperMsoCaf.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using GalvaTro.ProductLicensing.Validator.BusinessLogic;

namespace GalvaTro.ProductLicensing.ApplicationPages
{
    using System.Collections.Generic;

    public class LicenseManager : LayoutsPageBase
    {
        /// <summary>
        /// ASP.NET assigns these controls from the page markup by matching each field name to a
        /// control ID.
        /// </summary>
        protected ScriptLink ScriptLink1;
        protected SPGridView spGridViewLicenses;
        protected FileUpload fileUploadLicense;
        protected Button buttonUpload;

        /// <summary>
        /// Initializes the page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Page_Load runs on every request, postbacks included, so the handler is attached
            // before Click is raised later in the life cycle. UpdateGridBinding also fills
            // licenseStore, which the upload and delete handlers then use without a null check.
            buttonUpload.Click += this.buttonUpload_Click;
            this.UpdateGridBinding();
        }

        /// <summary>
        /// UpdateGridBinding creates this lazily, and it lasts for one request only because the
        /// page object is rebuilt each time.
        /// </summary>
        private GalvaTro.ProductLicensing.Validator.BusinessLogic.LicenseStore licenseStore = null;

        ///// <summary>
        ///// sets up the grid for displaying the license files
        ///// </summary>
        private void UpdateGridBinding()
        {
            if (this.licenseStore == null)
            {
                this.licenseStore = GalvaTro.ProductLicensing.Validator.BusinessLogic.LicenseStore.GetStore();
            }
            // GetAllLicenses deserializes each stored binary license anew, so the grid shows the
            // store object's current dictionary contents.
            spGridViewLicenses.DataSource = this.licenseStore.GetAllLicenses();
            spGridViewLicenses.DataBind();
        }

        /// <summary>
        /// Handles uploading a license
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonUpload_Click(object sender, EventArgs e)
        {
            if (fileUploadLicense.HasFile)
            {
                try
                {
                    // AddLicense replaces any entry with the same LicenseName and persists the
                    // store. The grid was already bound in Page_Load, so rebinding here makes the
                    // new entry appear in this same response.
                    licenseStore.AddLicense(fileUploadLicense.FileBytes);
                    this.UpdateGridBinding();
                }
                catch
                {
                    throw;
                }
            }
        }



        /// <summary>
        /// returns the url for an validation image based on true/false parameter
        /// </summary>
        /// <param name="isValid"></param>
        /// <returns></returns>
        protected string GetValidationStateImageUrl(bool isValid)
        {
            if (isValid)
            {
                return "~/_layouts/15/Images/GalvaTro.ProductLicensing/valid.png";
            }
            return "~/_layouts/15/Images/GalvaTro.ProductLicensing/invalid.png";
        }

        /// <summary>
        /// Handles Deleting a license
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void OnRowCommand(object sender, GridViewCommandEventArgs e)
        {
            // The command argument is treated as the license name, which is the key AddLicense
            // stored it under. DeleteLicense ignores a name that is not in the store.
            if (e.CommandName == "DeleteLicense")
            {
                licenseStore.DeleteLicense(e.CommandArgument.ToString());
                this.UpdateGridBinding();
            }
        }
    }

    public class LicenseDetails : LayoutsPageBase
    {
        private const string LicenseNameQueryStringParameter = "licenseName";
        private string licenseName;

        protected Label labelProductNameInfo;
        protected Label labelLicenseId;
        protected Label labelProductName;
        protected Label labelProductVersion;
        protected Label labelLicenseType;
        protected Label labelExpiresAt;
        protected Label labelIssuedTo;
        protected Label labelIssuedAt;
        protected Label labelIssuedBy;
        protected BulletedList listLicensedMachines;
        protected System.Web.UI.WebControls.Image ImageIsValid;
        protected Label labelIsValid;
        protected Label labelValidationError;

        /// <summary>
        /// Initializes the page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // This must run first: it throws ArgumentException for a missing or empty licenseName,
            // and GetLicense needs that name as its dictionary key.
            this.LoadParameters();

            var licenseStore = GalvaTro.ProductLicensing.Validator.BusinessLogic.LicenseStore.GetStore();
            var license = licenseStore.GetLicense(this.licenseName);

            // GetLicense returns null when the name is not a key in the store, and that case
            // becomes a FileNotFoundException here.
            if (license == null)
            {
                throw new System.IO.FileNotFoundException("License File not found");
            }

            // This is a silent check: Validate(false) catches every failure and returns false
            // without setting HelperMsoCaf's message.
            var isValid = license.Validate(false);

            labelExpiresAt.Text = license.ExpiresAt.ToString();
            labelProductNameInfo.Text = HttpUtility.HtmlEncode(license.ProductName);
            labelIssuedAt.Text = license.IssuedAt.ToString();
            labelIssuedBy.Text = HttpUtility.HtmlEncode(license.IssuedBy);
            labelIssuedTo.Text = HttpUtility.HtmlEncode(license.IssuedTo);
            labelIsValid.Text = isValid ? "(valid)" : "(invalid)";
            ImageIsValid.ImageUrl = this.GetValidationStateImageUrl(isValid);
            labelLicenseId.Text = HttpUtility.HtmlEncode(license.LicenseID);
            labelLicenseType.Text = HttpUtility.HtmlEncode(license.Type);
            labelProductName.Text = HttpUtility.HtmlEncode(license.ProductName);
            labelProductVersion.Text = HttpUtility.HtmlEncode(license.ProductVersion);

            // GetLicensedMachines returns an empty list when the license has no machine names, so
            // the list is never bound to null.
            listLicensedMachines.DataSource = license.GetLicensedMachines();
            listLicensedMachines.DataBind();

            if (! isValid)
            {
                try
                {
                    // Validating again with true stores the failure message in the process-wide
                    // HelperMsoCaf field, which is read right after. If this call throws instead,
                    // the catch shows whatever message is already recorded.
                    if (! license.Validate(true))
                    {
                        labelValidationError.Text = HttpUtility.HtmlEncode(HelperMsoCaf.GetExceptionText());
                    }
                }
                catch (Exception)
                {
                    if (!string.IsNullOrEmpty(HelperMsoCaf.GetExceptionText()))
                    {
                        labelValidationError.Text = HttpUtility.HtmlEncode(HelperMsoCaf.GetExceptionText());
                    }
                }
            }
        }

        /// <summary>
        /// returns the url for an validation image based on true/false parameter
        /// </summary>
        /// <param name="isValid"></param>
        /// <returns></returns>
        protected string GetValidationStateImageUrl(bool isValid)
        {
            if (isValid)
            {
                return "~/_layouts/15/Images/GalvaTro.ProductLicensing/valid.png";
            }
            return "~/_layouts/15/Images/GalvaTro.ProductLicensing/invalid.png";
        }

        /// <summary>
        /// Loads the Query String Parameter licenseName and asserts if not avaialable
        /// </summary>
        private void LoadParameters()
        {
            this.licenseName = Request.QueryString[LicenseNameQueryStringParameter];
            if (string.IsNullOrEmpty(this.licenseName))
            {
                throw new System.ArgumentException("License Name not present");
            }
        }

        private List<string> _maschineNamesList = new List<string>();
    }
}
