using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using GalvaTro.SharePoint.Licensing;

namespace GalvaTro.Cytemex.Licensing.Features.Licensing
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("2c55819c-8d1c-43ca-8786-16290986b962")]
    public class LicensingEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Activation only obtains the store through LicenseStore.GetStore; any exception from that
        /// call makes the feature activation fail.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            LicenseStore store = LicenseStore.GetStore();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }
    }
}
