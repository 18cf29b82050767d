// Stand-in for Windows identities (System.Security.Principal.WindowsIdentity and SecurityIdentifier),
// which throw PlatformNotSupportedException off Windows. Compiled into the library only when the build
// is not on Windows. The current user is the process's Unix user, with the SID that Samba gives Unix
// users, S-1-22-1-<uid>. There is no directory to translate SIDs with.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity : IDisposable
    {
        internal WindowsIdentity(string sUserPrincipalName)
        {
            Name = sUserPrincipalName;
        }

        internal string Name { get; }

        internal SecurityIdentifier User { get; private set; }

        internal IntPtr Token
        {
            get { return IntPtr.Zero; }
        }

        internal static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity(Environment.UserName)
            {
                User = new SecurityIdentifier(string.Format(CultureInfo.InvariantCulture, "S-1-22-1-{0}", getuid()))
            };
        }

        public void Dispose()
        {
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }

    internal sealed class SecurityIdentifier
    {
        internal SecurityIdentifier(string sddlForm)
        {
            Value = sddlForm;
        }

        /// <summary>
        /// Reads the binary form: revision, sub-authority count, 6-byte big-endian authority, then little-endian 4-byte sub-authorities.
        /// </summary>
        internal SecurityIdentifier(byte[] binaryForm, int offset)
        {
            var authority = binaryForm.Skip(offset + 2).Take(6).Aggregate(0L, (total, b) => (total << 8) | b);
            var subAuthorities = Enumerable.Range(0, binaryForm[offset + 1])
                .Select(i => BitConverter.ToUInt32(binaryForm, offset + 8 + (4 * i)).ToString(CultureInfo.InvariantCulture));
            Value = string.Join("-", new[] { "S", binaryForm[offset].ToString(CultureInfo.InvariantCulture), authority.ToString(CultureInfo.InvariantCulture) }.Concat(subAuthorities));
        }

        internal string Value { get; }

        internal IdentityReference Translate(Type targetType)
        {
            throw new IdentityNotMappedException(string.Format(CultureInfo.InvariantCulture, "No directory can translate '{0}' here.", Value));
        }

        public override string ToString()
        {
            return Value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as SecurityIdentifier;
            return other != null && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
        }
    }
}
