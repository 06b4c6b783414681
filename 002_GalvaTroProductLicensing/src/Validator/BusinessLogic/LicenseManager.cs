/*
 * Answers per-feature license questions by matching a feature GUID against the LicenseName of each
 * license in the farm's LicenseStore. Both sides are upper-cased, so the stored name only has to
 * equal the GUID's hyphenated text in any letter case. One match goes on to License.Validate or
 * License.IsTrial.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using IOFile = System.IO.File;


namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{
    public static class LicenseManager
    {
        /// <summary>
        /// No match or several matches throw inside the try, so with throwException false they
        /// return false, and with true they are rethrown. A single match returns Validate's result;
        /// Validate does not throw but records its message.
        /// </summary>
        public static bool ValidateFeatureLicense(Guid featureId, bool throwException)
        {
            try
            {
                var matchingFeatureLicenses = LicenseStore.GetStore().GetAllLicenses().
                    Where(license => license.LicenseName.ToUpper() == featureId.ToString().ToUpper());

                var result = matchingFeatureLicenses.Count();
                if (result == 0)
                {
                    throw new System.IO.FileNotFoundException("No license file found!");
                }
                else if (result == 1)
                {
                    var license = matchingFeatureLicenses.First();
                    return license.Validate(throwException);
                }
                else if (result > 1)
                {
                    throw new Exception(string.Format(
                        "More than one license file for feature {0} has been found!", featureId.ToString()));
                }

                return false;
            }
            catch (Exception)
            {
                if (throwException)
                {
                    throw;
                }

                return false;
            }
        }

        public static bool IsFeatureTrial(Guid featureId)
        {
            var matchingFeatureLicenses = LicenseStore.GetStore().GetAllLicenses().
                Where(license => license.LicenseName.ToUpper() == featureId.ToString().ToUpper());

            // Materializing once keeps Any, Count and First from re-filtering the list.
            var licenses = matchingFeatureLicenses as License[] ?? matchingFeatureLicenses.ToArray();
            // Unlike ValidateFeatureLicense, no license gives false here, while two or more
            // matches throw to the caller.
            if (! licenses.Any())
            {
                return false;
            }
            if (licenses.Count() == 1)
            {
                return licenses.First().IsTrial;
            }
            throw new Exception(string.Format("More than one license file for feature {0} has been found!", featureId.ToString()));
        }
    }
}
