/*
 * Checks the two licensing libraries side by side, aliased P and S, using one shared feature id.
 * It covers feature activation, licence validation and trial checks, how licence fields are
 * interpreted, and how each store replaces, deletes and persists licences. The constructor empties
 * both stores before every test, so the "none" and "more than one" cases start from a known state.
 * Each store is checked both through its GetStore accessor and as the object the farm returns for
 * its id.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.SharePoint.Administration;
using Xunit;
using P = GalvaTro.ProductLicensing.Validator.BusinessLogic;
using S = GalvaTro.SharePoint.Licensing;

namespace GalvaTro.Tests
{
    /// <summary>The licensing libraries (002, 003) and their features' activation.</summary>
    public class LicensingTests
    {
        /// <summary>
        /// The farm ids of the two stores. StoreFile turns each one into the file that the farm
        /// keeps for it.
        /// </summary>
        static readonly Guid ProductStoreId = new Guid("E652DD32-FFD5-4DC6-A6CF-E67C16E73DCE");
        static readonly Guid SharePointStoreId = new Guid("EE2E6FD6-F727-42BC-B990-AE5F6E39587D");
        /// <summary>
        /// The feature every licence in these tests is issued for. Its string form is used as the
        /// licence name.
        /// </summary>
        static readonly Guid Feature = new Guid("3c1a5b7e-8d64-4f0a-9b2e-5f6d7c8e9a01");
        /// <summary>
        /// Message the libraries report when a licence's signature does not verify.
        /// </summary>
        const string SignatureError = "Error while verifying digital signature!";

        public LicensingTests()
        {
            foreach (var name in P.LicenseStore.GetStore().BinaryLicenses.Keys.ToList())
            {
                P.LicenseStore.GetStore().DeleteLicense(name);
            }
            foreach (var name in S.LicenseStore.GetStore().BinaryLicenses.Keys.ToList())
            {
                S.LicenseStore.GetStore().DeleteLicense(name);
            }
        }

        static string StoreFile(Guid id)
        {
            // Guid.ToString gives the lower-case hyphenated form, so the product store maps to
            // <root>/objects/e652dd32-ffd5-4dc6-a6cf-e67c16e73dce.xml.
            return Path.Combine(TestFarm.Root, "objects", id.ToString() + ".xml");
        }

        [Theory]
        [InlineData("002_GalvaTroProductLicensing/src/Validator/Features/GalvaTro/ProductLicensing/Validator/Feature.xml", "E652DD32-FFD5-4DC6-A6CF-E67C16E73DCE")]
        [InlineData("004_GalvaTro/src/Cytemex/Licensing/Features/Licensing/Feature.xml", "EE2E6FD6-F727-42BC-B990-AE5F6E39587D")]
        [InlineData("005_GalvaTro/src/Cytemex/Licensing/Features/Licensing/Feature.xml", "EE2E6FD6-F727-42BC-B990-AE5F6E39587D")]
        public void ActivatingALicensingFeatureCreatesTheLicenceStore(string manifest, string storeId)
        {
            // The file is removed first, so its existence afterwards proves that this activation
            // wrote it.
            File.Delete(StoreFile(new Guid(storeId)));

            // RunFeature returns its report as text, and that text is checked for the word
            // Activated.
            var said = FarmTool.Program.RunFeature("activate", TestFarm.PathInRepo(manifest));

            Assert.StartsWith("Activated", said);
            Assert.True(File.Exists(StoreFile(new Guid(storeId))));
            Assert.NotNull(SPFarm.Local.GetObject(new Guid(storeId)));
        }

        [Fact]
        public void TheLicenceApiRefusesEveryLicenceWithoutTheVendorKey()
        {
            // Both licences name the feature and, for S, the local machine. Signature verification
            // is therefore the only check left to fail.
            P.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, Feature.ToString(), "Trial"));
            S.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.SharePointNamespace, Feature.ToString(), "Full", null, Environment.MachineName));

            // With the throw flag true, a bad signature still returns false rather than throwing.
            // The reason is left readable through GetExceptionText.
            Assert.False(P.LicenseManager.ValidateFeatureLicense(Feature, true));
            Assert.Equal(SignatureError, P.HelperMsoCaf.GetExceptionText());
            // Trial status is read from the licence type alone and is unaffected by the failed
            // signature.
            Assert.True(P.LicenseManager.IsFeatureTrial(Feature));

            Assert.False(S.LicenseManager.ValidateFeatureLicense(Feature, true));
            Assert.Equal(SignatureError, S.HelperMsoCaf.GetExceptionText());
            // This licence is Full, so it is not a trial even though it exists.
            Assert.False(S.LicenseManager.IsFeatureTrial(Feature));
            var licence = S.LicenseStore.GetStore().GetLicense(Feature.ToString());
            Assert.True(licence.IsLicenseForFeature(Feature));
            Assert.False(licence.IsLicenseForFeature(Guid.NewGuid()));
            // Feature matching succeeds, yet validation of that same feature fails on the
            // signature.
            Assert.False(licence.ValidateFeature(Feature, false));
            // Reading IsSignatureValid throws a SecurityException instead of returning false.
            Assert.Throws<SecurityException>(() => licence.IsSignatureValid);
        }

        [Fact]
        public void ValidateFeatureLicenseThrowsOnlyWhenAskedForNoneOrSeveralLicences()
        {
            // When asked to throw, a missing licence raises FileNotFoundException. With the flag
            // false, the same case returns false.
            Assert.Equal("No license file found!", Assert.Throws<FileNotFoundException>(() => P.LicenseManager.ValidateFeatureLicense(Feature, true)).Message);
            Assert.Equal("No license file found!", Assert.Throws<FileNotFoundException>(() => S.LicenseManager.ValidateFeatureLicense(Feature, true)).Message);
            Assert.False(P.LicenseManager.ValidateFeatureLicense(Feature, false));
            Assert.False(S.LicenseManager.ValidateFeatureLicense(Feature, false));

            // Names differing only in case are two licences for the same feature.
            P.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, Feature.ToString().ToLower()));
            // Both of these names become separate store entries, so the feature now has two
            // licences in each store.
            P.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, Feature.ToString().ToUpper()));
            S.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.SharePointNamespace, Feature.ToString().ToLower()));
            S.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.SharePointNamespace, Feature.ToString().ToUpper()));

            // Only the message is pinned, not the exception type, so any exception type passes.
            Assert.Contains("More than one license file", Assert.ThrowsAny<Exception>(() => P.LicenseManager.ValidateFeatureLicense(Feature, true)).Message);
            Assert.Contains("More than one license file", Assert.ThrowsAny<Exception>(() => S.LicenseManager.ValidateFeatureLicense(Feature, true)).Message);
            Assert.False(P.LicenseManager.ValidateFeatureLicense(Feature, false));
            Assert.False(S.LicenseManager.ValidateFeatureLicense(Feature, false));
        }

        [Fact]
        public void IsFeatureTrialIsFalseWithoutLicenceAndThrowsForSeveral()
        {
            // Unlike ValidateFeatureLicense, having no licence here gives false rather than an
            // exception.
            Assert.False(P.LicenseManager.IsFeatureTrial(Feature));
            Assert.False(S.LicenseManager.IsFeatureTrial(Feature));

            S.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.SharePointNamespace, Feature.ToString(), "Trial"));
            Assert.True(S.LicenseManager.IsFeatureTrial(Feature));

            P.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, Feature.ToString().ToLower(), "Trial"));
            P.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, Feature.ToString().ToUpper(), "Trial"));
            // S already holds the Trial licence added above under the mixed-case name. This
            // upper-case one makes two, the same count P gets from its lower- and upper-case pair.
            S.LicenseStore.GetStore().AddLicense(TestFarm.Licence(TestFarm.SharePointNamespace, Feature.ToString().ToUpper(), "Trial"));
            Assert.Contains("More than one license file", Assert.ThrowsAny<Exception>(() => P.LicenseManager.IsFeatureTrial(Feature)).Message);
            Assert.Contains("More than one license file", Assert.ThrowsAny<Exception>(() => S.LicenseManager.IsFeatureTrial(Feature)).Message);
        }

        [Fact]
        public void LicenceFieldsDecideExpiryTrialAndLicensedMachines()
        {
            // The type compares case-sensitively, so "trial" is not a trial. Machine names compare
            // ignoring case, so the lower-cased local name still counts. An expiry of yesterday
            // makes the licence expired.
            var expired = P.License.DeserializeLicense(TestFarm.Licence(TestFarm.ProductNamespace, "x", "trial", DateTime.Now.AddDays(-1), Environment.MachineName.ToLower()));
            Assert.True(expired.IsExpired);
            Assert.False(expired.IsTrial);
            Assert.True(expired.IsMachineLicensed);
            Assert.False(P.License.DeserializeLicense(TestFarm.Licence(TestFarm.ProductNamespace, "x", "Trial", null, "OTHER")).IsMachineLicensed);
            // P requires the exact machine name; a name with a suffix appended does not match.
            Assert.False(P.License.DeserializeLicense(TestFarm.Licence(TestFarm.ProductNamespace, "x", "Trial", null, Environment.MachineName + "-PA2013)")).IsMachineLicensed);
            // A licence listing no machines yields an empty list, not null.
            Assert.Empty(P.License.DeserializeLicense(TestFarm.Licence(TestFarm.ProductNamespace, "x")).GetLicensedMachines());

            // The first entry, OTHER, does not match, but the second, the local name with a
            // suffix, does. Tomorrow's expiry keeps the licence unexpired.
            var product = S.License.DeserializeLicense(TestFarm.Licence(TestFarm.SharePointNamespace, "x", "Trial", DateTime.Now.AddDays(1), "OTHER", Environment.MachineName + "-QM2013)"));
            Assert.False(product.IsExpired);
            Assert.True(product.IsTrial);
            Assert.True(product.IsMachineLicensed);
            Assert.True(S.License.DeserializeLicense(TestFarm.Licence(TestFarm.SharePointNamespace, "x", "Full", null, Environment.MachineName + "-PA2013)")).IsMachineLicensed);
            // S accepts only some suffixes: the -PA2013) and -QM2013) forms match the local
            // machine, while -XX2013) does not.
            Assert.False(S.License.DeserializeLicense(TestFarm.Licence(TestFarm.SharePointNamespace, "x", "Full", null, Environment.MachineName + "-XX2013)")).IsMachineLicensed);
        }

        [Fact]
        public void StoresReplaceLicencesByNameIgnoreUnknownDeletesAndReadBackFromTheFarm()
        {
            var store = P.LicenseStore.GetStore();
            // The second add uses the same name, so it replaces the first rather than adding a
            // second entry. Deleting an unknown name does nothing and throws nothing.
            store.AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, "A", "Trial"));
            store.AddLicense(TestFarm.Licence(TestFarm.ProductNamespace, "A", "Full"));
            store.DeleteLicense("unknown");

            // Fetching the store by id from the farm shows the replacement was persisted and not
            // only held in the accessor's instance.
            var readBack = (P.LicenseStore)SPFarm.Local.GetObject(ProductStoreId);
            Assert.Equal("Full", Assert.Single(readBack.GetAllLicenses()).Type);

            var other = S.LicenseStore.GetStore();
            other.AddLicense(TestFarm.Licence(TestFarm.SharePointNamespace, "B", "Trial"));
            other.AddLicense(TestFarm.Licence(TestFarm.SharePointNamespace, "B", "Full"));
            other.DeleteLicense("unknown");
            Assert.Equal("Full", Assert.Single(((S.LicenseStore)SPFarm.Local.GetObject(SharePointStoreId)).GetAllLicenses()).Type);
        }
    }
}
