/*
 * Describes one AppAttach package and the application inside it, built either from a
 * semicolon-separated start-details string or from a path and an identifier. The string
 * constructors split the text, pass two of the pieces to the path constructor, and then store the
 * text as StartDetailsPolicy. The path constructor finds the disk image file by walking up the
 * path, then accepts it only if it is UNC, http(s) or on a mapped network drive. Equality and
 * hashing use four fields and ignore case, so instances can serve as dictionary keys or be
 * compared as sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrotro.VirtApp.Vda.Common
{
    [CLSCompliant(true)]
    public class AppAttachApplication : PackagedApplication
    {
        public string ParentFolder { get; private set; }
        public string PackageFullName { get; set; }
        public string PackageFamilyName { get; set; }

        /// <summary>
        /// Constructor for an AppAttach application
        /// Example: AppAttachSourcePath=\\fileserver.example\AppV\AppAttach\AdobeReader11031.0_x86_en-US_42f9490a-163f-3b5f-875f-529afd624570\Root\VFS\Package\AdobeReader11.0_x86_en-US.appv.vhd;ParentFolder=AppAttach;PackageFullName=AdobeReader11031.0_x86_en-US_42f9490a-163f-3b5f-875f-529afd624570
        /// </summary>
        /// <param name="appAttachStartDetailsPolicy">AppAttach name that the end user has typed in remote application manager</param>
        public AppAttachApplication(string appAttachStartDetailsPolicy) : this(appAttachStartDetailsPolicy.Split(';'))
        {
            this.StartDetailsPolicy = appAttachStartDetailsPolicy;
        }

        /// <summary>
        /// Element 0 is skipped: element 1 is the package root path and element 2 is the
        /// application identifier, so "x;\\srv\s\P.vhdx\Root;App1" gives the path
        /// "\\srv\s\P.vhdx\Root" and the identifier "App1". With fewer than three elements,
        /// ElementAt throws.
        /// </summary>
        public AppAttachApplication(IEnumerable<string> appAttachStartDetailsPolicyElements) : this(appAttachStartDetailsPolicyElements.ElementAt(1), appAttachStartDetailsPolicyElements.ElementAt(2))
        {
            this.StartDetailsPolicy = string.Join(";", appAttachStartDetailsPolicyElements);
        }

        public AppAttachApplication(string packageRootPath, string applicationIdentifier)
        {
            var rootDirectoryInfo = new DirectoryInfo(packageRootPath);
            // When no part of the path looks like a disk image, the given path itself is used as
            // SourcePath.
            this.SourcePath = this.findVhdSourcePath(rootDirectoryInfo) ?? packageRootPath;
            // ParentFolder and PackageFullName come from the path as given, not from the disk
            // image path, so for "\\srv\s\P.vhdx\Root" they are "P.vhdx" and "Root".
            this.ParentFolder = rootDirectoryInfo.Parent.Name;
            this.PackageFullName = rootDirectoryInfo.Name;

            Uri uirResult;
            if (!Uri.TryCreate(this.SourcePath, UriKind.Absolute, out uirResult))
                    throw new ArgumentException(@"The value must be a valid http(s), unc or network mapped path", "packageRootPath");
            
            // A drive path such as "Z:\pkg" parses as a file URI that is neither UNC nor http, so
            // it passes only if its drive is a network drive.
            if (!uirResult.IsUnc && !uirResult.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (new DriveInfo(Path.GetPathRoot(this.SourcePath)).DriveType != DriveType.Network)
                    throw new ArgumentException(@"The value must be a valid http(s), unc or network mapped path", "packageRootPath");
            }

            // The path-character check runs on SourcePath, but the file-name check runs on the
            // last part of packageRootPath.
            if (this.SourcePath.ToCharArray().Intersect(Path.GetInvalidPathChars()).Any() || Path.GetFileName(packageRootPath).ToCharArray().Intersect(Path.GetInvalidFileNameChars()).Any())
                throw new ArgumentException(@"The value contains illegal characters in the path or filename", "packageRootPath");

            this.ApplicationIdentifier = applicationIdentifier;

            this.OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Walks up from the given folder to the first ancestor whose extension starts with ".vhd",
        /// which also matches ".vhdx". For "\\srv\s\P.vhdx\Root", "Root" has no extension and its
        /// parent "P.vhdx" matches, so the result is "\\srv\s\P.vhdx". The method returns null once
        /// it passes the root.
        /// </summary>
        private string findVhdSourcePath(DirectoryInfo sourcePathDirectory)
        {
            if (sourcePathDirectory.Extension.StartsWith(".vhd"))
                return sourcePathDirectory.FullName;

            if (sourcePathDirectory.Parent != null)
                return this.findVhdSourcePath(sourcePathDirectory.Parent);

            return null;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Upper-casing before hashing keeps the hash consistent with Equals, which ignores
                // case; unchecked lets the multiplication wrap around instead of throwing.
                var hashCode = (this.SourcePath != null ? this.SourcePath.ToUpperInvariant().GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (this.ParentFolder != null ? this.ParentFolder.ToUpperInvariant().GetHashCode() : 0);
                hashCode = hashCode ^ (this.PackageFullName != null ? this.PackageFullName.ToUpperInvariant().GetHashCode() : 0);
                hashCode = hashCode ^ (this.ApplicationIdentifier != null ? this.ApplicationIdentifier.ToUpperInvariant().GetHashCode() : 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            // The exact-type check means a subclass instance never equals an AppAttachApplication,
            // even when all four fields match.
            if (obj == null || obj.GetType() != typeof(AppAttachApplication))
                return false;
            var appAttachApplication = obj as AppAttachApplication;
            return appAttachApplication != null && (string.Equals(this.SourcePath, appAttachApplication.SourcePath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.ParentFolder, appAttachApplication.ParentFolder, StringComparison.OrdinalIgnoreCase)
               && string.Equals(this.PackageFullName, appAttachApplication.PackageFullName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(this.ApplicationIdentifier, appAttachApplication.ApplicationIdentifier, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return this.ApplicationIdentifier;
        }
    }
}
