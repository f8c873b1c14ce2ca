/*
 * Links the 32-bit registry view's copy of RegistryManager.Instance.BaseKeyPath to the 64-bit key
 * under HKLM, and removes that link again. IsSymlinkPresent checks the link through the managed
 * RegistryKey API by writing a probe value in one view and reading it from the other.
 * SymlinkCreator and RemoveRegistrySymlink call advapi32 and ntdll directly, because they need the
 * create-link and open-link options. All three read the same BaseKeyPath. Creating fails when the
 * 32-bit view already holds an ordinary key, so callers check presence first.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// On 64-bit Windows, links the 32-bit registry view of HKLM\Software\BrilaLix to the 64-bit
    /// key, so that 32-bit and 64-bit programs share one set of settings.
    /// </summary>
    public static class RegistrySymlinkUtils
    {
        /// <summary>
        /// The predefined HKEY_LOCAL_MACHINE handle; unchecked lets 0x80000002 fit an int, and new
        /// IntPtr(int) sign-extends it on 64-bit, matching how Windows defines predefined keys as a
        /// LONG cast to a handle.
        /// </summary>
        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        /// <summary>
        /// Passed only by SymlinkCreator; it makes the new key a link whose target is set through
        /// SymbolicLinkValue.
        /// </summary>
        private const int REG_OPTION_CREATE_LINK = 0x2;
        /// <summary>
        /// Opens the link key itself instead of the key it points to, which RemoveRegistrySymlink
        /// needs to inspect and delete the link.
        /// </summary>
        private const int REG_OPTION_OPEN_LINK = 0x8;
        private const int REG_CREATED_NEW_KEY = 1;
        private const int REG_LINK = 6;
        private const int KEY_ALL_ACCESS = 0xF003F;
        /// <summary>
        /// Selects the 32-bit registry view whatever the bitness of this process, so both native
        /// calls act on the 32-bit side.
        /// </summary>
        private const int KEY_WOW64_32KEY = 0x0200;
        private const int ERROR_FILE_NOT_FOUND = 2;
        /// <summary>
        /// Raised by this class itself when RegCreateKeyEx opened an existing key; no API returns
        /// it here.
        /// </summary>
        private const int ERROR_ALREADY_EXISTS = 183;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyEx(IntPtr hKey, string subKey, int reserved, string keyClass, int options,
            int samDesired, IntPtr securityAttributes, out IntPtr result, out int disposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr hKey, string valueName, int reserved, int type, byte[] data, int dataSize);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(IntPtr hKey, string valueName, IntPtr reserved, out int type, IntPtr data, IntPtr dataSize);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Deletes the key behind an open handle and returns an NTSTATUS (0 on success), not a
        /// Win32 error code.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtDeleteKey(IntPtr hKey);

        /// <summary>
        /// True where the 32-bit view already shows the 64-bit key: a probe value written through
        /// the 64-bit view is read back through the 32-bit one (always so with a single view).
        /// </summary>
        public static bool IsSymlinkPresent()
        {
            string basePath = RegistryManager.Instance.BaseKeyPath;
            // A fresh GUID in the name keeps the probe from clashing with a real setting or with
            // another probe running at the same time.
            string probe = "SymlinkProbe" + Guid.NewGuid().ToString("N");
            using (RegistryKey hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key64 = hklm64.CreateSubKey(basePath))
            {
                key64.SetValue(probe, 1);
                try
                {
                    // OpenSubKey returns null when the 32-bit view has no such key; the null check
                    // turns that into false.
                    using (RegistryKey key32 = hklm32.OpenSubKey(basePath))
                    {
                        bool isPresent = key32 != null && key32.GetValue(probe) != null;
                        Logger.Info("Registry symlink present: {0}", isPresent);
                        return isPresent;
                    }
                }
                finally
                {
                    // Runs even when the read throws; false means no exception when the value is
                    // already gone.
                    key64.DeleteValue(probe, false);
                }
            }
        }

        /// <summary>
        /// Creates the 32-bit view's BaseKeyPath as a link to \Registry\Machine\BaseKeyPath.
        /// </summary>
        public static void SymlinkCreator()
        {
            string basePath = RegistryManager.Instance.BaseKeyPath;
            IntPtr hKey;
            int disposition;
            // On success, disposition reports whether the key was newly created or an existing key
            // was opened.
            int rc = RegCreateKeyEx(HKEY_LOCAL_MACHINE, basePath, 0, null, REG_OPTION_CREATE_LINK,
                KEY_ALL_ACCESS | KEY_WOW64_32KEY, IntPtr.Zero, out hKey, out disposition);
            if (rc != 0)
            {
                throw new Win32Exception(rc, "RegCreateKeyEx of the registry link " + basePath + " failed");
            }
            try
            {
                // An existing key was opened rather than created, and the code refuses to put a
                // link value into it; the handle is still closed by the finally block.
                if (disposition != REG_CREATED_NEW_KEY)
                {
                    throw new Win32Exception(ERROR_ALREADY_EXISTS, "The 32-bit view already has a key " + basePath + " that is no link");
                }
                // The target is an NT native path, which addresses the 64-bit key.
                // Encoding.Unicode gives UTF-16 without a terminator: for basePath
                // "Software\BrilaLix" the target is 35 characters, so 70 bytes are written.
                byte[] target = Encoding.Unicode.GetBytes(@"\Registry\Machine\" + basePath);
                // The name SymbolicLinkValue and the type REG_LINK make the registry follow this
                // key to the target.
                rc = RegSetValueEx(hKey, "SymbolicLinkValue", 0, REG_LINK, target, target.Length);
                if (rc != 0)
                {
                    throw new Win32Exception(rc, "RegSetValueEx of SymbolicLinkValue failed");
                }
                Logger.Info("Created the registry link of the 32-bit view to HKLM\\{0}", basePath);
            }
            finally
            {
                // Closes the handle on success and on every throw after the create succeeded.
                RegCloseKey(hKey);
            }
        }

        /// <summary>
        /// Deletes the 32-bit view's link (not the key it points to); nothing to do where there is
        /// no link.
        /// </summary>
        public static void RemoveRegistrySymlink()
        {
            string basePath = RegistryManager.Instance.BaseKeyPath;
            IntPtr hKey;
            int rc = RegOpenKeyEx(HKEY_LOCAL_MACHINE, basePath, REG_OPTION_OPEN_LINK, KEY_ALL_ACCESS | KEY_WOW64_32KEY, out hKey);
            // The 32-bit view has no key at that path, so there is nothing to remove and no error.
            if (rc == ERROR_FILE_NOT_FOUND)
            {
                Logger.Info("No registry link to remove");
                return;
            }
            if (rc != 0)
            {
                throw new Win32Exception(rc, "RegOpenKeyEx of the registry link " + basePath + " failed");
            }
            try
            {
                int type;
                // Null data and size pointers ask only for the value's type. A failed query or a
                // type other than REG_LINK means an ordinary key, which is left untouched.
                if (RegQueryValueEx(hKey, "SymbolicLinkValue", IntPtr.Zero, out type, IntPtr.Zero, IntPtr.Zero) != 0 || type != REG_LINK)
                {
                    Logger.Info("The 32-bit view's {0} is no link, left alone", basePath);
                    return;
                }
                int status = NtDeleteKey(hKey);
                if (status != 0)
                {
                    // The NTSTATUS is not a Win32 error code, so it goes into the message in hex
                    // instead of being passed as the native error.
                    throw new Win32Exception(string.Format("NtDeleteKey of the registry link failed, NTSTATUS 0x{0:X8}", status));
                }
                Logger.Info("Removed the registry link of the 32-bit view");
            }
            finally
            {
                RegCloseKey(hKey);
            }
        }
    }
}
