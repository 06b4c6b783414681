using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace GalvaTro.ProductLicensing.Validator.Features.GalvaTro.ProductLicensing.Validator
{
    /// <summary>
    /// This class handles events raised during feature activation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("0ba65f6a-1c61-4264-a2e0-17a82f42e816")]
    public class GalvaTroProductLicensingEventReceiver : SPFeatureReceiver
    {
        #region Public Methods
        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Activation fails when the farm licence store cannot be read or created, so the
            // feature is never left active without one.
            try
            {
                // Fetching the store creates and saves it on first activation, which is the only
                // point of this call.
                global::GalvaTro.ProductLicensing.Validator.BusinessLogic.LicenseStore.GetStore();
            }
            catch (Exception)
            {
                var diagnosticsService = SPDiagnosticsService.Local;

                var featureLoggingCategory = diagnosticsService.Areas["SharePoint Foundation"].
                        Categories["GalvaTro.Nintex.Licensing.Features.Licensing"];

                diagnosticsService.WriteTrace(1, featureLoggingCategory, TraceSeverity.Medium,
                    "Test trace logging for category {0} in area {1}", 
                        featureLoggingCategory.Name,
                        featureLoggingCategory.Area.Name);
                // Rethrowing after tracing makes the activation itself fail rather than log and
                // continue.
                throw;
            }
        }
        #endregion
    }
}
