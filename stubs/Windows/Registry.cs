// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), which throws
// PlatformNotSupportedException off Windows. Compiled into the library only when the build is not on
// Windows. It reads $STUBS_STATE/registry.json: an object whose keys are full key paths
// (HKEY_LOCAL_MACHINE\SOFTWARE\..., matched case-insensitively) and whose values are objects of value
// names to a string (REG_SZ) or an array of strings (REG_MULTI_SZ). No state file is an empty registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        internal static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");

        /// <summary>
        /// Windows throws ArgumentException for a key name without a valid root; this stub only
        /// looks the name up.
        /// </summary>
        internal static object GetValue(string keyName, string valueName, object defaultValue)
        {
            var values = RegistryKey.ReadKey(keyName);
            if (values == null)
            {
                return null;
            }

            object value;
            return values.TryGetValue(valueName ?? string.Empty, out value) ? value : defaultValue;
        }
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string _name;

        internal RegistryKey(string name)
        {
            _name = name;
        }

        /// <summary>
        /// writable is ignored and the key stays read-only, whereas Windows opens it for writing
        /// when writable is true.
        /// </summary>
        internal RegistryKey OpenSubKey(string name, bool writable)
        {
            var subKeyName = _name + "\\" + name;
            return ReadKey(subKeyName) == null ? null : new RegistryKey(subKeyName);
        }

        /// <summary>
        /// Holds no handle: each read goes to the state file.
        /// </summary>
        public void Dispose()
        {
        }

        internal object GetValue(string name)
        {
            object value = null;
            ReadKey(_name)?.TryGetValue(name ?? string.Empty, out value);
            return value;
        }

        /// <summary>
        /// Reads the values of a key from the state file: null when the key is missing.
        /// </summary>
        internal static Dictionary<string, object> ReadKey(string keyName)
        {
            var stateFolder = Environment.GetEnvironmentVariable("STUBS_STATE");
            var stateFile = string.IsNullOrEmpty(stateFolder) ? null : Path.Combine(stateFolder, "registry.json");
            if (stateFile == null || !File.Exists(stateFile))
            {
                return null;
            }

            keyName = keyName.TrimEnd('\\');
            Dictionary<string, object> values = null;
            using (var document = JsonDocument.Parse(File.ReadAllText(stateFile)))
            {
                foreach (var key in document.RootElement.EnumerateObject())
                {
                    var name = key.Name.TrimEnd('\\');
                    if (name.Equals(keyName, StringComparison.OrdinalIgnoreCase))
                    {
                        values = key.Value.EnumerateObject().ToDictionary(
                            value => value.Name,
                            value => value.Value.ValueKind == JsonValueKind.Array
                                ? (object)value.Value.EnumerateArray().Select(item => item.GetString()).ToArray()
                                : value.Value.GetString(),
                            StringComparer.OrdinalIgnoreCase);
                    }
                    else if (values == null && name.StartsWith(keyName + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    }
                }
            }

            return values;
        }
    }
}
