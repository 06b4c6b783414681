/*
 * Named string values for the trial license type and a feature prefix.
 */
namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{
    public static class Constants
    {
        public const string TrialLicenseType = "Trial";
        public const string FeaturePrefix = "FEATURE:";
    }
}
