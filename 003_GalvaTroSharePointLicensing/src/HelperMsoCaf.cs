/*
 * Holds one static message string: License.Validate stores its failure message here when called
 * with throwException true, and callers read it back afterwards.
 */
namespace GalvaTro.SharePoint.Licensing
{
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint;

    public static class HelperMsoCaf
    {
        /// <summary>
        /// Starts empty, and each later set overwrites the previous message.
        /// </summary>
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
