namespace GalvaTro.SharePoint.Licensing
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography.Xml;
    using System.Security.Cryptography;
    using System.Security;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://galvatro.example/licensing/schema/2008/12/29")]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "XmlLicense", Namespace = "http://galvatro.example/licensing/schema/2008/12/29", IsNullable = false)]
    public class License
    {
        private string licenseNameField;

        private string licenseIDField;

        private string productNameField;

        private string productVersionField;

        private string productCompanyField;

        private string issuedByField;

        private System.DateTime issuedAtField;

        private string issuedToField;

        private Nullable<int> levelField;

        private bool levelFieldSpecified;

        private XmlLicenseMachineNames machineNamesField;

        private System.DateTime expiresAtField;

        private int allowedActivationsField;

        private int allowedProcessorsField;

        private XmlLicenseEnhancement[] enhancementsField;

        private XmlLicenseDigitalSignature digitalSignatureField;

        private string typeField;

        /// <remarks/>
        public string LicenseName
        {
            get
            {
                return this.licenseNameField;
            }
            set
            {
                this.licenseNameField = value;
            }
        }

        public string ProductName
        {
            get
            {
                return this.productNameField;
            }
            set
            {
                this.productNameField = value;
            }
        }

        /// <remarks/>
        public string LicenseID
        {
            get
            {
                return this.licenseIDField;
            }
            set
            {
                this.licenseIDField = value;
            }
        }

        /// <remarks/>
        public string ProductVersion
        {
            get
            {
                return this.productVersionField;
            }
            set
            {
                this.productVersionField = value;
            }
        }

        /// <remarks/>
        public string ProductCompany
        {
            get
            {
                return this.productCompanyField;
            }
            set
            {
                this.productCompanyField = value;
            }
        }

        /// <remarks/>
        public string IssuedBy
        {
            get
            {
                return this.issuedByField;
            }
            set
            {
                this.issuedByField = value;
            }
        }

        /// <remarks/>
        public System.DateTime IssuedAt
        {
            get
            {
                return this.issuedAtField;
            }
            set
            {
                this.issuedAtField = value;
            }
        }

        /// <remarks/>
        public string IssuedTo
        {
            get
            {
                return this.issuedToField;
            }
            set
            {
                this.issuedToField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public Nullable<int> Level
        {
            get
            {
                return this.levelField;
            }
            set
            {
                this.levelField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool LevelSpecified
        {
            get
            {
                return this.levelFieldSpecified;
            }
            set
            {
                this.levelFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public XmlLicenseMachineNames MachineNames
        {
            get
            {
                return this.machineNamesField;
            }
            set
            {
                this.machineNamesField = value;
            }
        }

        /// <remarks/>
        public System.DateTime ExpiresAt
        {
            get
            {
                return this.expiresAtField;
            }
            set
            {
                this.expiresAtField = value;
            }
        }

        /// <remarks/>
        public int AllowedActivations
        {
            get
            {
                return this.allowedActivationsField;
            }
            set
            {
                this.allowedActivationsField = value;
            }
        }

        /// <remarks/>
        public int AllowedProcessors
        {
            get
            {
                return this.allowedProcessorsField;
            }
            set
            {
                this.allowedProcessorsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Enhancement", IsNullable = false)]
        [System.Xml.Serialization.XmlArray(IsNullable = true)]
        public XmlLicenseEnhancement[] Enhancements
        {
            get
            {
                return this.enhancementsField;
            }
            set
            {
                this.enhancementsField = value;
            }
        }

        /// <remarks/>
        public XmlLicenseDigitalSignature DigitalSignature
        {
            get
            {
                return this.digitalSignatureField;
            }
            set
            {
                this.digitalSignatureField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        /// <summary>
        /// Checks correctness of
        /// <see cref="DigitalSignature"/></summary>
        public bool IsSignatureValid
        {
            get
            {
                try
                {
                    // Create a new SignedXml object and pass it
                    // the XML document.
                    SignedXml signedXml = new SignedXml(this.Xml.DocumentElement);

                    // Load the signature node.
                    XmlNode nodeDigitalSignature =
                        Xml.SelectSingleNode(@"//*[local-name()='DigitalSignature']");

                    signedXml.LoadXml((XmlElement)nodeDigitalSignature.FirstChild);

                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                    rsa.ImportCspBlob(Properties.Resources.GalvaTroPublicKey);

                    // Check the signature and return the result. 
                    return signedXml.CheckSignature(rsa);
                }
                catch (Exception ex)
                {
                    throw new SecurityException("Error while verifying digital signature!", ex);
                }
            }
        }

        /// <summary>
        /// Validates the license by checking if
        /// <see cref="IsSignatureValid"/> is valid, if
        /// the license is
        /// <see cref="IsExpired"/>, if the license is
        /// <see cref="IsMachineLicensed"/> and if the
        /// license is for this
        /// <see cref="LicenseName"/> and
        /// <see cref="Microsoft.SharePoint.SPFeature"/>
        /// </summary>
        /// <param name="throwException">Specifies whether throw an exception if aren't
        /// successèd validations</param>
        /// <returns></returns>
        public bool Validate(bool throwException)
        {
            try
            {
                if (!this.IsSignatureValid)
                {
                    throw new SecurityException("Digital signature is invalid!");
                }

                if (this.IsExpired)
                {
                    throw new SecurityException("License has expired");
                }

                if (!this.IsTrial && !this.IsMachineLicensed)
                {
                    throw new SecurityException(string.Format("Computer {0} is not licensed!", Environment.MachineName));
                }

                SPFeatureDefinition featureDefinition = SPFarm.Local.FeatureDefinitions[new Guid(this.LicenseName)];
                if (featureDefinition == null)
                {
                    throw new ArgumentException(string.Format("The feature with the id {0} is not installed!", this.LicenseName));
                }

                Version productVersion = null;
                try
                {
                    productVersion = new Version(this.ProductVersion);
                }
                catch
                {
                    throw new ArgumentException("Not a valid product version number!");
                }

                if (productVersion == null || productVersion.Major != featureDefinition.Version.Major)
                {
                    throw new ArgumentException(string.Format("This version of the product is not licensed (Licensed Version: {0}, Actual Version: {1})", this.ProductVersion, featureDefinition.Version.ToString()));
                }

                if (!ProductName.Contains("2013"))
                {
                    throw new ArgumentException(string.Format("Kein gültiges Produkt"));
                }
            }
            catch (Exception ex)
            {
                if (throwException)
                {
                    HelperMsoCaf.SetExceptionText(ex.Message);
                }

                return false;
            }

            return true;
        }

        public bool IsValid
        {
            get
            {
                return Validate(false);
            }
        }

        /// <summary>
        /// Checks if the given license is valid (Signature, Expired, Machine) and if
        /// <paramref name="featureId">featureId was licensed</paramref>
        /// </summary>
        /// <param name="featureId">Id of the corresponding feature</param>
        /// <param name="throwException">Specifies whether throw an exception if aren't
        /// successèd validations</param>
        /// <returns></returns>
        public bool ValidateFeature(Guid featureId, bool throwException)
        {
            bool licenseValid = this.Validate(throwException);

            if (!licenseValid)
            {
                return false;
            }

            return this.IsLicenseForFeature(featureId);
        }

        /// <summary>
        /// Checks if this license is valid for a given feature
        /// </summary>
        /// <param name="featureId">Id of the corresponding feature</param>
        /// <returns></returns>
        public bool IsLicenseForFeature(Guid featureId)
        {
            try
            {
                return new Guid(this.LicenseName) == featureId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a list of machine names where this license file is allowed to run.
        /// </summary>
        /// <returns></returns>
        public List<string> GetLicensedMachines()
        {
            return MachineNames.MachineName.Select(m => m).ToList();
        }

        public bool IsExpired
        {
            get
            {
                return DateTime.Now > this.ExpiresAt;
            }
        }

        public bool IsMachineLicensed
        {
            get
            {
                if (MachineNames != null && MachineNames.MachineName.Length > 0)
                {
                    string currentMachine = Environment.MachineName.ToUpper();
                    bool isLicenced = false;

                    foreach (string machine in MachineNames.MachineName)
                    {
                        string machineName = machine;

                        if (machine.EndsWith("-PA2013)"))
                        {
                            machineName = machine.Replace("-PA2013)", "");
                        }

                        if (machine.EndsWith("-QM2013)"))
                        {
                            machineName = machine.Replace("-QM2013)", "");
                        }

                        if (currentMachine == machineName.ToUpper())
                        {
                            isLicenced = true;
                            break;
                        }
                    }

                    return isLicenced;
                }

                return false;
            }
        }

        /// <summary>
        /// Checks if this license is a Trial license
        /// </summary>
        public bool IsTrial
        {
            get
            {
                return Type == Constants.TrialLicenseType;
            }
        }

        /// <summary>
        /// Gets the XML representation of the license. O
        /// </summary>
        public XmlDocument Xml
        {
            get
            {
                if (_xml == null)
                {
                    LicenseStore licenseStore = LicenseStore.GetStore();
                    _xml = License.ConvertLicenseToXml(licenseStore.BinaryLicenses[this.LicenseName]);
                }

                return _xml;
            }
            set
            {
                _xml = value;
            }
        }

        /// <summary>
        /// Deserializes the license from the binary serialized license
        /// </summary>
        /// <param name="binaryLicense">Binary form of the serialized license</param>
        /// <returns></returns>
        public static License DeserializeLicense(byte[] binaryLicense)
        {
            using (MemoryStream memoryStream = new MemoryStream(binaryLicense))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(License));

                License license = (License)xmlSerializer.Deserialize(memoryStream);

                memoryStream.Close();

                return license;
            }
        }

        public static XmlDocument ConvertLicenseToXml(byte[] binaryLicense)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            using (MemoryStream memoryStream = new MemoryStream(binaryLicense))
            {
                memoryStream.Position = 0;

                doc.Load(memoryStream);

                memoryStream.Close();
            }

            return doc;
        }

        /// <summary>
        /// Represents the representation of the license as XML
        /// </summary>
        private XmlDocument _xml;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace = "http://galvatro.example/licensing/schema/2008/12/29")]
    public class XmlLicenseMachineNames
    {
        private string[] machineNameField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("MachineName")]
        public string[] MachineName
        {
            get
            {
                return this.machineNameField;
            }
            set
            {
                this.machineNameField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace = "http://galvatro.example/licensing/schema/2008/12/29")]
    public class XmlLicenseEnhancement
    {
        private string keyField;

        private string valueField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Key
        {
            get
            {
                return this.keyField;
            }
            set
            {
                this.keyField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace = "http://galvatro.example/licensing/schema/2008/12/29")]
    public class XmlLicenseDigitalSignature
    {
        private System.Xml.XmlElement[] anyField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElement()]
        public System.Xml.XmlElement[] Any
        {
            get
            {
                return this.anyField;
            }
            set
            {
                this.anyField = value;
            }
        }
    }
}
