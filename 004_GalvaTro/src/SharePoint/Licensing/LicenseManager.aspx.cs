/*
 * Shows every license from the LicenseStore in a grid and lets the user upload a license file or
 * delete a license by row command, rebinding the grid after each change. Page_Load binds on every
 * request, which also creates the store.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace GalvaTro.SharePoint.Licensing
{
    public partial class LicenseManager : LayoutsPageBase
    {
        private LicenseStore licenseStore;

        protected void Page_Load(object sender, EventArgs e)
        {
            buttonUpload.Click += new EventHandler(buttonUpload_Click);
            // This must run before the upload and row-command handlers, which use licenseStore
            // without a null check.
            UpdateGridBinding();
        }

        private void UpdateGridBinding()
        {
            // The store is fetched once per page instance and reused by later rebinds.
            if (licenseStore == null)
            {
                licenseStore = LicenseStore.GetStore();
            }
            spGridViewLicenses.DataSource = licenseStore.GetAllLicenses();
            spGridViewLicenses.DataBind();
        }

        void buttonUpload_Click(object sender, EventArgs e)
        {
            if (fileUploadLicense.HasFile)
            {

                try
                {
                    licenseStore.AddLicense(fileUploadLicense.FileBytes);
                    // Rebinding shows the newly added license.
                    UpdateGridBinding();
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps a row's validity flag to the matching status icon.
        /// </summary>
        protected string GetValidationStateImageUrl(bool isValid)
        {
            if (isValid)
            {
                return @"~/_layouts/images/DOLicensing/valid.png";
            }
            else
            {
                return @"~/_layouts/images/DOLicensing/invalid.png";
            }
        }

        protected void OnRowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "DeleteLicense")
            {
                // The row's CommandArgument is passed as the key of the license to delete.
                licenseStore.DeleteLicense(e.CommandArgument.ToString());
                UpdateGridBinding();
            }
        }
    }
}
