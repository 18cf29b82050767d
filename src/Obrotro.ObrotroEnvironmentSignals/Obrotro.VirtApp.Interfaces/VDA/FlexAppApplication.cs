/*
 * Builds a packaged application from a semicolon-separated start-details policy, or from its split
 * elements, and keeps the text form in StartDetailsPolicy. The four-argument constructor requires
 * the source path to be an absolute, non-http path that is UNC or on a network drive, with no
 * invalid path or file-name characters. Equality and hashing compare source path and target
 * ignoring case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrotro.VirtApp.Vda.Common
{
    [CLSCompliant(true)]
    public class FlexAppApplication : PackagedApplication
    {
        #region Properties

        public string Target { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Splitting on ';' and rejoining gives back the same text, so this assignment matches what
        /// the chained constructor already stored.
        /// </summary>
        public FlexAppApplication(string FlexAppStartDetailsPolicy) : this(FlexAppStartDetailsPolicy.Split(new[] { ';' }))
        {
            StartDetailsPolicy = FlexAppStartDetailsPolicy;
        }

        /// <summary>
        /// Needs at least five elements, or ElementAt throws. Element 4 becomes the identifier and
        /// element 3 the link index. For example, "x;\\srv\share\a.vhdx;T;7;App" gives source
        /// "\\srv\share\a.vhdx", target "T", index "7" and identifier "App".
        /// </summary>
        public FlexAppApplication(IEnumerable<string> FlexAppStartDetailsPolicyElements) : this(FlexAppStartDetailsPolicyElements.ElementAt(1), FlexAppStartDetailsPolicyElements.ElementAt(2), FlexAppStartDetailsPolicyElements.ElementAt(4), FlexAppStartDetailsPolicyElements.ElementAt(3))
        {
            StartDetailsPolicy = string.Join(";", FlexAppStartDetailsPolicyElements);
        }

        public FlexAppApplication(string sourcePath, string target, string applicationLinkName, string linkIndex)
        {
            //Validate data
            if (!Uri.TryCreate(sourcePath, UriKind.Absolute, out var result))
            {
                throw new ArgumentException("The value must be a valid unc or network mapped path", nameof(sourcePath));
            }

            if (result.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The value must be a valid unc or network mapped path", nameof(sourcePath));
            }

            // A drive-letter path such as "Z:\apps\a.vhdx" passes only if Z: is a network drive,
            // so local drives are rejected.
            if (!result.IsUnc && new DriveInfo(Path.GetPathRoot(sourcePath)).DriveType != DriveType.Network)
            {
                throw new ArgumentException("The value must be a valid unc or network mapped path", nameof(sourcePath));
            }

            if (sourcePath.ToCharArray().Intersect(Path.GetInvalidPathChars()).Any() || Path.GetFileName(sourcePath).ToCharArray().Intersect(Path.GetInvalidFileNameChars()).Any())
            {
                throw new ArgumentException("The value contains illegal characters in the path or filename", nameof(sourcePath));
            }

            SourcePath = sourcePath;
            Target = target;
            ApplicationIdentifier = applicationLinkName;
            LinkIndex = linkIndex;
            OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        #endregion

        public override int GetHashCode()
        {
            // Upper-casing tracks the case-insensitive Equals, and multiplying by 397 mixes the
            // two hashes.
            return ((SourcePath != null ? SourcePath.ToUpperInvariant().GetHashCode() : 0) * 397) ^ (Target != null ? Target.ToUpperInvariant().GetHashCode() : 0);
        }

        public override bool Equals(object obj)
        {
            // The exact type check makes an instance of a subclass never equal to this class.
            if (obj == null || obj.GetType() != typeof(FlexAppApplication))
            {
                return false;
            }

            if (!(obj is FlexAppApplication other))
            {
                return false;
            }

            return string.Equals(SourcePath, other.SourcePath, StringComparison.OrdinalIgnoreCase) && string.Equals(Target, other.Target, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return ApplicationIdentifier;
        }
    }
}
