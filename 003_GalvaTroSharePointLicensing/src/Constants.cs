/*
 * Shared string constants; License.IsTrial compares a license's Type attribute with
 * TrialLicenseType.
 */
namespace GalvaTro.SharePoint.Licensing
{
    public static class Constants
    {
        public const string TrialLicenseType = "Trial";

        public const string FeaturePrefix = "FEATURE:";
    }
}
