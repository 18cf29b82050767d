/*
 * Models an MSIX package identified by package name, publisher and version, built either from
 * those values directly or from a semicolon-separated start-details policy string. The string
 * constructors pass through to the field constructor, which checks the source path unless the
 * package sits in the local WindowsApps folder. The string constructors then record the raw policy
 * once in the base class metadata. Equality and hashing ignore case and use only name, publisher
 * and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management.Automation;

namespace Obrotro.VirtApp.Vda.Common
{
    [CLSCompliant(true)]
    public class MsixApplication : PackagedApplication
    {
        public const string VersionConstant = "Version";

        /// <summary>
        /// Full name of package.
        /// </summary>
        public string PackageName { get; private set; }

        public string PackageFamilyName { get; set; }

        /// <summary>
        /// The publisher and certificate distinguished name inside registry
        /// </summary>
        public string Publisher { get; private set; }

        /// <summary>
        /// The major.minor.build.revision version of the package
        /// </summary>
        public string Version { get; private set; }

        public MsixApplication(string msixStartDetailsPolicy) : this(msixStartDetailsPolicy.Split(';'))
        {
            StartDetailsPolicy = msixStartDetailsPolicy;
        }

        public MsixApplication(IEnumerable<string> msixStartDetailsPolicyElements) :
            this(msixStartDetailsPolicyElements.ElementAt(2),
                 msixStartDetailsPolicyElements.ElementAt(3),
                 msixStartDetailsPolicyElements.ElementAt(4),
                 msixStartDetailsPolicyElements.ElementAt(5),
                 msixStartDetailsPolicyElements.ElementAt(1))
        {
            StartDetailsPolicy = string.Join(';'.ToString(), msixStartDetailsPolicyElements);
        }

        public MsixApplication(string packageName, string publisher, string version, string applicationIdentifier, string sourcePath)
        {
            // This is a case-sensitive prefix test, so paths under the installed-packages folder
            // skip all checks below, including the version check.
            if (!sourcePath.StartsWith("C:\\Program Files\\WindowsApps"))
            {
                if (!System.Version.TryParse(version, out var _))
                {
                    throw new ArgumentException($"The value must be a valid version string", nameof(version));
                }

                if (!Uri.TryCreate(sourcePath, UriKind.Absolute, out var sharePathUri))
                {
                    throw new ArgumentException($"The value must be a valid http(s), unc or network mapped path", nameof(sourcePath));
                }

                // UNC paths, schemes starting with "http" and drive paths on a network drive pass;
                // "C:\pkgs\a.msix" parses as a local file URI and is rejected.
                if (!sharePathUri.IsUnc && !sharePathUri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                    new DriveInfo(Path.GetPathRoot(sourcePath)).DriveType != DriveType.Network)
                {
                    throw new ArgumentException($"The value must be a valid http(s), unc or network mapped path", nameof(sourcePath));
                }

                var listOfPathChars = sourcePath.ToCharArray();
                if (listOfPathChars.Intersect(Path.GetInvalidPathChars()).Any() || Path.GetFileName(sourcePath).ToCharArray().Intersect(Path.GetInvalidFileNameChars()).Any())
                {
                    throw new ArgumentException("The value contains illegal characters in the path or filename", nameof(sourcePath));
                }
            }

            PackageName = packageName;
            Publisher = publisher;
            Version = version;
            ApplicationIdentifier = applicationIdentifier;
            SourcePath = sourcePath;
            // The chained field constructor runs before the string constructors' bodies, so this
            // list exists when they set StartDetailsPolicy.
            OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Upper-casing keeps hashes consistent with the case-insensitive Equals, so "App"
                // and "APP" hash alike.
                int hashCode = PackageName != null ? PackageName.ToUpperInvariant().GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Publisher != null ? Publisher.ToUpperInvariant().GetHashCode() : 0);
                hashCode = hashCode ^ (Version != null ? Version.ToUpperInvariant().GetHashCode() : 0);
                return hashCode;
            }
        }

        public override bool Equals(Object obj)
        {
            // The exact type check means a subclass instance never equals a MsixApplication.
            if (obj == null || obj.GetType() != typeof(MsixApplication))
                return false;

            MsixApplication other = obj as MsixApplication;
            return other != null
                && string.Equals(this.PackageName, other.PackageName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.Publisher, other.Publisher, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() => ApplicationIdentifier;
    }
}
