using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace GalvaTro.Nintex.Layouts.NintexWorkflow.CustomActions.DOPowerActivity
{
    /// <summary>
    /// This class is a global script manager and element to define the server control id used
    ///      in the initialize function.
    /// </summary>
    public class PowerActivityRibbonScriptManager
    {
        #region Private Fields

        // This is path to your js file reference.
        private String m_scriptPath;

        #endregion


        #region Constructors

        // We will define all the initialization parameters is the constructor
        public PowerActivityRibbonScriptManager(String scriptPath)
        {

            m_scriptPath = scriptPath;

        }

        #endregion


        #region Public Properties


        public String ScriptPath
        {
            get
            {
                return m_scriptPath;
            }
        }

        #endregion


        #region Public Methods


        /** 
         * This is a general purpose method that register the script to load after the 
         *	UI and provides it an arbitrary initialize function and syntax.
         */
        public void RegisterInitializeFunction(System.Web.UI.Control control, String functionName,
            String scriptName, bool localizable, String initializeStatement)
        {
            // Empty strings are rejected with ArgumentNullException just like nulls.
            if (control == null)
                throw new ArgumentNullException("control");

            if (string.IsNullOrEmpty(functionName))
                throw new ArgumentNullException("functionName");

            if (string.IsNullOrEmpty(scriptName))
                throw new ArgumentNullException("scriptPath");

            if (string.IsNullOrEmpty(initializeStatement))
                throw new ArgumentNullException("initializeStatement");


            //Render all the scripts after the UI has been renderred.
            ScriptLink.RegisterScriptAfterUI(control.Page, "CUI.js", false, true);
            // The ribbon scripts are registered before the custom script, so the ribbon types
            // exist when it runs.
            ScriptLink.RegisterScriptAfterUI(control.Page, "SP.Ribbon.js", false, true);

            // ScriptPath is concatenated directly, so it must end with a separator, e.g.
            // "/_layouts/x/" + "ribbon.js".
            ScriptLink.RegisterScriptAfterUI(control.Page, ScriptPath + scriptName, localizable, true);

            StringBuilder builder = new StringBuilder();
            builder.Append("<script type=\"text/javascript\" defer=\"true\">\n");
            builder.Append("//<![CDATA[\n");
            // functionName and initializeStatement go verbatim into the emitted script. They must
            // be a valid JavaScript identifier and statement.
            builder.Append("function " + functionName + "() {\n");
            builder.Append(initializeStatement + ";\n");
            builder.Append("}\n");
            // The wait key is scriptName without ScriptPath, so it must equal the name the loaded
            // script reports when it finishes.
            builder.Append("ExecuteOrDelayUntilScriptLoaded(" + functionName +
                    ", '" + scriptName + "');\n");
            builder.Append("//]]\n");
            builder.Append("</script>\n");

            // The block is keyed by control type and functionName. A second registration with the
            // same pair is ignored.
            control.Page.ClientScript.RegisterClientScriptBlock(control.GetType(), functionName,
                builder.ToString(), false);
        }


        #endregion
    }
}
