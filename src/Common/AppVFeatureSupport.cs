/*
 * Reads an on/off switch for one feature from the local machine registry, using the enum member's
 * name as the value name under FeatureKey. A missing value or one that does not parse as a boolean
 * counts as disabled, and the lookup, any problem and the result are all logged.
 */
namespace Obrotro.VirtApp.Vda.Common
{
    using System;
    using System.Globalization;
    using Microsoft.Win32;
    using Studio.PowerShellManager;

    /// <summary>
    /// Utility to determine if AppV (App-V Server and client) are supported in this environment.
    /// </summary>
    public static class AppVFeatureSupport
    {
        /// <summary>
        /// Global value to signal all of AppV is enabled
        /// </summary>
        public const string FeatureKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\AppV\Features\";

        public static bool IsFeatureEnabled(AppVFeature appVFeature)
        {
            var isSupported = false;
            
            // This name is also the registry value name, so renaming an enum member changes which
            // registry value is read.
            var featureName = Enum.GetName(typeof(AppVFeature), appVFeature);
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Querying AppV feature support: {0}", featureName));
                        
            // Passing null as the default makes a missing key and a missing value look the same:
            // both give null and land in the else branch.
            var featureValue = Registry.GetValue(FeatureKey, featureName, null);
            if (featureValue != null)
            {
                // bool.TryParse takes only "True" or "False", in any case, so a DWORD such as 1
                // becomes "1" and reads as disabled; a failed parse also leaves isSupported false.
                if (!bool.TryParse(featureValue.ToString(), out isSupported))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The AppV feature value '{0}' is not valid", featureValue.ToString()));
                }
            }
            else
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "AppV feature value not found: {0}", featureName));
            }

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "{0}={1}", featureName, isSupported));
            return isSupported;
        } 
    }
}
