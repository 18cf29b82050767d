using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Packaged or UWP application.
    /// </summary>
    public abstract class PackagedApplication : AppVEntity
    {
        public const string RawStartDetailMetaKey = "RawStartDetails";

        /// <summary>
        /// Gets or sets the application identifier for this application (app_id for UWP)
        /// </summary>
        public string ApplicationIdentifier { get; protected set; }

        /// <summary>
        /// Gets or sets source path of application
        /// </summary>
        public string SourcePath { get; protected set; }

        /// <summary>
        /// Gets or sets Real link index
        /// </summary>
        public string LinkIndex { get; protected set; }

        /// <summary>
        /// Gets or sets start details in Intune Msix or UWPPolicy format
        /// </summary>
        public virtual string StartDetailsPolicy
        {
            get => GetMetaValue(RawStartDetailMetaKey);
            set
            {
                // Throws InvalidOperationException if the key is present more than once, ignoring
                // case.
                var itemExists = OptionalMetadata.SingleOrDefault(exists => exists.Key.Equals(RawStartDetailMetaKey, StringComparison.OrdinalIgnoreCase));
                // A missing key yields the default pair with a null key. The first value written,
                // even null, is kept and later writes are silently dropped.
                if (!itemExists.Equals(default(KeyValuePair<string, string>)))
                {
                    // Immutable original start policy
                    return;
                }

                OptionalMetadata.Add(new KeyValuePair<string, string>(RawStartDetailMetaKey, value));
            }
        }
    }
}
