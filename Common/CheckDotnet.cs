/*
 * Decides whether a usable .NET Framework is installed by walking a chain of version tests over
 * one NDP setup key. The caller links the tests with SetSuccessor and calls CheckDotnetSetup on
 * the first one. Each test reads DWORDs through ReadDword and answers through IsInstalled. The
 * walk ends with true at the first test that passes, and with false after the last test, which has
 * no successor.
 */
using System;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// A chain of .NET Framework checks on the NDP setup key: each link passes when its version is
    /// installed, else asks its successor.
    /// </summary>
    public abstract class CheckDotnetSetupBase
    {
        private CheckDotnetSetupBase mSuccessor;

        public void SetSuccessor(CheckDotnetSetupBase successor)
        {
            mSuccessor = successor;
        }

        public bool CheckDotnetSetup(RegistryKey ndpKey)
        {
            // A null key fails the whole check at once, and no successor is asked.
            if (ndpKey == null)
            {
                Logger.Error("No .NET setup key");
                return false;
            }
            try
            {
                if (IsInstalled(ndpKey))
                {
                    Logger.Info("{0} passed", GetType().Name);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // An exception from IsInstalled counts as "not installed", so the successor still
                // gets its turn.
                Logger.Error("{0} failed: {1}", GetType().Name, ex.Message);
            }
            return mSuccessor != null && mSuccessor.CheckDotnetSetup(ndpKey);
        }

        protected abstract bool IsInstalled(RegistryKey ndpKey);

        protected static int ReadDword(RegistryKey ndpKey, string subKey, string name)
        {
            using (RegistryKey key = ndpKey.OpenSubKey(subKey))
            {
                // A missing subkey or value reads as 0, which fails every test here. A value that
                // cannot be converted to an int throws, and CheckDotnetSetup catches that.
                return key == null ? 0 : Convert.ToInt32(key.GetValue(name, 0));
            }
        }
    }

    /// <summary>.NET 4.5 or later: v4\Full Release 378389 or more.</summary>
    public class CheckDotnet45Full : CheckDotnetSetupBase
    {
        protected override bool IsInstalled(RegistryKey ndpKey)
        {
            return ReadDword(ndpKey, @"v4\Full", "Release") >= 378389;
        }
    }

    /// <summary>.NET 4 full profile: v4\Full Install 1.</summary>
    public class CheckDotnet4Full : CheckDotnetSetupBase
    {
        protected override bool IsInstalled(RegistryKey ndpKey)
        {
            return ReadDword(ndpKey, @"v4\Full", "Install") == 1;
        }
    }

    /// <summary>.NET 3.5: v3.5 Install 1.</summary>
    public class CheckDotnet35Full : CheckDotnetSetupBase
    {
        protected override bool IsInstalled(RegistryKey ndpKey)
        {
            return ReadDword(ndpKey, "v3.5", "Install") == 1;
        }
    }
}
