namespace GalvaTro.SharePoint.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// Class to handle License Validations for the given features.
    /// <example>Example for use in the OnActivate Method. Only to use for SharePoint Features:
    /// <code>
    /// try
    /// {
    /// string filePath = @"L:\GalvaTro-SPLicensed\SPLicensed\GalvaTro.SharePoint.Approval\Resources\ApprovalWorkflowActivity_4970b297-7d8b-46db-a4f3-9a1ad4630e65.lic";
    /// byte[] licenseXml = File.ReadAllBytes(filePath);
    /// LicenseStore store = LicenseStore.GetStore();
    /// store.AddLicense(licenseXml);
    /// }catch (Exception ex){
    /// // do what you like
    /// }
    /// // validate license (throw exception if invalid)
    /// LicenseManager.ValidateFeatureLicense(new Guid("4970b297-7d8b-46db-a4f3-9a1ad4630e65"), true);
    /// 
    /// bool valid = false;
    /// try
    /// {
    /// // check again and throw no exception
    /// valid = LicenseManager.ValidateFeatureLicense(new Guid("4970b297-7d8b-46db-a4f3-9a1ad4630e65"), false);
    /// }catch (Exception ex){
    /// // do what you like
    /// }
    /// // valid == true
    /// </code>
    /// </example>
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Verifies if a valid license is available. Checks for a valid installed license for
        /// a given feature id, digitial signature and machine name he was installed.
        /// </summary>
        /// <param name="featureId">Id of the feature</param>
        /// <param name="throwException">true - exception will be thrown if license is invalid</param>
        /// <returns>true if license was valid</returns>
        public static bool ValidateFeatureLicense(Guid featureId, bool throwException)
        {
            IEnumerable<License> licenses;
            try
            {
                var allLicenses = LicenseStore.GetStore().GetAllLicenses();

                // The match ignores case. Dictionary keys in the store are case-sensitive, so
                // "ABC…" and "abc…" can both be stored, and both would match here.
                licenses = allLicenses.Where(license => license.LicenseName.ToUpper() == featureId.ToString().ToUpper());

                // Count runs the deferred query, which deserializes every stored license.
                int count = licenses.Count();
                if (count == 0)
                {
                    // A missing license is thrown like any other failure, so the catch below turns
                    // it into false unless throwException is set.
                    throw new FileNotFoundException("No license file found!");
                }

                if (count == 1)
                {
                    License license = licenses.First();

                    // Validate signals failure by returning false. When throwException is set, it
                    // also stores the message through HelperMsoCaf.
                    return license.Validate(throwException);
                }
                else if (count > 1)
                {
                    // Duplicate names that differ only in case are rejected rather than choosing
                    // one of them.
                    throw new Exception(string.Format("More than one license file for feature {0} has been found!", featureId.ToString()));
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // With throwException set, store and lookup errors propagate too. Otherwise every
                // failure becomes false.
                if (throwException)
                {
                    throw;
                }

                return false;
            }
        }

        /// <summary>
        /// Indicates if the license for a given feature is a trial version license.
        /// </summary>
        /// <param name="featureId">Id of the feature</param>
        /// <returns>true if license is a trial license</returns>
        public static bool IsFeatureTrial(Guid featureId)
        {
            // This uses the same case-insensitive name match as ValidateFeatureLicense.
            IEnumerable<License> licenses = LicenseStore.GetStore().GetAllLicenses().Where(
                license => license.LicenseName.ToUpper() == featureId.ToString().ToUpper());

            License[] licensesArray = licenses as License[] ?? licenses.ToArray();
            // A feature with no license counts as not trial. No exception is thrown.
            if (!licensesArray.Any())
            {
                return false;
            }

            if (licensesArray.Count() == 1)
            {
                return licensesArray.First().IsTrial;
            }
            else
            {
                // Unlike the missing case, duplicates always throw here.
                throw new Exception(string.Format("More than one license file for  feature {0} has been found!", featureId.ToString()));
            }
        }
    }
}
