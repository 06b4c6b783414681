/*
 * Holds one process-wide message string; License.Validate(true) stores its failure message here,
 * and LicenseDetails reads it back.
 */
using System.Security;

namespace GalvaTro.ProductLicensing.Validator.BusinessLogic
{
    public static class HelperMsoCaf
    {
        private static string _text = string.Empty;
        public static void SetExceptionText(string t)
        {
            _text = t;
        }

        public static string GetExceptionText()
        {
            return _text;
        }
    }
}
