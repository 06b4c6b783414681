namespace GalvaTro.SharePoint.Licensing
{
    public partial class LicenseManager
    {
        protected global::Microsoft.SharePoint.WebControls.ScriptLink ScriptLink1;

        protected global::Microsoft.SharePoint.WebControls.SPGridView spGridViewLicenses;

        protected global::System.Web.UI.WebControls.FileUpload fileUploadLicense;

        protected global::System.Web.UI.WebControls.Button buttonUpload;
    }
}
