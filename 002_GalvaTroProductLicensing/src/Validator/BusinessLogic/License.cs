namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Xml;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://galvatro.de/licensing/schema/2008/12/29")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "XmlLicense", Namespace = "http://galvatro.de/licensing/schema/2008/12/29", IsNullable = false)]
    public class License
    {

        private string licenseNameField;

        #region Public Properties
        public string LicenseName
        {
            get { return this.licenseNameField; }
            set { this.licenseNameField = value; }
        }

        private string productNameField;
        public string ProductName
        {
            get { return this.productNameField; }
            set { this.productNameField = value; }
        }

        private string licenseIDField;
        public string LicenseID
        {
            get { return this.licenseIDField; }
            set { this.licenseIDField = value; }
        }

        private string productVersionField;
        public string ProductVersion
        {
            get { return this.productVersionField; }
            set { this.productVersionField = value; }
        }

        private string productCompanyField;
        public string ProductCompany
        {
            get { return this.productCompanyField; }
            set { this.productCompanyField = value; }
        }

        private string issuedByField;
        public string IssuedBy
        {
            get { return this.issuedByField; }
            set { this.issuedByField = value; }
        }

        private System.DateTime issuedAtField;
        public System.DateTime IssuedAt
        {
            get { return this.issuedAtField; }
            set { this.issuedAtField = value; }
        }

        private string issuedToField;
        public string IssuedTo
        {
            get { return this.issuedToField; }
            set { this.issuedToField = value; }
        }

        private Nullable<int> levelField;
        [System.Xml.Serialization.XmlElement(IsNullable = true)]
        public Nullable<int> Level
        {
            get { return this.levelField; }
            set { this.levelField = value; }
        }

        private bool levelFieldSpecified;
        [System.Xml.Serialization.XmlIgnore]
        public bool LevelSpecified
        {
            get { return this.levelFieldSpecified; }
            set { this.levelFieldSpecified = value; }
        }

        private XmlLicenseMachineNames machineNamesField;
        [System.Xml.Serialization.XmlElement(IsNullable = true)]
        public XmlLicenseMachineNames MachineNames
        {
            get { return this.machineNamesField; }
            set { this.machineNamesField = value; }
        }

        private System.DateTime expiresAtField;
        public System.DateTime ExpiresAt
        {
            get { return this.expiresAtField; }
            set { this.expiresAtField = value; }
        }

        private int allowedActivationsField;
        public int AllowedActivations
        {
            get { return this.allowedActivationsField; }
            set { this.allowedActivationsField = value; }
        }

        private int allowedProcessorsField;
        public int AllowedProcessors
        {
            get { return this.allowedProcessorsField; }
            set { this.allowedProcessorsField = value; }
        }

        private XmlLicenseEnhancement[] enhancementsField;
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable = true)]
        [System.Xml.Serialization.XmlArrayItemAttribute("Enhancement", IsNullable = false)]
        public XmlLicenseEnhancement[] Enhancements
        {
            get { return this.enhancementsField; }
            set { this.enhancementsField = value; }
        }

        private XmlLicenseDigitalSignature digitalSignatureField;
        public XmlLicenseDigitalSignature DigitalSignature
        {
            get { return this.digitalSignatureField; }
            set { this.digitalSignatureField = value; }
        }

        private string typeField;
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Type
        {
            get { return this.typeField; }
            set { this.typeField = value; }
        }
        #endregion

        public bool Validate(bool throwException)
        {
            try
            {
                if (! this.IsSignatureValid)
                {
                    throw new SecurityException("Digital signature is invalid!");
                }

                if (this.IsExpired)
                {
                    throw new SecurityException("License has expired");
                }

                if (! this.IsTrial && ! this.IsMachineLicensed)
                {
                    throw new SecurityException(
                        string.Format("Computer {0} is not licensed!", Environment.MachineName));
                }

                var targetFeature = 
                    Microsoft.SharePoint.Administration.SPFarm.Local.FeatureDefinitions[new Guid(this.LicenseName)];

                if (targetFeature == null)
                {
                    throw new ArgumentException(
                        string.Format("The feature with the id {0} is not installed!", this.LicenseName));
                }

                Version tgtVersion = null;
                try
                {
                    tgtVersion = new Version(this.ProductVersion);
                }
                catch
                {
                    throw new ArgumentException("Not a valid product version number!");
                }

                if (tgtVersion == null || tgtVersion.Major != targetFeature.Version.Major)
                {
                    throw new ArgumentException(string.Format(
                        "This version of the product is not licensed (Licensed Version: {0}, Actual Version: {1})", 
                        this.ProductVersion, 
                        targetFeature.Version.ToString()));
                }

                return true;
            }
            catch (Exception e)
            {
                if (throwException)
                {
                    HelperMsoCaf.SetExceptionText(e.Message);
                }
                return false;
            }
        }

        public bool IsSignatureValid
        {
            get
            {
                try
                {
                    var signedXml = new SignedXml(this.Xml.DocumentElement);
                    var signature = this.Xml.SelectSingleNode("//*[local-name()='DigitalSignature']");
                    signedXml.LoadXml((XmlElement)signature.FirstChild);


                    var csp = new RSACryptoServiceProvider();
                    csp.ImportCspBlob(Properties.Resources.GalvaTroPublicKey);
                    return signedXml.CheckSignature(csp);
                }
                catch (Exception exc)
                {
                    throw new SecurityException("Error while verifying digital signature!", exc);
                }
            }
        }

        #region Computed Properties
        public XmlDocument Xml
        {
            get
            {
                if (this._xml == null)
                {
                    var licenseStore = BusinessLogic.LicenseStore.GetStore();
                    this._xml = ConvertLicenseToXml(licenseStore.BinaryLicenses[this.LicenseName]);
                }

                return this._xml;
            }
            set
            {
                this._xml = value;
            }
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
                if (this.MachineNames != null && this.MachineNames.MachineName.Length > 0)
                {
                    var currentMachineName = Environment.MachineName.ToUpper();
                    var isLicensed = false;
                    foreach (var m in this.MachineNames.MachineName)
                    {
                        if (currentMachineName == m.ToUpper())
                        {
                            isLicensed = true;
                            break;
                        }
                    }

                    return isLicensed;
                }
                return false;
            }
        }

        public bool IsTrial
        {
            get
            {
                return this.Type == "Trial";
            }
        }

        public bool IsValid
        {
            get
            {
                return this.Validate(false);
            }
        }
        #endregion
        private XmlDocument _xml = null;

        #region Public Static Methods

        public static License DeserializeLicense(byte[] binaryLicense)
        {
            using (var ms = new System.IO.MemoryStream(binaryLicense))
            {
                var serializer = new XmlSerializer(typeof(License));
                var result = (License)serializer.Deserialize(ms);
                ms.Close();

                return result;
            }
        }

        public static XmlDocument ConvertLicenseToXml(byte[] binaryLicense)
        {
            var result = new XmlDocument();
            result.XmlResolver = null;

            using (var ms = new System.IO.MemoryStream(binaryLicense))
            {
                ms.Position = 0;
                result.Load(ms);
                ms.Close();
            }

            return result;
        }

        public List<string> GetLicensedMachines()
        {
            if (this.MachineNames == null || this.MachineNames.MachineName == null)
            {
                return new List<string>();
            }

            return this.MachineNames.MachineName.Select(m => m).ToList();
        }
        #endregion
    }
}
namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://galvatro.de/licensing/schema/2008/12/29")]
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
}
namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{
    using System;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://galvatro.de/licensing/schema/2008/12/29")]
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
}
namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{
    using System;
    using System.Xml;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://galvatro.de/licensing/schema/2008/12/29")]
    public class XmlLicenseDigitalSignature
    {

        private   XmlElement[] anyField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public   XmlElement[] Any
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
