namespace GalvaTro.SharePoint.Licensing.Layouts.DOLicensing
{
    public partial class LicenseDetails
    {
        protected global::System.Web.UI.WebControls.Label labelProductNameInfo;

        protected global::System.Web.UI.WebControls.Label labelLicenseId;

        protected global::System.Web.UI.WebControls.Label labelProductName;

        protected global::System.Web.UI.WebControls.Label labelProductVersion;

        protected global::System.Web.UI.WebControls.Label labelLicenseType;

        protected global::System.Web.UI.WebControls.Label labelExpiresAt;

        protected global::System.Web.UI.WebControls.Label labelIssuedTo;

        protected global::System.Web.UI.WebControls.Label labelIssuedAt;

        protected global::System.Web.UI.WebControls.Label labelIssuedBy;

        protected global::System.Web.UI.WebControls.BulletedList listLicensedMachines;

        protected global::System.Web.UI.WebControls.Image ImageIsValid;

        protected global::System.Web.UI.WebControls.Label labelIsValid;

        protected global::System.Web.UI.WebControls.Label labelValidationError;
    }
}
