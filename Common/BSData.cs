using System;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// What an upgrade keeps from the previous installation: the user info and the boot-parameter
    /// codes in %TEMP% files, and the old folders moved aside.
    /// </summary>
    public class BSData
    {
        private static string CodesBackupFile
        {
            get { return Path.Combine(Path.GetTempPath(), Strings.CodesBackupFileName); }
        }

        /// <summary>
        /// "Name value" lines, read back by the installer's RestoreUserInfoRegistry.
        /// </summary>
        public void BackUpUserInfo()
        {
            string file = Path.Combine(Path.GetTempPath(), Strings.UserInfoBackupFileName);
            try
            {
                File.WriteAllLines(file, new string[]
                {
                    "RegisteredEmail " + RegistryManager.Instance.RegisteredEmail,
                    "Token " + RegistryManager.Instance.Token,
                    "IsPremium " + RegistryManager.Instance.IsPremium
                });
                Logger.Info("Backed up the user info to {0}", file);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not back up the user info to {0}: {1}", file, ex.ToString());
            }
        }

        /// <summary>
        /// Keeps the caCode, pcode and caSelector entries of the Android VM's boot parameters as
        /// Name=Value lines.
        /// </summary>
        public void BackUpCaCodePCodeNCaSelector()
        {
            try
            {
                string caCode, pCode, caSelector;
                ParseCodes(RegistryManager.Instance.mVmKeys["Android"].BootParameters.Split(' '), out caCode, out pCode, out caSelector);
                File.WriteAllLines(CodesBackupFile, new string[] { "caCode=" + caCode, "pcode=" + pCode, "caSelector=" + caSelector });
                Logger.Info("Backed up caCode {0}, pcode {1}, caSelector {2} to {3}", caCode, pCode, caSelector, CodesBackupFile);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not back up the codes: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Reads back what BackUpCaCodePCodeNCaSelector kept; false (and empty codes) when there is
        /// no such file or it cannot be read.
        /// </summary>
        public static bool ReadCaCodePCodeNCaSelector(out string caCode, out string pCode, out string caSelector)
        {
            caCode = pCode = caSelector = "";
            try
            {
                if (!File.Exists(CodesBackupFile))
                {
                    return false;
                }
                ParseCodes(File.ReadAllLines(CodesBackupFile), out caCode, out pCode, out caSelector);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read the codes backup {0}: {1}", CodesBackupFile, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Picks the caCode, pcode and caSelector values (names case-insensitive) out of Name=Value
        /// entries.
        /// </summary>
        private static void ParseCodes(string[] entries, out string caCode, out string pCode, out string caSelector)
        {
            caCode = pCode = caSelector = "";
            foreach (string entry in entries)
            {
                string[] pair = entry.Split(new char[] { '=' }, 2);
                string value = pair.Length == 2 ? pair[1].Trim() : "";
                switch (pair[0].Trim().ToUpperInvariant())
                {
                    case "CACODE":
                        caCode = value;
                        break;
                    case "PCODE":
                        pCode = value;
                        break;
                    case "CASELECTOR":
                        caSelector = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Moves src to dst, replacing a stale dst; copies then deletes where a move is refused
        /// (e.g. across volumes). A missing src is nothing to do.
        /// </summary>
        public bool BackUpPreviousFoldersDuringUpgrade(string src, string dst)
        {
            Logger.Info("Backing up {0} to {1}", src, dst);
            try
            {
                if (!Directory.Exists(src))
                {
                    Logger.Info("{0} does not exist, nothing to back up", src);
                    return true;
                }
                if (Directory.Exists(dst))
                {
                    Directory.Delete(dst, true);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dst)));
                try
                {
                    Directory.Move(src, dst);
                }
                catch (Exception ex)
                {
                    Logger.Info("Move failed ({0}), copying instead", ex.Message);
                    Utils.CopyRecursive(src, dst);
                    Directory.Delete(src, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not back up {0} to {1}: {2}", src, dst, ex.ToString());
                return false;
            }
        }
    }
}
