using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using GalvaTro.SharePoint.Licensing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace GalvaTro.Cytemex.Licensing.Features.Licensing
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>
    [Guid("2c55819c-8d1c-43ca-8786-16290986b962")]
    public class LicensingEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Activates the license store if it was not created.
        /// </summary>
        /// <remarks>"Manual" activation was needed due to a SecurityException upon creation.</remarks>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties" /> object that represents the properties of the event that occurred.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // Getting the store is what creates it, so activation only has to ask for it once.
                LicenseStore.GetStore();
            }
            catch (Exception)
            {
                // The area and category must already be registered with the diagnostics service,
                // or the lookup itself throws and hides the original error.
                var local = SPDiagnosticsService.Local;
                SPDiagnosticsCategory category = local.Areas["SharePoint Foundation"].Categories["GalvaTro.Cytemex.Licensing.Features.Licensing"];
                // Only a fixed test message is logged; the exception details are not part of the
                // trace.
                local.WriteTrace(1, category, Microsoft.SharePoint.Administration.TraceSeverity.Medium, "Test trace logging for category {0} in area {1}", new object[] { category.Name, category.Area.Name });

                // Rethrowing makes activation fail instead of leaving the feature active without a
                // store.
                throw;
            }
        }

        /// <summary>
        /// Deactivates this instance.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }
    }
}
