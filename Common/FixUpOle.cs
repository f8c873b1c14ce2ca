using System;
using System.IO;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Repairs the registration of the OLE Automation type library (stdole2.tlb), which some
    /// machines have pointing at a wrong file.
    /// </summary>
    public static class FixUpOle
    {
        private const string OleTypeLibKey = @"TypeLib\{00020430-0000-0000-C000-000000000046}\2.0\0\win32";

        /// <summary>
        /// Checks that the win32 registration names stdole2.tlb in systemDir (null: the 32-bit
        /// system folder) and rewrites it when it does not; true when it is valid afterwards.
        /// </summary>
        public static bool FixOle(string systemDir)
        {
            try
            {
                string expected = Path.Combine(systemDir ?? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "stdole2.tlb");
                if (IsValid(expected))
                {
                    Logger.Info("OLE Automation type library registration is valid");
                    return true;
                }
                Logger.Info("Rewriting OLE Automation type library registration to {0}", expected);
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(OleTypeLibKey))
                {
                    key.SetValue("", expected, RegistryValueKind.String);
                }
                return IsValid(expected);
            }
            catch (Exception ex)
            {
                Logger.Error("FixOle failed: {0}", ex.ToString());
                return false;
            }
        }

        private static bool IsValid(string expected)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(OleTypeLibKey))
            {
                string current = key == null ? null : key.GetValue("") as string;
                Logger.Info("OLE Automation type library registered as '{0}'", current);
                return current != null && string.Equals(Environment.ExpandEnvironmentVariables(current).Trim('"'),
                    expected, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
