using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Windows system calls.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The special folders' CSIDL values.
        /// </summary>
        internal enum CSIDL
        {
            CSIDL_APPDATA = 0x001a,
            CSIDL_LOCAL_APPDATA = 0x001c,
            CSIDL_SYSTEM = 0x0025,
            CSIDL_PROGRAM_FILES = 0x0026,
            CSIDL_SYSTEMX86 = 0x0029,
            CSIDL_PROGRAM_FILESX86 = 0x002a,
            CSIDL_PROGRAM_FILES_COMMON = 0x002b,
            CSIDL_PROGRAM_FILES_COMMONX86 = 0x002c
        }

        /// <summary>
        /// Gets the path of a special folder (CSIDL values equal Environment.SpecialFolder values).
        /// </summary>
        internal static string GetSystemPath(int csidl)
        {
            // A number with no SpecialFolder member throws ArgumentException.
            return Environment.GetFolderPath((Environment.SpecialFolder)csidl);
        }

        /// <summary>
        /// Makes a new time-ordered guid.
        /// </summary>
        internal static Guid NewSequentialId()
        {
            // The leading bits hold the Unix time in milliseconds and the rest is random, so guids
            // made in the same millisecond have no set order.
            return Guid.CreateVersion7();
        }

        /// <summary>
        /// Expands the environment variables of a string for the user whose token is given.
        /// </summary>
        [DllImport("userenv.dll", EntryPoint = "ExpandEnvironmentStringsForUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ExpandEnvironmentStringsForSpecificUser(IntPtr token, StringBuilder source, StringBuilder destination, int size);
    }
}
