/*
 * Shows one license from the license store on a layouts page, chosen by the "licenseName" query
 * string. Page_Load reads and checks that parameter, loads the license, fills the labels, the
 * state image and the machine list, and, for a license not marked valid, runs a validation and
 * shows any error text HelperMsoCaf reports. A missing parameter or license is thrown out of
 * Page_Load instead of being shown on the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using GalvaTro.SharePoint.Licensing;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.IO;

namespace GalvaTro.SharePoint.Licensing
{
    namespace Layouts.DOLicensing
    {
        public class LicenseDetails : LayoutsPageBase
        {
            private const string LicenseNameQueryStringParameter = "licenseName";

            private List<string> _maschineNamesList = new List<string>();
            private string _productName = string.Empty;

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

            protected void Page_Load(object sender, EventArgs e)
            {
                // Must run before the lookup because it sets licenseName; it throws
                // ArgumentException when the parameter is absent or empty.
                LoadParameters();

                //load license by parameter
                LicenseStore store = LicenseStore.GetStore();
                License license = store.GetLicense(this.licenseName);

                // A null result means the store has no license under that name, so the page fails
                // before any label is set.
                if (license == null)
                {
                    throw new FileNotFoundException("License File not found");
                }

                // labelProductNameInfo below gets the raw product name, while labelProductName
                // gets this filtered value.
                this._productName = GetProductName(license.ProductName);

                //set labels and bulleted list
                labelExpiresAt.Text = license.ExpiresAt.ToString();
                labelProductNameInfo.Text = license.ProductName;
                labelIssuedAt.Text = license.IssuedAt.ToString();
                labelIssuedBy.Text = license.IssuedBy;
                labelIssuedTo.Text = license.IssuedTo;
                // The text and the image both come from IsValid as read here, before any
                // validation further down runs.
                labelIsValid.Text = license.IsValid ? "(valid)" : "(invalid)";
                ImageIsValid.ImageUrl = GetValidationStateImageUrl(license.IsValid);

                labelLicenseId.Text = license.LicenseID;
                labelLicenseType.Text = license.Type;
                labelProductName.Text = this._productName;
                labelProductVersion.Text = license.ProductVersion;

                // Each item returned by GetLicensedMachines becomes one bullet.
                listLicensedMachines.DataSource = license.GetLicensedMachines();
                listLicensedMachines.DataBind();

                // Validation runs only for licenses already reported as not valid, and its result
                // changes only the error label, not the state labels above.
                if (!license.IsValid)
                {
                    try
                    {
                        // When Validate returns false, the error text is read from HelperMsoCaf,
                        // not from the license.
                        bool success = license.Validate(true);
                        if (!success)
                        {
                            labelValidationError.Text = HelperMsoCaf.GetExceptionText();
                        }
                    }
                    catch (Exception)
                    {
                        // An exception from Validate is swallowed; the label is set only if
                        // HelperMsoCaf has non-empty text, otherwise it keeps its markup value.
                        if (!string.IsNullOrEmpty(HelperMsoCaf.GetExceptionText()))
                        {
                            labelValidationError.Text = HelperMsoCaf.GetExceptionText();
                        }
                    }
                }
            }

            /// <summary>
            /// Gets the product name.
            /// </summary>
            /// <param name="productName">Name of the product.</param>
            /// <returns></returns>
            private string GetProductName(string productName)
            {
                // Case-sensitive substring test: "Product 2013" is returned as is, while "Product
                // 2010" yields the fixed string below; a null name throws NullReferenceException.
                if (productName.Contains("2013"))
                {
                    return productName;
                }
                else
                {
                    return "xxxxxxxxxxxxxxxxxxxxxxxxx";
                }
            }

            /// <summary>
            /// Loads the parameters.
            /// </summary>
            /// <exception cref="System.ArgumentException">License Name not present</exception>
            private void LoadParameters()
            {
                this.licenseName = base.Request.QueryString[LicenseNameQueryStringParameter];

                // A missing key (null) and "licenseName=" with no value are both rejected.
                if (string.IsNullOrEmpty(this.licenseName))
                {
                    throw new ArgumentException("License Name not present");
                }
            }

            /// <summary>
            /// Gets the state of the validation state image URL.
            /// </summary>
            /// <param name="isValid">if set to <c>true</c> [is valid].</param>
            /// <returns></returns>
            protected string GetValidationStateImageUrl(bool isValid)
            {
                // The "~" prefix makes the paths application-relative, so the Image control
                // resolves them against the current web application.
                if (isValid)
                {
                    return "~/_layouts/15/DOLicensing/valid.png";
                }
                else
                {
                    return "~/_layouts/15/DOLicensing/invalid.png";
                }
            }
        }
    }
}
