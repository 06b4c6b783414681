/*
 * Holds the shared identifiers and strings used across the power activity code: solution and
 * feature GUIDs, module names, user-facing messages, the encrypted-value prefix, and a PowerShell
 * prelude.
 */
using System;

namespace GalvaTro.Nintex.Helper
{
    public class PowerActivityConstants
    {
        public static readonly Guid SolutionId = new Guid("69B82157-963C-4450-9D81-5C8E064A6434");
        public static readonly Guid FeatureId = new Guid("F0439CAA-7E60-4581-8FD1-F29199DCD987");
        public static readonly Guid PowerModuleFeatureId = new Guid("9f0ef66c-a361-46eb-94b9-c9011d0c0b2c");

        public const string CoreModuleName = "core";
        public const string TemplateModuleName = "template";
        internal const string AccessDeniedMessage = @"Access Denied! Only GalvaTro 4 PowerShell Designers are allowed to edit scripts.";
        internal const string LicenseName = "GalvaTro 4 PowerShell";
        /// <summary>
        /// DecryptString removes this prefix before Base64-decoding, so values may be stored with
        /// or without it.
        /// </summary>
        public const string PrefixEncryptedString = "encrypted::";
        /// <summary>
        /// Defines a global Add-PowerModule function that passes its -name argument to
        /// $this.ImportPowerModule and throws when the argument is missing. It also sets
        /// $ErrorActionPreference to 'Stop' so that script errors end the run.
        /// </summary>
        internal const string CoreScript =
        @"
			function global:Add-PowerModule([string]$name=$(throw 'Parameter -name is missing!'))
			{
				$this.ImportPowerModule($name)
			}  
			$ErrorActionPreference = 'Stop'
			";
    }
}
