using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Helpers shared by the VDA's packaged application code.
    /// </summary>
    public static class SingleAdminHelper
    {
        /// <summary>
        /// Marks a message as an error for the log.
        /// </summary>
        public static string AsError(string message)
        {
            return "ERROR: " + message;
        }

        /// <summary>
        /// Replaces each character that can't stand in a Windows file name with '_'.
        /// </summary>
        public static string EscapeBrokerAppName(string name)
        {
            // Only these nine characters are replaced and each one maps to a single '_', so the
            // length never changes: "A/B:C" gives "A_B_C". Control characters pass through
            // unchanged. A null name throws ArgumentNullException from Select.
            return new string(name.Select(c => "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray());
        }

        /// <summary>
        /// Reads the App-V package metadata of an App-V client package object, skipping the fields it lacks or leaves empty.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetAppVPackageOptionalMetadata(PSObject package)
        {
            var optionalMetadata = new List<KeyValuePair<string, string>>();
            // The result keeps the order of this array and leaves out any field that has no value.
            var optionalMetadataFields = new[]
            {
                AppVApplication.VersionConstant, AppVApplication.IsPublishedToUserConstant, AppVApplication.UserPendingConstant,
                AppVApplication.InUseConstant, AppVApplication.InUseByCurrentUserConstant
            };

            foreach (var optionalMetadataField in optionalMetadataFields)
            {
                try
                {
                    // The indexer gives null for a property the object lacks, and the null check
                    // then skips it.
                    var value = package.Properties[optionalMetadataField]?.Value;
                    if (value != null)
                    {
                        optionalMetadata.Add(new KeyValuePair<string, string>(optionalMetadataField, value.ToString()));
                    }
                }
                catch (GetValueInvocationException ex)
                {
                    Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        "Error while trying to retrieve optional package meta data: {0}",
                        ex.Message),
                        true,
                        nameof(GetAppVPackageOptionalMetadata));
                }
            }

            return optionalMetadata;
        }

        /// <summary>
        /// Makes the packaged application of the kind that the first start-details element names.
        /// </summary>
        public static PackagedApplication MakePackagedApplication(string[] elements)
        {
            // The kind is matched without regard to case. An empty array throws
            // IndexOutOfRangeException. Each constructor gets the whole array, with the kind still
            // at index 0.
            switch (elements[0].ToUpperInvariant())
            {
                case "APPV":
                    return new AppVApplication(elements);
                case "MSIX":
                    return new MsixApplication(elements);
                case "APPATTACH":
                    return new AppAttachApplication(elements);
                case "FLEXAPP":
                    return new FlexAppApplication(elements);
                default:
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Unknown packaged application kind '{0}'", elements[0]), nameof(elements));
            }
        }

        /// <summary>
        /// Finds the start-details policy, among the application, MSIX and App Attach policies, that holds the identifier as one of its elements.
        /// </summary>
        /// <returns>The start-details policy, or null when none holds the identifier.</returns>
        public static string ExpandIdentifierToStartDetailsPolicy(string identifier)
        {
            // The array's order decides which policy wins when more than one holds the identifier:
            // application first, then MSIX, then App Attach. Reading is lazy, so the later blobs
            // are not read once a match is found. The identifier must equal a whole ';' element:
            // "x" does not match "ax;b".
            return new[] { BlobType.ApplicationStartDetails, BlobType.MsixStartDetails, BlobType.AppAttachStartDetails }
                .SelectMany(PowerShellHelper.GetRegistryBinaryObjectStrings)
                .FirstOrDefault(policy => policy.Split(';').Any(element => element.Equals(identifier, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
