namespace GalvaTro.SharePoint.Licensing
{
    using System;
    using System.Collections.Generic;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// Repository for SharePoint licenses. Licenses are stored in the SharePoint configuration database.
    /// </summary>
    public class LicenseStore : SPPersistedObject
    {
        /// <summary>
        /// This is the id of the SharePoint configuration database entry that points to the
        /// license store.
        /// </summary>
        internal static readonly Guid ObjectID = new Guid("EE2E6FD6-F727-42BC-B990-AE5F6E39587D");

        /// <summary>
        /// The serialized licenses stored inside this object.
        /// </summary>
        [Persisted]
        public Dictionary<string, byte[]> BinaryLicenses;

        /// <summary>
        /// Gets all licenses that are available in the store.<br />
        /// By definition the name of license name identifies the product and the version.
        /// </summary>
        /// <returns>Collection of available license names</returns>
        public List<License> GetAllLicenses()
        {
            // One entry that fails to deserialize makes the whole call throw.
            List<License> licList = new List<License>();

            foreach (string licName in BinaryLicenses.Keys)
            {
                licList.Add(this.GetLicense(licName));
            }

            return licList;
        }

        /// <summary>
        /// Gets an installed license in the store.
        /// </summary>
        /// <param name="licenseName">The licenseName.</param>
        /// <returns>License if found, otherwise null</returns>
        public License GetLicense(string licenseName)
        {
            // This is null when the name is absent or the store has no dictionary.
            byte[] lic = GetBinaryLicense(licenseName);
            if (lic == null)
                return null;

            License license = License.DeserializeLicense(lic);
            return license;
        }

        /// <summary>
        /// Adds a new license to the store.
        /// </summary>
        /// <param name="binaryLicense">The binary license.</param>
        public void AddLicense(byte[] binaryLicense)
        {
            // make sure the license is valid before it gets installed!
            License licenseObject = License.DeserializeLicense(binaryLicense);
            // The key comes from the LicenseName parsed from the bytes, so re-adding the same
            // license replaces it. Bytes that don't deserialize throw before anything is stored.
            if (this.BinaryLicenses.ContainsKey(licenseObject.LicenseName))
            {
                this.BinaryLicenses[licenseObject.LicenseName] = binaryLicense;
            }
            else
            {
                this.BinaryLicenses.Add(
                    licenseObject.LicenseName, binaryLicense);
            }

            // This persists the change to the farm configuration. Without it, the change stays
            // only in this in-memory copy.
            this.Update(true);
        }

        /// <summary>
        /// Deletes a license from the store.
        /// </summary>
        /// <param name="licenseName">Name of the license.</param>
        public void DeleteLicense(string licenseName)
        {
            // Deleting a missing name does nothing and skips the write.
            if (this.BinaryLicenses.ContainsKey(licenseName))
            {
                this.BinaryLicenses.Remove(licenseName);
                this.Update(true);
            }
        }

        /// <summary>
        /// Gets a license from the store.
        /// </summary>
        /// <param name="licenseName">Name of the license.</param>
        /// <returns>the license as byte array, otherwise null</returns>
        public byte[] GetBinaryLicense(string licenseName)
        {
            // A store without a dictionary reads as empty.
            if (BinaryLicenses == null)
                return null;

            byte[] lic = null;
            if (BinaryLicenses.ContainsKey(licenseName))
            {
                lic = BinaryLicenses[licenseName];
            }
            else
            {
                return null;
            }

            return lic;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseStore()
        {
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="strName">Name</param>
        /// <param name="objParent">Parent</param>
        /// <param name="objGuid">Guid</param>
        public LicenseStore(string strName, SPPersistedObject objParent, Guid objGuid)
            : base(strName, objParent, objGuid)
        {
        }

        /// <summary>
        /// Gets the license store
        /// </summary>
        /// <returns>Instance of LicenseStore</returns>
        public static LicenseStore GetStore()
        {
            LicenseStore store = null;

            // No object, get it from the farm
            store = SPFarm.Local.GetObject(ObjectID) as LicenseStore;

            // Nothing in the object hierarchy so we have to create it
            if (store == null)
            {
                // The fixed ObjectID lets every server in the farm find this same object.
                store = new LicenseStore(typeof(LicenseStore).Name, SPFarm.Local, ObjectID);

                // The dictionary is set before the first Update, so a newly created store never
                // persists a null collection.
                store.BinaryLicenses = new Dictionary<string, byte[]>();

                store.Update(true);
            }

            return store;
        }
    }
}
