/*
 * Connects a PowerShell script activity to the Nintex workflow designer, moving its nineteen named
 * parameters between the designer's action configuration and the workflow activity. Publishing
 * goes the designer-to-activity way: license and design-right checks, error handling and labels,
 * each parameter assigned by name, then script signing, impersonation validation, password
 * encryption and bindings to the parent workflow. GetConfig goes the other way, starting from
 * GetDefaultConfig so every name exists before values are read back from the activity. Every
 * parameter lookup uses a dictionary keyed by the constants below, so each name must be present in
 * the configuration; OnImport adds missing later names to older configurations.
 */
namespace GalvaTro.Nintex
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Workflow.Activities;
    using System.Workflow.ComponentModel;

    using GalvaTro.Nintex.Helper;
    using GalvaTro.ProductLicensing.Validator.BusinessLogic;
    using LicenseManager = GalvaTro.ProductLicensing.Validator.BusinessLogic.LicenseManager;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;

    using global::Nintex.Workflow;
    using global::Nintex.Workflow.Activities;
    using global::Nintex.Workflow.Activities.Adapters;
    using global::Nintex.Workflow.Activities.Adapters.Serialization;
    using global::Nintex.Workflow.ServerControls;
    using global::Nintex.Workflow.ServerControls.Dialogs;

    #endregion Using Directives

    /// <summary>
    /// Provides an adapter for the <see cref="PowerActivity" />.
    /// </summary>
    public class PowerActivityAdapter : GenericRenderingAction
    {
        #region Fields

        // Parameters
        private const string ScriptProperty = "script";
        /// <summary>
        /// Ten variable slots, each created as a workflow-variable binding rather than a literal
        /// value; with the script and the eight names that follow, the set has the nineteen names
        /// that GetDefaultConfig and the OnImport count check rely on.
        /// </summary>
        private const string Variable1Property = "var1";
        private const string Variable2Property = "var2";
        private const string Variable3Property = "var3";
        private const string Variable4Property = "var4";
        private const string Variable5Property = "var5";
        private const string Variable6Property = "var6";
        private const string Variable7Property = "var7";
        private const string Variable8Property = "var8";
        private const string Variable9Property = "var9";
        private const string Variable10Property = "var10";
        /// <summary>
        /// Credential, debug, signature and impersonation names; the two password values are
        /// rewritten with PrefixEncryptedString during publishing.
        /// </summary>
        private const string UserNameProperty = "userName";
        private const string PasswordProperty = "password";
        private const string DebugProperty = "debug";
        private const string DebugUrlProperty = "debugUrl";
        private const string DebugOptionsProperty = "debugOptions";
        private const string SignatureProperty = "signature";
        private const string ImpersonationUserProperty = "impersonationUser";
        private const string ImpersonationPasswordProperty = "impersonationPassword";
        #endregion Fields

        #region Methods

        /// <summary>
        /// Adds the Activity to the specified Publish context on the parent workflow.
        /// </summary>
        /// <param name="context">The Adapter Activity context.</param>
        /// <returns>
        /// Always <c>NULL</c> as the action is always contained in a parent.
        /// </returns>
        public override CompositeActivity AddActivityToWorkflow(PublishContext context)
        {
            // The license and design-right checks run before any activity object is built or any
            // configuration is read.
            LicenseManager.ValidateFeatureLicense(PowerActivityConstants.FeatureId, true);
            PowerActivityUtility.EnsureDesignRight();
            PowerActivity activity = new PowerActivity();

            // The null-conditional call skips error-handling wiring entirely when the
            // configuration carries no ErrorHandling object.
            context.Config.ErrorHandling?.AssignTo(activity, PowerActivity.CaptureErrorsProperty, PowerActivity.ErrorOccurredOutputProperty, PowerActivity.ErrorMessageOutputProperty, context.Variables, context.ParentWorkflow);

            ActivityFlags nwFlags = new ActivityFlags();
            nwFlags.AddLabelsFromConfig(context.Config);
            nwFlags.AssignTo(activity);

            // Lookups here use the dictionary indexer, so a configuration lacking any of these
            // names throws KeyNotFoundException instead of leaving the property unset.
            Dictionary<string, ActivityParameterHelper> parameterHelpers = context.Config.GetParameterHelpers();

            parameterHelpers[ScriptProperty].AssignTo(activity, PowerActivity.ScriptProperty, context);
            parameterHelpers[Variable1Property].AssignTo(activity, PowerActivity.Variable1Property, context);
            parameterHelpers[Variable2Property].AssignTo(activity, PowerActivity.Variable2Property, context);
            parameterHelpers[Variable3Property].AssignTo(activity, PowerActivity.Variable3Property, context);
            parameterHelpers[Variable4Property].AssignTo(activity, PowerActivity.Variable4Property, context);
            parameterHelpers[Variable5Property].AssignTo(activity, PowerActivity.Variable5Property, context);
            parameterHelpers[Variable6Property].AssignTo(activity, PowerActivity.Variable6Property, context);
            parameterHelpers[Variable7Property].AssignTo(activity, PowerActivity.Variable7Property, context);
            parameterHelpers[Variable8Property].AssignTo(activity, PowerActivity.Variable8Property, context);
            parameterHelpers[Variable9Property].AssignTo(activity, PowerActivity.Variable9Property, context);
            parameterHelpers[Variable10Property].AssignTo(activity, PowerActivity.Variable10Property, context);
            parameterHelpers[DebugProperty].AssignTo(activity, PowerActivity.DebugProperty, context);
            parameterHelpers[DebugUrlProperty].AssignTo(activity, PowerActivity.DebugUrlProperty, context);
            parameterHelpers[DebugOptionsProperty].AssignTo(activity, PowerActivity.DebugOptionsProperty, context);
            parameterHelpers[UserNameProperty].AssignTo(activity, PowerActivity.UserNameProperty, context);
            parameterHelpers[PasswordProperty].AssignTo(activity, PowerActivity.PasswordProperty, context);
            parameterHelpers[ImpersonationUserProperty].AssignTo(activity, PowerActivity.ImpersonationUserProperty, context);
            parameterHelpers[ImpersonationPasswordProperty].AssignTo(activity, PowerActivity.ImpersonationPasswordProperty, context);

            // Signing runs after all parameters are assigned but before the password fields are
            // rewritten further down.
            activity.SignScript();
            // PublishedBy records the login name of the web's current user, and PublishedAt uses
            // local server time.
            activity.PublishedBy = context.Web.CurrentUser.LoginName;
            activity.PublishedAt = DateTime.Now;
            string errorMessage = string.Empty;
            // Credentials are checked at publish time only when the store allows overriding the
            // impersonation user and a password is set; this sees the value as assigned, before
            // the encryption step below.
            if (PowerActivityStore.GetStore().AllowOverrideImpersonationUser && !string.IsNullOrEmpty(activity.ImpersonationPassword))
            {
                if (!PowerActivityUtility.ValidateUser(activity.ImpersonationUser, activity.ImpersonationPassword, out errorMessage))
                {
                    // A failed check aborts publishing with an ArgumentException whose message is
                    // ValidateUser's error text after a fixed product prefix.
                    throw new ArgumentException("GalvaTro 4 PowerShell: " + errorMessage);
                }
            }

            // The prefix test reads the raw configured value, so a password that already starts
            // with PrefixEncryptedString from an earlier publish is left as it is and not
            // encrypted twice.
            if (!string.IsNullOrEmpty(activity.ImpersonationPassword) && !parameterHelpers[ImpersonationPasswordProperty]
                                                                         .Value.StartsWith(PowerActivityConstants.PrefixEncryptedString))
            {
                activity.ImpersonationPassword = PowerActivityConstants.PrefixEncryptedString + PowerActivityUtility.EncryptString(activity.ImpersonationPassword);
            }

            // The password is encrypted from the configured helper value and stored with the
            // prefix; an empty value leaves activity.Password as assigned above.
            if (!string.IsNullOrEmpty(parameterHelpers[PasswordProperty].Value) && !parameterHelpers[PasswordProperty]
                                                                                    .Value.StartsWith(PowerActivityConstants.PrefixEncryptedString))
            {
                activity.Password = PowerActivityConstants.PrefixEncryptedString + PowerActivityUtility.EncryptString(parameterHelpers[PasswordProperty].Value);
            }

            // These three bindings connect the activity to the parent workflow's members named
            // "__context", "__item" and "__list", by the parent workflow's name.
            activity.SetBinding(PowerActivity.__ContextProperty, new ActivityBind(context.ParentWorkflow.Name, "__context"));
            activity.SetBinding(PowerActivity.__ListItemProperty, new ActivityBind(context.ParentWorkflow.Name, "__item"));
            activity.SetBinding(PowerActivity.__ListIdProperty, new ActivityBind(context.ParentWorkflow.Name, "__list"));
            // The activity is placed into the parent activity here, which is why the method
            // returns null instead of a new composite.
            context.ParentActivity.Activities.Add(activity);

            return null;
        }

        /// <summary>
        /// Returns the Activity Configuration for the action rendering.
        /// </summary>
        /// <param name="context">The render context.</param>
        /// <returns>The Activity Configuration.</returns>
        public override NWActionConfig GetConfig(RetrieveConfigContext context)
        {
            // Building on the default configuration ensures all nineteen names exist in the helper
            // dictionary before any value is read back from the activity.
            NWActionConfig config = this.GetDefaultConfig(context);

            Dictionary<string, ActivityParameterHelper> parameterHelpers = config.GetParameterHelpers();
            // Each RetrieveValue call copies one activity property into the matching parameter,
            // using the list id and variables to resolve its value.
            Activity activity = context.Activity;
            parameterHelpers[ScriptProperty].RetrieveValue(activity, PowerActivity.ScriptProperty, context.ListId, context.Variables);
            parameterHelpers[Variable1Property].RetrieveValue(activity, PowerActivity.Variable1Property, context.ListId, context.Variables);
            parameterHelpers[Variable2Property].RetrieveValue(activity, PowerActivity.Variable2Property, context.ListId, context.Variables);
            parameterHelpers[Variable3Property].RetrieveValue(activity, PowerActivity.Variable3Property, context.ListId, context.Variables);
            parameterHelpers[Variable4Property].RetrieveValue(activity, PowerActivity.Variable4Property, context.ListId, context.Variables);
            parameterHelpers[Variable5Property].RetrieveValue(activity, PowerActivity.Variable5Property, context.ListId, context.Variables);
            parameterHelpers[Variable6Property].RetrieveValue(activity, PowerActivity.Variable6Property, context.ListId, context.Variables);
            parameterHelpers[Variable7Property].RetrieveValue(activity, PowerActivity.Variable7Property, context.ListId, context.Variables);
            parameterHelpers[Variable8Property].RetrieveValue(activity, PowerActivity.Variable8Property, context.ListId, context.Variables);
            parameterHelpers[Variable9Property].RetrieveValue(activity, PowerActivity.Variable9Property, context.ListId, context.Variables);
            parameterHelpers[Variable10Property].RetrieveValue(activity, PowerActivity.Variable10Property, context.ListId, context.Variables);
            parameterHelpers[DebugProperty].RetrieveValue(activity, PowerActivity.DebugProperty, context.ListId, context.Variables);
            parameterHelpers[DebugUrlProperty].RetrieveValue(activity, PowerActivity.DebugUrlProperty, context.ListId, context.Variables);
            parameterHelpers[DebugOptionsProperty].RetrieveValue(activity, PowerActivity.DebugOptionsProperty, context.ListId, context.Variables);
            parameterHelpers[UserNameProperty].RetrieveValue(activity, PowerActivity.UserNameProperty, context.ListId, context.Variables);
            parameterHelpers[PasswordProperty].RetrieveValue(activity, PowerActivity.PasswordProperty, context.ListId, context.Variables);
            parameterHelpers[SignatureProperty].RetrieveValue(activity, PowerActivity.SignatureProperty, context.ListId, context.Variables);
            parameterHelpers[ImpersonationUserProperty].RetrieveValue(activity, PowerActivity.ImpersonationUserProperty, context.ListId, context.Variables);
            parameterHelpers[ImpersonationPasswordProperty].RetrieveValue(activity, PowerActivity.ImpersonationPasswordProperty, context.ListId, context.Variables);

            // Error handling is rebuilt from the activity's capture-errors, error-occurred and
            // error-message properties, replacing the empty ErrorHandling set by the default
            // configuration.
            config.ErrorHandling = ErrorHandling.BuildFrom(activity, PowerActivity.CaptureErrorsProperty, PowerActivity.ErrorOccurredOutputProperty, PowerActivity.ErrorMessageOutputProperty, context.Variables);
            return config;
        }

        /// <summary>
        /// Returns the default Activity Configuration for the action.
        /// </summary>
        /// <param name="context">The default configuration context.</param>
        /// <returns>The default configuration.</returns>
        public override NWActionConfig GetDefaultConfig(GetDefaultConfigContext context)
        {                
            // default config would be when the user drags the action 
            NWActionConfig config = new NWActionConfig(this) { ErrorHandling = new ErrorHandling(), Parameters = new ActivityParameter[19] };
            // Indices are not grouped by name: var1 to var4 sit at 1 to 4, var5 to var10 at 11 to
            // 16, and the impersonation pair at 17 and 18.
            config.Parameters[0] = CreateSimpleParameter(ScriptProperty, string.Empty, SPFieldType.Note);
            config.Parameters[1] = CreateVariableBindingParameter(Variable1Property);
            config.Parameters[2] = CreateVariableBindingParameter(Variable2Property);
            config.Parameters[3] = CreateVariableBindingParameter(Variable3Property);
            config.Parameters[4] = CreateVariableBindingParameter(Variable4Property);
            // Debug starts as the string "false" with a Boolean field type, and debug options
            // start as "-step"; the rest start as empty strings.
            config.Parameters[5] = CreateSimpleParameter(DebugProperty, "false", SPFieldType.Boolean);
            config.Parameters[6] = CreateSimpleParameter(DebugUrlProperty, string.Empty, SPFieldType.Note);
            config.Parameters[7] = CreateSimpleParameter(DebugOptionsProperty, "-step", SPFieldType.Note);
            config.Parameters[8] = CreateSimpleParameter(UserNameProperty, string.Empty, SPFieldType.Note);
            config.Parameters[9] = CreateSimpleParameter(PasswordProperty, string.Empty, SPFieldType.Note);
            config.Parameters[10] = CreateSimpleParameter(SignatureProperty, string.Empty, SPFieldType.Note);
            config.Parameters[11] = CreateVariableBindingParameter(Variable5Property);
            config.Parameters[12] = CreateVariableBindingParameter(Variable6Property);
            config.Parameters[13] = CreateVariableBindingParameter(Variable7Property);
            config.Parameters[14] = CreateVariableBindingParameter(Variable8Property);
            config.Parameters[15] = CreateVariableBindingParameter(Variable9Property);
            config.Parameters[16] = CreateVariableBindingParameter(Variable10Property);
            config.Parameters[17] = CreateSimpleParameter(ImpersonationUserProperty, string.Empty, SPFieldType.Note); 
            config.Parameters[18] = CreateSimpleParameter(ImpersonationPasswordProperty, string.Empty, SPFieldType.Note);
            config.TLabel = ActivityReferenceCollection.FindByAdapter(this).Name;   // adapter defines Label of the activity.
            config.IsValid = true;                                                  // Make this action valid immediately - we can handle no configuration fine.

            return config;
        }

    
        /// <summary>
        /// Validates the configuration.
        /// </summary>
        /// <param name="context">The Adapter Activity Context.</param>
        /// <returns><c>TRUE</c> if is valid; otherwise <c>FALSE</c>.</returns>
        public override bool ValidateConfig(ActivityContext context)
        {
            // Validation starts as valid and each failed check turns it false and adds a summary
            // entry, so several errors can be reported at once.
            bool isValid = true;

            try
            {
                Dictionary<string, ActivityParameterHelper> parameterHelpers = context.Configuration.GetParameterHelpers();

                // The script parameter must validate as a string; a failure is reported under the
                // "Script" label as an invalid parameter.
                if (!parameterHelpers[ScriptProperty].Validate(typeof(string), context))
                {
                    isValid = false;
                    this.validationSummary.AddError("Script", ValidationSummaryErrorType.InvalidParameter);
                }

                string errorMessage = string.Empty;
                // This check runs when override is allowed and a user name is given, whereas
                // publishing checks only when a password is given.
                if (PowerActivityStore.GetStore().AllowOverrideImpersonationUser && !string.IsNullOrEmpty(parameterHelpers[ImpersonationUserProperty].Value))
                {
                    if (!PowerActivityUtility.ValidateUser(parameterHelpers[ImpersonationUserProperty].Value, parameterHelpers[ImpersonationPasswordProperty].Value, out errorMessage))
                    {
                        isValid = false;
                        this.validationSummary.AddError(errorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                isValid = false;
                this.validationSummary.AddError(ex.Message);
            }

            return isValid;
        }

        /// <summary>
        /// Upgrades imported configurations that have fewer than nineteen parameters by appending
        /// any of the impersonation pair and var5 to var10 that are absent, then hands over to the
        /// base import.
        /// </summary>
        public override void OnImport(NWActionConfig activityConfig, ImportContext importContext)
        {
            Dictionary<string, ActivityParameterHelper> parameterHelpers = activityConfig.GetParameterHelpers();

            // The copy lets new parameters be appended; the helper dictionary was read before this
            // and is not refreshed as parameters are added.
            List<ActivityParameter> parameters = new List<ActivityParameter>(activityConfig.Parameters);
            // Configurations with nineteen or more parameters pass through unchanged, and only the
            // eight names checked below are ever added.
            if (parameterHelpers.Count < 19) //if it is old activty, then add new properties as parameters
            {
                if(!parameterHelpers.ContainsKey(ImpersonationUserProperty))
                {
                    // Appended parameters go to the end of the array, so an eleven-parameter
                    // configuration gets ImpersonationUser at index 11, ImpersonationPassword at
                    // 12 and var5 to var10 at 13 to 18, unlike the default layout.
                    ActivityParameter param = CreateSimpleParameter(ImpersonationUserProperty, String.Empty, SPFieldType.Note);
                    parameters.Add(param);
                }
                 
                if(!parameterHelpers.ContainsKey(ImpersonationPasswordProperty))
                {
                    ActivityParameter param = CreateSimpleParameter(ImpersonationPasswordProperty, String.Empty, SPFieldType.Note);
                    parameters.Add(param);
                }

                if (!parameterHelpers.ContainsKey(Variable5Property))
                {
                    ActivityParameter param = CreateVariableBindingParameter(Variable5Property);
                    parameters.Add(param);
                }

                if (!parameterHelpers.ContainsKey(Variable6Property))
                {
                    ActivityParameter param = CreateVariableBindingParameter(Variable6Property);
                    parameters.Add(param);
                }

                if (!parameterHelpers.ContainsKey(Variable7Property))
                {
                    ActivityParameter param = CreateVariableBindingParameter(Variable7Property);
                    parameters.Add(param);
                }

                if (!parameterHelpers.ContainsKey(Variable8Property))
                {
                    ActivityParameter param = CreateVariableBindingParameter(Variable8Property);
                    parameters.Add(param);
                }

                if (!parameterHelpers.ContainsKey(Variable9Property))
                {
                    ActivityParameter param = CreateVariableBindingParameter(Variable9Property);
                    parameters.Add(param);
                }

                if (!parameterHelpers.ContainsKey(Variable10Property))
                {
                    ActivityParameter param = CreateVariableBindingParameter(Variable10Property);
                    parameters.Add(param);
                }

                // The array is replaced only inside this branch, before the base import sees the
                // configuration.
                activityConfig.Parameters = parameters.ToArray();
            }

            base.OnImport(activityConfig, importContext);
        }

        /// <summary>
        /// Builds the summary view of the action.
        /// </summary>
        /// <param name="context">The summary context.</param>
        /// <returns>An Action Summary.</returns>
        public override ActionSummary BuildSummary(ActivityContext context)
        {
            Dictionary<string, ActivityParameterHelper> parameterHelpers = context.Configuration.GetParameterHelpers();

            // The script is HTML-encoded before being placed after the bold label, so a script
            // text "a<b" appears as "a&lt;b" in the summary markup.
            return new ActionSummary(string.Format("<b>PowerShell Script: </b><br/>{0}", HttpUtility.HtmlEncode(parameterHelpers[ScriptProperty].Value)));
        }

        #region Helper Methods

        /// <summary>
        ///  Creates a parameter that is bound to a workflow variable.
        /// </summary>
        /// <param name="name"> name of the parameter</param>
        /// <returns> returns the parameter to be assigned to the vairale activity configuration</returns>       
        private ActivityParameter CreateVariableBindingParameter(string name)
        {
            // The binding starts as an empty NWWorkflowVariable, so the slot has no variable
            // assigned until the designer sets one.
            return new ActivityParameter()
                           {
                               Name = name,
                               Variable = new NWWorkflowVariable()
                           };
        }

        /// <summary>
        ///  Creates a parameter holding a primitive value.
        /// </summary>
        /// <param name="name"> name of the parameter</param>
        /// <param name="value"> value of the parameter which we set initially when the activity will be added to the workflow</param>
        /// <param name="fldType"> represents the type of the parameter</param>
        /// <returns> returns the parameter to be assigned to the activity configuration</returns>
        private ActivityParameter CreateSimpleParameter(string name, string value, SPFieldType fldType)
        {
            ActivityParameter parameter = new ActivityParameter();

            parameter.Name = name;
            parameter.PrimitiveValue = new PrimitiveValue();
            parameter.PrimitiveValue.Value = value;
            // The value type is the enum member's name, so SPFieldType.Note gives "Note" and
            // SPFieldType.Boolean gives "Boolean".
            parameter.PrimitiveValue.ValueType = fldType.ToString();
            return parameter;
        }

        #endregion Helper Methods

        #endregion Methods
    }
}
