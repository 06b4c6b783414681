/*
 * Shows the details of one license, named by the "licenseName" query-string value, on a SharePoint
 * layouts page. Page_Load reads that name, looks the license up in the license store, and copies
 * its fields into the page's labels and machine list. A valid or invalid marker is shown as both
 * text and an image. For an invalid license, the page validates it again and shows why it failed.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using GalvaTro.SharePoint.Licensing;

namespace GalvaTro.SharePoint.Licensing.Layouts.DOLicensing
{
    public partial class LicenseDetails : LayoutsPageBase
    {
        private string licenseName;
        private const string LicenseNameQueryStringParameter = "licenseName";

        protected void Page_Load(object sender, EventArgs e)
        {
            // This must run before GetLicense, which reads the licenseName field it sets; a
            // missing or empty name throws here and stops the page.
            LoadParameters();
            LicenseStore store = LicenseStore.GetStore();
            License license = store.GetLicense(licenseName);
            if (license == null)
            {
                throw new System.IO.FileNotFoundException("License File not found");
            }

            labelExpiresAt.Text = license.ExpiresAt.ToString();
            labelProductNameInfo.Text = license.ProductName;
            labelIssuedAt.Text = license.IssuedAt.ToString();
            labelIssuedBy.Text = license.IssuedBy;
            labelIssuedTo.Text = license.IssuedTo;
            // The text and the image both come from IsValid, so the two markers always agree.
            labelIsValid.Text = license.IsValid ? "(valid)" : "(invalid)";
            ImageIsValid.ImageUrl = GetValidationStateImageUrl(license.IsValid);
            labelLicenseId.Text = license.LicenseID;
            labelLicenseType.Text = license.Type;
            labelProductName.Text = license.ProductName;
            labelProductVersion.Text = license.ProductVersion;
            listLicensedMachines.DataSource = license.GetLicensedMachines();
            listLicensedMachines.DataBind();
            // Only invalid licenses are validated again. A false result takes its message from
            // HelperMsoCaf, a thrown exception supplies its own message, and a true result leaves
            // the error label unchanged.
            if (!license.IsValid)
            {
                try
                {
                    if (!license.Validate(true))
                    {
                        labelValidationError.Text = HelperMsoCaf.GetExceptionText();
                    }
                }
                catch (Exception ex)
                {
                    labelValidationError.Text = ex.Message;
                }
            }
        }

        private void LoadParameters()
        {
            licenseName = Request.QueryString[LicenseNameQueryStringParameter];
            if (string.IsNullOrEmpty(licenseName))
            {
                throw new ArgumentException("License Name not present");
            }
        }

        /// <summary>
        /// Returns an app-relative path: true gives valid.png and false gives invalid.png.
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

    }
}
