/*
 * Drives the licence manager and details pages through the shared web host, once for each of three
 * page folders, and reads the results back from the returned HTML. The constructor empties both
 * licence stores before every test, so counts of listed or invalid licences start from zero.
 * Upload first fetches the page so its postback fields can be replayed, then posts the file. The
 * delete step reuses the listed page in the same way. The folder alone decides which XML namespace
 * the generated licences carry.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;
using P = GalvaTro.ProductLicensing.Validator.BusinessLogic;
using S = GalvaTro.SharePoint.Licensing;

namespace GalvaTro.Tests
{
    /// <summary>The licence manager and details pages of 002, 004 and 005 served by the web host.</summary>
    public class LicencePageTests : IClassFixture<WebHost>
    {
        /// <summary>
        /// These names are both the licence store keys and the licenseName query value. The details
        /// test uploads only Full, so there the Trial name is expected to be unknown.
        /// </summary>
        const string Trial = "11111111-1111-1111-1111-111111111111";
        const string Full = "22222222-2222-2222-2222-222222222222";
        /// <summary>
        /// Class fixture, so one host and its client serve every test in the class.
        /// </summary>
        readonly WebHost host;

        public LicencePageTests(WebHost host)
        {
            this.host = host;
            // The keys are copied with ToList before deleting, so the loop never enumerates a
            // collection that it is changing at the same time.
            foreach (var name in P.LicenseStore.GetStore().BinaryLicenses.Keys.ToList())
            {
                P.LicenseStore.GetStore().DeleteLicense(name);
            }
            foreach (var name in S.LicenseStore.GetStore().BinaryLicenses.Keys.ToList())
            {
                S.LicenseStore.GetStore().DeleteLicense(name);
            }
        }

        string Get(string url)
        {
            // .Result blocks until the request completes. A non-success status makes
            // GetStringAsync throw, so only pages that are expected to succeed are fetched this
            // way.
            return host.Client.GetStringAsync(url).Result;
        }

        HttpResponseMessage Upload(string url, byte[] file)
        {
            // The form is rebuilt from the page's own postback fields, so every post needs a fresh
            // GET of the same url first. The button field tells the page which handler to run.
            var form = WebHost.PostBack(Get(url));
            form.Add(new StringContent("Upload"), "buttonUpload");
            form.Add(new ByteArrayContent(file), "fileUploadLicense", "licence.xml");
            return host.Client.PostAsync(url, form).Result;
        }

        static string Namespace(string folder)
        {
            // Folders under the ProductLicensing path take the product namespace; both other
            // folders take the SharePoint one.
            return folder.Contains("GalvaTro.ProductLicensing") ? TestFarm.ProductNamespace : TestFarm.SharePointNamespace;
        }

        [Theory]
        [InlineData("_layouts/15/GalvaTro.ProductLicensing/")]
        [InlineData("_layouts/DOLicensing/")]
        [InlineData("_layouts/15/DOLicensing/")]
        public void ManagerPageUploadsListsAndDeletesLicences(string folder)
        {
            var manager = folder + "LicenseManager.aspx";
            var ns = Namespace(folder);
            Assert.Equal(HttpStatusCode.OK, Upload(manager, TestFarm.Licence(ns, Trial, "Trial", null, "SP01")).StatusCode);
            // The second upload's response is itself the manager page, so the listing is read from
            // it without a further GET.
            var listed = Upload(manager, TestFarm.Licence(ns, Full, "Full", null, "SP01", "SP02")).Content.ReadAsStringAsync().Result;

            Assert.Contains("LicenseDetails.aspx?licenseName=" + Trial, listed);
            Assert.Contains("LicenseDetails.aspx?licenseName=" + Full, listed);
            // Each listed licence shows the invalid icon, so two uploads give exactly two matches.
            Assert.Equal(2, Regex.Matches(listed, "invalid.png\" alt=\"invalid\"").Count);

            var delete = WebHost.PostBack(listed);
            // Takes the name of the first Delete button in page order. The asserts below expect it
            // to remove the Trial licence, so they depend on Trial being listed first.
            var button = Regex.Matches(listed, "name=\"([^\"]+)\" value=\"Delete\"").Cast<Match>().First().Groups[1].Value;
            delete.Add(new StringContent("Delete"), button);
            var afterDelete = host.Client.PostAsync(manager, delete).Result.Content.ReadAsStringAsync().Result;
            Assert.DoesNotContain("licenseName=" + Trial, afterDelete);
            Assert.Contains("licenseName=" + Full, afterDelete);

            // A document that is not a licence makes the upload fail with a server error.
            // Reloading the page afterwards must still show only the one remaining licence.
            Assert.Equal(HttpStatusCode.InternalServerError, Upload(manager, System.Text.Encoding.UTF8.GetBytes("<notALicence/>")).StatusCode);
            Assert.Single(Regex.Matches(Get(manager), "alt=\"invalid\""));
        }

        [Theory]
        [InlineData("_layouts/15/GalvaTro.ProductLicensing/")]
        [InlineData("_layouts/DOLicensing/")]
        [InlineData("_layouts/15/DOLicensing/")]
        public void DetailsPageShowsTheLicenceAndWhyItIsInvalid(string folder)
        {
            var licence = TestFarm.Licence(Namespace(folder), Full, "Full", null, "SP01", "SP02");
            // The upload response is not checked here; the details page below shows whether the
            // licence was stored.
            Upload(folder + "LicenseManager.aspx", licence);

            var details = Get(folder + "LicenseDetails.aspx?licenseName=" + Full);
            Assert.Contains("<span id=\"labelLicenseId\">LIC-Full</span>", details);
            Assert.Contains("<span id=\"labelIssuedTo\">Contoso</span>", details);
            Assert.Contains("<span id=\"labelLicenseType\">Full</span>", details);
            Assert.Contains("<li>SP01</li><li>SP02</li>", details);
            Assert.Contains("<span id=\"labelIsValid\">(invalid)</span>", details);
            // The page still shows the licence fields even though signature verification fails,
            // and it reports the verifier's message.
            Assert.Contains("<span id=\"labelValidationError\">Error while verifying digital signature!</span>", details);

            // Without a licenseName parameter the page fails with a server error whose body
            // carries the message.
            var missing = host.Client.GetAsync(folder + "LicenseDetails.aspx").Result;
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            Assert.Contains("License Name not present", missing.Content.ReadAsStringAsync().Result);
            // Trial was never uploaded in this test, so its name reaches the "not found" path.
            var unknown = host.Client.GetAsync(folder + "LicenseDetails.aspx?licenseName=" + Trial).Result;
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Contains("License File not found", unknown.Content.ReadAsStringAsync().Result);
        }
    }
}
