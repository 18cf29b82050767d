using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.VirtApp.Vda.Common
{
    [CLSCompliant(true)]
    public class AppVEntity
    {
        public List<KeyValuePair<string, string>> OptionalMetadata { get; set; }

        public AppVEntity()
        {
            this.OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Returns value for a metadata.
        /// </summary>
        /// <param name="key">Metadata key whose value needs to be fetched.</param>
        /// <returns>Value of metadata key.</returns>
        public string GetMetaValue(string key)
        {
            // Keys match ignoring case. Two entries sharing a key throw InvalidOperationException,
            // and an entry with a null key throws in the lambda.
            var value = this.OptionalMetadata.SingleOrDefault(exists => exists.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // A missing key gives string.Empty, never null.
            return !value.Equals(default(KeyValuePair<string, string>)) ? value.Value : string.Empty;
        }
    }
}
