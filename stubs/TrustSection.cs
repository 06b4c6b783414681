// Replacement for System.Web.Configuration.TrustSection, compiled into part 001: Mono's System.Web
// lacks TrustSection.LegacyCasModel, which PowerActivityHandler sets (and never reads). Declared in
// the handler's own namespace, so it is found before the imported one.
namespace GalvaTro.Nintex.Logic
{
    internal class TrustSection
    {
        public bool LegacyCasModel { get; set; }
        public bool ProcessRequestInApplicationTrust { get; set; }
    }
}
