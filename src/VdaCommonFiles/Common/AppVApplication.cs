/*
 * Describes one AppV package version, identified by a package GUID and a version GUID, built from
 * a semicolon-separated start-details string or from its parts. The string constructors split the
 * text and pass four of the pieces to the four-argument constructor, which checks both GUIDs and
 * the source path before storing anything. The two-argument constructor checks only the GUIDs,
 * sets no SourcePath, and builds the identifier from the two GUIDs. Equality and hashing depend
 * only on the two GUID strings, compared without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Obrotro.VirtApp.Vda.Common
{
    [CLSCompliant(true)]
    public class AppVApplication : PackagedApplication
    {
        public string PackageGuid { get; private set; }
        public string VersionGuid { get; set; }

        public const string VersionConstant = "Version";
        public const string IsPublishedToUserConstant = "IsPublishedToUser";
        public const string UserPendingConstant = "UserPending";
        public const string InUseConstant = "InUse";
        public const string InUseByCurrentUserConstant = "InUseByCurrentUser";

        /// <summary>
        /// Constructor for an AppV application
        /// Example: AppVStreamSourcePath=\\fileserver.example\AppV\AdobeReader11031.0_x86_en-US_42f9490a-163f-3b5f-875f-529afd624570.appv;AppPackageGuid=42f9490a-163f-3b5f-875f-529afd624570;AppVersionGuid=a62e76c5-26cf-453c-8de8-47ef0958ca98;AppPackageName=Adobe%20Reader%2011
        /// Note: usually, in this example, AppPackageName contains spaces and need to be decoded with Uri.DataUnescapeString() before being used; but Metaframe prevents control characters to be sent on a client machine if ICA string, hence the HTTP encoding.
        /// </summary>
        /// <param name="applicationStartDetailsPolicy">AppV name that the end user has typed in remote application manager</param>
        public AppVApplication(string applicationStartDetailsPolicy) : this(applicationStartDetailsPolicy.Split(';'))
        {
            this.StartDetailsPolicy = applicationStartDetailsPolicy;
        }

        /// <summary>
        /// The elements are taken by position: 1 is the source path, 2 the package GUID, 3 the
        /// version GUID and 4 the identifier. For "x;\\srv\s\p.appv;G1;G2;Name", G1 and G2 must
        /// parse as GUIDs and the identifier becomes "Name". Element 0 is unused, and fewer than
        /// five elements makes ElementAt throw.
        /// </summary>
        public AppVApplication(IEnumerable<string> applicationStartDetailsPolicyElements) : this(applicationStartDetailsPolicyElements.ElementAt(2), applicationStartDetailsPolicyElements.ElementAt(3), applicationStartDetailsPolicyElements.ElementAt(4), applicationStartDetailsPolicyElements.ElementAt(1))
        {
            this.StartDetailsPolicy = string.Join(";", applicationStartDetailsPolicyElements);
        }

        /// <summary>
        /// Constructor for an AppV package found on the machine by its package and version guids.
        /// </summary>
        public AppVApplication(string packageGuid, string versionGuid)
        {
            Guid guidResult;
            // Only the format is checked here; the original string is what gets stored, so the
            // braced and unbraced forms of the same GUID stay different strings.
            if (!Guid.TryParse(packageGuid, out guidResult))
                throw new ArgumentException(@"The value must be a valid guid", "packageGuid");

            if (!Guid.TryParse(versionGuid, out guidResult))
                throw new ArgumentException(@"The value must be a valid guid", "versionGuid");

            this.PackageGuid = packageGuid;
            this.VersionGuid = versionGuid;
            // For example, package "a1..." and version "b2..." give the identifier "a1..._b2...".
            this.ApplicationIdentifier = string.Format(CultureInfo.CurrentCulture, "{0}_{1}", packageGuid, versionGuid);
            this.OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        public AppVApplication(string packageGuid, string versionGuid, string applicationIdentifier, string sourcePath)
        {
            Guid guidResult;
            if (!Guid.TryParse(packageGuid, out guidResult))
                throw new ArgumentException(@"The value must be a valid guid", "packageGuid");

            if (!Guid.TryParse(versionGuid, out guidResult))
                throw new ArgumentException(@"The value must be a valid guid", "versionGuid");

            Uri uirResult;
            if (!Uri.TryCreate(sourcePath, UriKind.Absolute, out uirResult))
                throw new ArgumentException(@"The value must be a valid http(s), unc or network mapped path", "sourcePath");

            // A drive path such as "Z:\p.appv" parses as a file URI that is neither UNC nor http,
            // so it is accepted only if its drive is a network drive.
            if (!uirResult.IsUnc && !uirResult.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (new DriveInfo(Path.GetPathRoot(sourcePath)).DriveType != DriveType.Network)
                    throw new ArgumentException(@"The value must be a valid http(s), unc or network mapped path", "sourcePath");
            }

            if (sourcePath.ToCharArray().Intersect(Path.GetInvalidPathChars()).Any() || Path.GetFileName(sourcePath).ToCharArray().Intersect(Path.GetInvalidFileNameChars()).Any())
                throw new ArgumentException(@"The value contains illegal characters in the path or filename", "sourcePath");

            this.PackageGuid = packageGuid;
            this.VersionGuid = versionGuid;
            // An empty or null identifier falls back to the same "package_version" form that the
            // two-argument constructor uses.
            this.ApplicationIdentifier = string.IsNullOrEmpty(applicationIdentifier) ? string.Format(CultureInfo.CurrentCulture, "{0}_{1}", packageGuid, versionGuid) : applicationIdentifier;
            this.SourcePath = sourcePath;

            this.OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Only the two GUIDs are hashed, matching Equals, and they are upper-cased so that
                // strings differing only in case hash the same.
                var hashCode = (this.PackageGuid != null ? this.PackageGuid.ToUpperInvariant().GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (this.VersionGuid != null ? this.VersionGuid.ToUpperInvariant().GetHashCode() : 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            // The exact-type check keeps subclass instances from ever equalling an
            // AppVApplication.
            if (obj == null || obj.GetType() != typeof(AppVApplication))
                return false;
            var appVApplication = obj as AppVApplication;
            // Two instances with the same GUIDs are equal even if their SourcePath or
            // ApplicationIdentifier differ.
            return appVApplication != null && (string.Equals(this.PackageGuid, appVApplication.PackageGuid, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.VersionGuid, appVApplication.VersionGuid, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return this.ApplicationIdentifier;
        }
    }
}
