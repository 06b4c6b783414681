using System;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;

namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{
    /// <summary>
    /// Object that is stored in the Solution Configuration Store. It can save a list of licenses
    /// and restore them so that we can check the licensing onpremise.
    /// </summary>
    public class LicenseStore : SPPersistedObject
    {
        /// <summary>
        /// Static GUID that allows us to get this object from the SharePoint Object Store
        /// </summary>
        internal static readonly Guid ObjectID = new Guid("E652DD32-FFD5-4DC6-A6CF-E67C16E73DCE");
       
        /// <summary>
        /// Internal storage container for all licenses provided.
        /// Key is the licensename (=Guid of feature), value is binary license
        /// </summary>
        [Microsoft.SharePoint.Administration.Persisted]
        public Dictionary<string, byte[]> BinaryLicenses;


        /// <summary>
        /// Creates new License Store
        /// </summary>
        public LicenseStore()
        {
            // does not do anything
        }

        /// <summary>
        /// Creates License Store
        /// </summary>
        /// <param name="strName"></param>
        /// <param name="objParent"></param>
        /// <param name="objGuid"></param>
        public LicenseStore(string strName, SPPersistedObject objParent, Guid objGuid)
            : base(strName, objParent, objGuid)
        {
        }

        /// <summary>
        /// Static helper methods that returns the LocalFarm store
        /// </summary>
        /// <returns>License Store</returns>
        public static LicenseStore GetStore()
        {
            // Getting the farm object
            var ls = SPFarm.Local.GetObject(ObjectID) as LicenseStore;

            // store not found? Write a new one
            if (ls == null)
            {
                // The fixed ObjectID lets every later GetStore call find this same persisted
                // object in the farm.
                ls = new LicenseStore(typeof(LicenseStore).Name, SPFarm.Local, ObjectID);
                // The dictionary must exist before saving, since AddLicense and GetAllLicenses use
                // it without a null check.
                ls.BinaryLicenses = new Dictionary<string, byte[]>();
                // Writes the new store to the configuration database; this needs rights to update
                // the farm.
                ls.Update(true);
            }

            return ls;
        }

        /// <summary>
        ///  Returns all available licenses
        /// </summary>
        /// <returns>Returns all available licenses</returns>
        public List<License> GetAllLicenses()
        {
            var result = new List<License>();

            // Keys are license names, so each entry is deserialized again from its stored bytes on
            // every call.
            foreach (var licenseRawData in this.BinaryLicenses.Keys)
            {
                result.Add(this.GetLicense(licenseRawData));
            }

            return result;
        }


        /// <summary>
        /// Gets a license based on its name
        /// </summary>
        /// <param name="licenseName">Name of the license</param>
        /// <returns>License object</returns>
        public License GetLicense(string licenseName)
        {
            var binaryLicense = GetBinaryLicense(licenseName);
            if (binaryLicense == null)
            {
                return null;
            }

            return License.DeserializeLicense(binaryLicense);
        }

        /// <summary>
        /// Makes a license persistent
        /// </summary>
        /// <param name="binaryLicense"></param>
        public void AddLicense(byte[] binaryLicense)
        {
            var license = License.DeserializeLicense(binaryLicense);
            // A license with the same name replaces the stored one, so only one license per name
            // can exist; names differing only in case are kept apart.
            if (this.BinaryLicenses.ContainsKey(license.LicenseName))
            {
                this.BinaryLicenses[license.LicenseName] = binaryLicense;
            }
            else
            {
                this.BinaryLicenses.Add(license.LicenseName, binaryLicense);
            }

            // stores it in the config database
            this.Update(true);
        }

        /// <summary>
        /// Deletes a license from the persistent store
        /// </summary>
        /// <param name="licenseName"></param>
        public void DeleteLicense(string licenseName)
        {
            // Deleting an unknown name does nothing and skips the save.
            if (this.BinaryLicenses.ContainsKey(licenseName))
            {
                this.BinaryLicenses.Remove(licenseName);
                this.Update(true);
            }
        }

        /// <summary>
        /// Returns a binary license file for a particular feature that is included
        /// into this farm
        /// </summary>
        /// <param name="licenseName"></param>
        /// <returns>Binary License</returns>
        public byte[] GetBinaryLicense(string licenseName)
        {
            // A store read back without the dictionary yields null here instead of throwing.
            if (this.BinaryLicenses == null)
            {
                return null;
            }

            byte[] result = null;
            if (this.BinaryLicenses.ContainsKey(licenseName))
            {
                result = this.BinaryLicenses[licenseName];
            }
            else
            {
                return null;
            }

            return result;
        }
    }
}
