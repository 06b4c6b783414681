/*
 * Handles the upload page that imports a .uda workflow package. The uploaded bytes are copied into
 * a writable in-memory package. Every PowerActivity element in its Xoml.xoml is then re-signed
 * with this farm's key and has its stored passwords cleared, and the rewritten XOML replaces the
 * original part. The resulting bytes go into the Nintex data cache, and the cache id is returned
 * to the opener of the modal dialog. When power activities were found, the user first reviews
 * their scripts on a generated panel and confirms or cancels through a postback that
 * RaisePostBackEvent handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using System.IO.Packaging;
using System.Drawing;
using GalvaTro.Nintex.Helper;

namespace GalvaTro.Nintex.Layouts.NintexWorkflow.CustomActions.DOPowerActivity
{
    public class PowerActivityImportUda : LayoutsPageBase, IPostBackEventHandler
    {
        protected Panel uploadPanel;
        protected System.Web.UI.UserControl InputFormSectionImportUda;
        protected System.Web.UI.WebControls.FileUpload fileUploadUda;
        protected System.Web.UI.WebControls.Button buttonImportUda;
        protected System.Web.UI.WebControls.Label labelImportUdaMessage;
        protected Panel reviewPanel;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The review panel is hidden on every load. Only the click handler shows it, so a
            // later postback does not redisplay the review.
            buttonImportUda.Click += new EventHandler(buttonImportUda_Click);
            reviewPanel.Visible = false;
        }

        private void buttonImportUda_Click(object sender, EventArgs e)
        {
            // Rejects an empty upload or a file name not ending in .uda (case-insensitive) before
            // any package parsing.
            if (fileUploadUda.FileBytes == null || fileUploadUda.FileBytes.Length == 0 || !fileUploadUda.FileName.ToLower().EndsWith(".uda"))
            {
                labelImportUdaMessage.Text = "Not a valid UDA file.";
                labelImportUdaMessage.ForeColor = Color.Red;
                return;
            }

            Package writablePackage = null;
            int newUdaId = 0;
            // The returned MemoryStream backs writablePackage and is disposed at the end of this
            // block, after its bytes have been cached.
            using (var ms = CreateWritableZip(out writablePackage))
            {
                //extract xoml file
                var xomlPart = writablePackage.GetPart(new Uri("/Xoml.xoml", UriKind.Relative));
                System.Xml.Linq.XDocument xomlXml;
                using (var stream = xomlPart.GetStream())
                {
                    // DTD processing is prohibited while reading the uploaded XML.
                    xomlXml = System.Xml.Linq.XDocument.Load(new System.Xml.XmlTextReader(stream) { DtdProcessing = System.Xml.DtdProcessing.Prohibit });
                }

                var powerActivities = new List<System.Xml.Linq.XElement>();

                FindPowerActivitiesRecursive(xomlXml.Elements().First(), powerActivities);
                foreach (var powerActivity in powerActivities)
                {
                    // The Description, Script and DebugUrl attributes must be present, because a
                    // missing one throws NullReferenceException. PublishedBy and PublishedAt are
                    // optional.
                    string title = global::Nintex.Workflow.ActivityFlags.Deserialize(powerActivity.Attribute("Description").Value).TLabel;
                    string script = powerActivity.Attribute("Script").Value;
                    string debugUrl = powerActivity.Attribute("DebugUrl").Value;
                    var publishedBy = powerActivity.Attribute("PublishedBy") != null ? powerActivity.Attribute("PublishedBy").Value : String.Empty;
                    // A missing PublishedAt falls back to DateTime.MinValue, which is what the
                    // review label then shows. Parsing uses the current culture.
                    var publishedAt = powerActivity.Attribute("PublishedAt") != null ? DateTime.Parse(powerActivity.Attribute("PublishedAt").Value) : DateTime.MinValue;

                    //re-sign the script
                    powerActivity.Attribute("Signature").Value = PowerActivityUtility.SignScript(script, debugUrl);

                    Label labelUdaTitle = new Label();
                    labelUdaTitle.Text = "Title: " + title;
                    labelUdaTitle.CssClass = "ms-sectionheader";
                    reviewPanel.Controls.Add(labelUdaTitle);
                    reviewPanel.Controls.Add(new HtmlGenericControl("br"));

                    Label labelPublished = new Label();
                    labelPublished.Text = String.Format("Created by {0} at {1}", publishedBy, publishedAt.ToShortDateString());
                    reviewPanel.Controls.Add(labelPublished);
                    reviewPanel.Controls.Add(new HtmlGenericControl("br"));

                    TextBox textScript = new TextBox();
                    textScript.TextMode = TextBoxMode.MultiLine;
                    textScript.ReadOnly = true;
                    textScript.Text = script;
                    textScript.Width = new Unit(100, UnitType.Percentage);
                    // Rows equals the count of '\n' characters, so a three-line script without a
                    // trailing newline gets 2 rows.
                    textScript.Rows = script.ToCharArray().Where(c => c == '\n').Count();
                    reviewPanel.Controls.Add(textScript);

                    // Stored passwords are blanked so the imported package carries none, and the
                    // reviewer is told which one was reset.
                    if (powerActivity.Attribute("ImpersonationPassword") != null && !String.IsNullOrEmpty(powerActivity.Attribute("ImpersonationPassword").Value))
                    {
                        powerActivity.Attribute("ImpersonationPassword").Value = String.Empty;
                        reviewPanel.Controls.Add(new HtmlGenericControl("br"));
                        Label resetImpPass = new Label();
                        resetImpPass.Text = "Impersonation password has been reseted.";
                        resetImpPass.ForeColor = Color.Orange;
                        reviewPanel.Controls.Add(resetImpPass);
                    }
                    if (powerActivity.Attribute("Password") != null && !String.IsNullOrEmpty(powerActivity.Attribute("Password").Value))
                    {
                        powerActivity.Attribute("Password").Value = String.Empty;
                        reviewPanel.Controls.Add(new HtmlGenericControl("br"));
                        Label resetCredentialsPass = new Label();
                        resetCredentialsPass.Text = "Credentials password has been reseted.";
                        resetCredentialsPass.ForeColor = Color.Orange;
                        reviewPanel.Controls.Add(resetCredentialsPass);
                    }
                    reviewPanel.Controls.Add(new HtmlGenericControl("br"));
                    reviewPanel.Controls.Add(new HtmlGenericControl("br"));
                }

                // The modified XOML must be written back before ms.ToArray(); otherwise the cache
                // would receive the unmodified XML.
                CreateNewXomlPart(writablePackage, xomlPart, xomlXml);

                newUdaId = global::Nintex.Workflow.CacheDataBlobs.AddDataToCache(ms.ToArray());

                writablePackage.Close();

                //If the package has power activities they MUST be reviewed first, otherwise just close.
                if (powerActivities.Count() > 0)
                {
                    uploadPanel.Visible = false;
                    reviewPanel.Visible = true;

                    HtmlButton confirmButton = new HtmlButton();
                    confirmButton.InnerText = "Confirm";
                    // Posts back to this page with "confirmed,<id>", which RaisePostBackEvent
                    // splits on the comma.
                    confirmButton.Attributes.Add("onclick", "javascript:__doPostBack('" + this.UniqueID + "','confirmed," + newUdaId.ToString() + "')");
                    reviewPanel.Controls.Add(confirmButton);

                    HtmlButton cancelButton = new HtmlButton();
                    cancelButton.InnerText = "Cancel";
                    cancelButton.Attributes.Add("onclick", "javascript:__doPostBack('" + this.UniqueID + "','cancel," + newUdaId.ToString() + "')");
                    reviewPanel.Controls.Add(cancelButton);
                }
                else
                {
                    // With nothing to review, the dialog closes at once with the cache id.
                    RegisterCloseScript(newUdaId.ToString());
                }
            }
        }

        /// <summary>
        /// Replaces a part's content by deleting it and recreating it with the same URI and content
        /// type, then writing the XML into the new part. The final Flush pushes the change into the
        /// package's underlying stream.
        /// </summary>
        private void CreateNewXomlPart(Package zipPackage, PackagePart xomlPart, System.Xml.Linq.XDocument xomlXml)
        {
            Uri uri = xomlPart.Uri;
            String contentType = xomlPart.ContentType;

            zipPackage.DeletePart(xomlPart.Uri);

            // Add a new part with the same URI and content type
            xomlPart = zipPackage.CreatePart(uri, contentType);

            using (var stream = xomlPart.GetStream(System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                var writer = System.Xml.XmlWriter.Create(stream);
                xomlXml.WriteTo(writer);
                writer.Flush();
            }
            // Save the changes
            zipPackage.Flush();
        }

        /// <summary>
        /// Opens the uploaded bytes read-only and creates a new package on a fresh MemoryStream
        /// with FileMode.Create. It then copies each part's content type and bytes across. The
        /// caller owns both the returned stream and the package passed out.
        /// </summary>
        private System.IO.MemoryStream CreateWritableZip(out Package writeablePackage)
        {
            var zipStream = new System.IO.MemoryStream();
            using (var readablePackageStream = new System.IO.MemoryStream(fileUploadUda.FileBytes))
            {
                var readablePackage = Package.Open(readablePackageStream);
                writeablePackage = Package.Open(zipStream, System.IO.FileMode.Create);

                foreach (PackagePart part in readablePackage.GetParts())
                {
                    var targetPart = writeablePackage.CreatePart(part.Uri, part.ContentType);
                    CopyStream(part.GetStream(), targetPart.GetStream());
                }
            }

            return zipStream;
        }

        private static void CopyStream(System.IO.Stream source, System.IO.Stream target)
        {
            // Copies in 4096-byte chunks until Read returns 0.
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }

        /// <summary>
        /// Depth-first, pre-order search that matches on local name only, ignoring namespace. A
        /// PowerActivity nested inside another is collected too.
        /// </summary>
        protected void FindPowerActivitiesRecursive(System.Xml.Linq.XElement startElement, List<System.Xml.Linq.XElement> powerActivities)
        {
            if (startElement.Name.LocalName == "PowerActivity")
            {
                powerActivities.Add(startElement);
            }

            if (startElement.HasElements)
            {
                foreach (var child in startElement.Elements())
                {
                    FindPowerActivitiesRecursive(child, powerActivities);
                }
            }
        }

        private void RegisterCloseScript(string newUdaId)
        {
            // Closes the dialog with result 1 and hands the cache id to the opener.
            string script = string.Format("commonModalDialogClose(1, \"{0}\");", newUdaId);
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), "startup", script, true);
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            // "confirmed,<id>" closes with that id. Any other argument, including "cancel,<id>",
            // closes with result 0 and an empty value.
            string[] args = eventArgument.Split(',');
            if (args[0] == "confirmed")
            {
                RegisterCloseScript(args[1]);
            }
            else
            {
                string script = "commonModalDialogClose(0,'');";
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "startup", script, true);
            }
        }
    }
}
