/*
 * Holds the farm-wide settings of the PowerShell workflow action as a single SPPersistedObject
 * under SPFarm.Local, found by a fixed ObjectID. GetStore returns the saved instance, or a new
 * unsaved one when none exists; changes are saved only when the caller invokes Update. Setters for
 * the signing key, the impersonation settings and the designer list throw SecurityException unless
 * the current user is a farm administrator. PowerModule objects are kept as a list of XML strings
 * and converted on every get and set.
 */
using GalvaTro.Nintex.Helper;
using GalvaTro.Nintex.PowerModules;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml.Serialization;

namespace GalvaTro.Nintex
{
    /// <summary>
    /// The persisted configuration data for GalvaTro 4 PowerShell
    /// All stores in here require SP Admin access to be changed
    /// </summary>
    public class PowerActivityStore : SPPersistedObject
    {
        /// <summary>
        /// GetStore finds the store only by this ID, so every caller in the farm shares one object,
        /// and a different value would not find the saved store.
        /// </summary>
        internal static readonly Guid ObjectID = new Guid("15525B6D-84AD-423c-9D84-3BA1E60576BF");

        /// <summary>
        /// Constructor
        /// </summary>
        public PowerActivityStore()
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        public PowerActivityStore(string strName, SPPersistedObject objParent, Guid objGuid)
            : base(strName, objParent, objGuid) { }

        /// <summary>
        /// accessors for byte array of signing key
        /// </summary>
        /// <remarks>
        /// Can only be written to if current Sharepoint Admin, otherwise an error is raised.
        /// </remarks>
        [Persisted]
        private byte[] _signingKey;
        public byte[] SigningKey
        {
            get
            {
                return _signingKey;
            }
            set
            {
                // This is the same check as CheckFarmAdmin, written inline; the feature receiver
                // sets this key during activation, so activation throws here without farm
                // administrator rights.
                if (!SPFarm.Local.CurrentUserIsAdministrator(true))
                {
                    throw new SecurityException(PowerActivityConstants.AccessDeniedMessage);
                }
                _signingKey = value;
            }
        }

        /// <summary>
        /// accessors for impersonation user
        /// </summary>
        [Persisted]
        private string _impersonationUser;
        public string ImpersonationUser
        {
            get
            {
                return _impersonationUser;
            }
            set
            {
                CheckFarmAdmin();
                _impersonationUser = value;
            }
        }

        [Persisted]
        private string _impersonationPassword;
        public string ImpersonationPassword
        {
            get
            {
                return _impersonationPassword;
            }
            set
            {
                CheckFarmAdmin();
                _impersonationPassword = value;
            }
        }

        /// <remarks>
        ///  As of 2.1.0.0, this shouldn't be used anymore
        /// </remarks>
        [Persisted]
        [Obsolete]
        public Dictionary<string, string> PowerModules = new Dictionary<string, string>();

        /// <remarks>
        /// Should include all powerModule objects.
        /// </remarks>
        [Persisted]
        List<string> _serializedPowerModuleObjects = new List<string>();

        /// <summary>
        /// Reading returns a fresh list each time, so adding to or editing it changes nothing
        /// stored. To persist changes, assign the list back and then call Update.
        /// </summary>
        public List<PowerModule> PowerModuleObjects
        {
            get
            {
                var result = new List<PowerModule>();
                // A null backing list gives an empty result instead of an exception.
                if (_serializedPowerModuleObjects == null) return result;

                var serializer = new XmlSerializer(typeof(PowerModule));
                foreach (var serializedPowerModuleObject in _serializedPowerModuleObjects)
                {
                    using (TextReader reader = new StringReader(serializedPowerModuleObject))
                    {
                        // Each stored string must deserialize as a PowerModule; one that does not
                        // makes the whole getter throw.
                        var powerModule = (PowerModule)serializer.Deserialize(reader);
                        result.Add(powerModule);
                    }
                }
                return result;
            }
            set
            {
                // The list is reset before the null check, so assigning null empties the stored
                // modules rather than keeping them.
                _serializedPowerModuleObjects = new List<string>();

                if (value == null) return;

                XmlSerializer s = new XmlSerializer(typeof(PowerModule));
                foreach (var powerModuleObject in value)
                {
                    using (StringWriter sw = new StringWriter())
                    {
                        s.Serialize(sw, powerModuleObject);
                        // One XML string per module, kept in the same order as the assigned list.
                        _serializedPowerModuleObjects.Add(sw.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// accessors for impersonate as a system boolean
        /// </summary>
        /// <remarks>
        /// As of DO4PS 2.1.1.0, GalvaTro has added a feature where workflow administrator can
        /// override this setting, so the activity can run under user's permission.  
        /// 
        /// As such, this should only act as a default value.
        /// 
        /// </remarks>
        [Persisted]
        private bool _impersonateAsSystem = true;
        /// <summary>
        /// A newly created store impersonates as system until a farm administrator changes it.
        /// </summary>
        public bool ImpersonateAsSystem
        {
            get { return _impersonateAsSystem; }
            set
            {
                CheckFarmAdmin();
                _impersonateAsSystem = value;
            }
        }

        /// <summary>
        /// accessors for whether to allow workflow designer to override impersonation user
        /// </summary>
        [Persisted]
        private bool _allowOverrideImpersonationUser = true;
        /// <summary>
        /// A newly created store allows overriding the impersonation user until changed.
        /// </summary>
        public bool AllowOverrideImpersonationUser
        {
            get { return _allowOverrideImpersonationUser; }
            set
            {
                CheckFarmAdmin();
                _allowOverrideImpersonationUser = value;
            }
        }

        /// <summary>
        /// accessors for power activity designers
        /// </summary>
        [Persisted]
        private Dictionary<string, string> _powerActivityDesigners = new Dictionary<string, string>();
        public Dictionary<string, string> PowerActivityDesigners
        {
            // The getter hands out the stored dictionary itself, not a copy, so entries changed
            // through it are saved on the next Update.
            get { return _powerActivityDesigners; }
            set
            {
                CheckFarmAdmin();
                _powerActivityDesigners = value;
            }
        }

        /// <summary>
        /// Throws with the shared access-denied message when the current user is not a farm
        /// administrator.
        /// </summary>
        private static void CheckFarmAdmin()
        {
            if (!SPFarm.Local.CurrentUserIsAdministrator(true))
            {
                throw new SecurityException(PowerActivityConstants.AccessDeniedMessage);
            }
        }

        /// <summary>
        /// Static method to return an instance of this configuration store.
        /// </summary>
        /// <returns>A PowerActivityStore instance containing the persisted data on the server.</returns>
        public static PowerActivityStore GetStore()
        {
            // The as-cast yields null both when no object has ObjectID and when the found object
            // is another type.
            var store = SPFarm.Local.GetObject(ObjectID) as PowerActivityStore;

            // The new instance is named after the type and parented to the local farm, but it is
            // saved only when Update is called.
            if (store == null)
                store = new PowerActivityStore(typeof(PowerActivityStore).Name, SPFarm.Local, ObjectID);

            return store;
        }
    }
}
