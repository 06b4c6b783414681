using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using GalvaTro.SharePoint.Licensing;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace GalvaTro.SharePoint.Licensing
{
    /// <summary>
    /// Lists the licenses in the store, adds uploaded license files and deletes licenses through
    /// grid row commands.
    /// </summary>
    public class LicenseManager : LayoutsPageBase
    {
        private LicenseStore licenseStore;
        protected ScriptLink ScriptLink1;

        protected SPGridView spGridViewLicenses;

        protected FileUpload fileUploadLicense;
        protected Button buttonUpload;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Wired on each load because handlers added in code do not survive postbacks.
            buttonUpload.Click += new EventHandler(buttonUpload_Click);
            // Runs on every request, postbacks included, so the grid and licenseStore exist before
            // the upload click or row command is handled.
            UpdateGridBinding();
        }

        /// <summary>
        /// Creates the datasource to bound against GridView.
        /// </summary>
        private void UpdateGridBinding()
        {
            // Fetches the store at most once per request; the click and row handlers depend on
            // this having run in Page_Load.
            if (licenseStore == null)
            {
                licenseStore = LicenseStore.GetStore();
            }

            this.spGridViewLicenses.DataSource = licenseStore.GetAllLicenses();
            this.spGridViewLicenses.DataBind();
        }

        /// <summary>
        /// Handles the Click event of the buttonUpload control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void buttonUpload_Click(object sender, EventArgs e)
        {
            // Without a posted file the click does nothing.
            if (fileUploadLicense.HasFile)
            {
                try
                {
                    // The store reads the raw bytes; the grid is rebound afterwards so the new
                    // license shows in the same response.
                    this.licenseStore.AddLicense(fileUploadLicense.FileBytes);
                    UpdateGridBinding();
                }
                catch
                {
                    // Any failure from the store reaches the page unchanged.
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the state of the validation state image URL.
        /// </summary>
        /// <param name="isValid">if set to <c>true</c> [is valid].</param>
        /// <returns></returns>
        protected string GetValidationStateImageUrl(bool isValid)
        {
            if (isValid)
            {
                return "~/_layouts/15/DOLicensing/valid.png";
            }
            else
            {
                return "~/_layouts/15/DOLicensing/invalid.png";
            }
        }

        /// <summary>
        /// Called when [row command].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.GridViewCommandEventArgs"/> instance containing the event data.</param>
        protected void OnRowCommand(object sender, GridViewCommandEventArgs e)
        {
            switch (e.CommandName)
            {
                case "DeleteLicense":
                    // CommandArgument carries the license name given by the grid row, and deletion
                    // is by that name.
                    this.licenseStore.DeleteLicense(e.CommandArgument.ToString());
                    UpdateGridBinding();
                    break;
            }
        }
    }
}
