/*
 * Static helpers that an installer and uninstaller call to stop the emulator's services and
 * processes, back up and restore an HKLM key, move, copy and delete folders, grant access rights,
 * manage shortcuts, uninstall entries and firewall rules, and run external commands. State is
 * shared through the RegistryManager.Instance and Oem.Instance singletons and a few static fields,
 * so values read in one call, such as BackUpRegistryValue, are seen by later calls. Registry
 * backup works through a sibling key named after the original plus ".old": BackUpRegFile creates
 * it, BackUpRegistryValue and RestoreRegistry read it, and RestoreRegistry or
 * DeleteBackUpPostUpgrade remove it. Most public methods catch exceptions, log them, and report
 * failure as a false return rather than throwing.
 */
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Common.Interop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.IO;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    public static class InstallerUtils
    {
        public static bool sDiskFullFlag = false;
        /// <summary>
        /// Stays null until AddMessagingSupport assigns it, so any reader that runs before that
        /// call sees null.
        /// </summary>
        public static Dictionary<string, string[]> sOemWindowMapper;

        /// <summary>
        /// Called in GetScreenResolution with SM_CXSCREEN to get the primary screen's width in
        /// pixels.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int which);

        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        private const string PREFRENCE_FIRST_VERSION = "2.5.55.0";

        /// <summary>
        /// Native helper used only by CreateShorcut, which treats a return value of 0 as success.
        /// </summary>
        [DllImport("HD-ShortcutHandler.dll", CharSet = CharSet.Auto)]
        private static extern int CreateShortcut(String target, String shortcutName,
                String desc, String iconPath,
                String targetArgs, int initializeCom);

        /// <summary>
        /// Used by GetFolderPath with the CSIDL constants below; the path is written into the
        /// caller's StringBuilder.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint
                                           dwFlags, [Out]System.Text.StringBuilder pszPath);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        private const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;

        private const int CSIDL_COMMON_STARTMENU = 0x16;

        /// <summary>
        /// Milliseconds KillComServer waits after Kill, so 10 seconds; when the wait runs out it is
        /// only logged.
        /// </summary>
        private const int PROC_KILL_TIMEOUT = 10000;

        private const string mGmOldRegistryPath = "Software\\BrilaLixGameManager";

        // Define the managed signature to call the Win32 API
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(
            string lpExistingFileName,
            string lpNewFileName,
            MoveFileFlags dwFlags);

        // Define the dwFlags values for MoveFileEx.

        [Flags]
        public enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            /// <summary>
            /// Passed by DeleteRecursiveWithPendMove together with a null new name, which has
            /// Windows delete the file at the next restart.
            /// </summary>
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32
        }
        /// <summary>
        /// Result of RunCmd. StdOut gets each trimmed, non-blank output line followed by "\n";
        /// StdErr gets the error lines untrimmed.
        /// </summary>
        public class CmdRes
        {
            public int ExitCode;
            public string StdOut = "";
            public string StdErr = "";
        }

        /// <summary>
        /// Runs the quit program from the install directory and reports whether it exited with code
        /// 0; any exception, such as a missing executable, gives false.
        /// </summary>
        public static bool QuitBrilalix()
        {
            Logger.Info("QuitBrilaLix start");
            bool rc;
            try
            {
                // The executable name is Strings.EMUALTOR_NAME followed by "HD-Quit.exe", joined
                // to the install directory from the registry.
                string hdQuitPath = Path.Combine(RegistryManager.Instance.InstallDir, Strings.EMUALTOR_NAME + "HD-Quit.exe");
                Process proc = new Process();
                proc.StartInfo.FileName = hdQuitPath;
                proc.Start();
                // Waits with no timeout, so this call blocks for as long as the quit program runs.
                proc.WaitForExit();
                int ret = proc.ExitCode;
                Logger.Info("the exit code returned by quit process is {0}", ret);
                // Pauses a fixed two seconds after the quit program ends, on every path, before
                // the exit code is checked.
                Thread.Sleep(2000);

                if (ret == 0)
                {
                    Logger.Info("QuitBrilalix end, returning true");
                    rc = true;
                }
                else
                {
                    Logger.Info("QuitBrilalix end, returning false");
                    rc = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Caught exception when doing hd-quit err : {0}", ex.ToString());
                Logger.Info("QuitBrilalix end, returning false");
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Starts the run-app program and returns at once without waiting; a start failure is
        /// logged and not reported to the caller.
        /// </summary>
        public static void LaunchAppplayer()
        {
            try
            {
                string hdRunAppPath = Path.Combine(RegistryManager.Instance.InstallDir, Strings.EMUALTOR_NAME + "HD-RunApp.exe");
                // Process.Start with only a path uses the shell to open the file.
                Process.Start(hdRunAppPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to launch appplayer... Err : " + ex.ToString());
            }
        }

        /// <summary>
        /// Stops the emulator in a fixed order: three services, then the frontend, then four helper
        /// processes, then the COM server process.
        /// </summary>
        public static void StopAllBrilalixProcesses()
        {
            Logger.Info("StopAllBrilalixProcess start");
            try
            {

                // A throw in any step from here through KillProcessesByName jumps to the outer
                // catch, so the remaining steps are skipped for that call.
                Utils.StopService(Strings.BstHDPlusDrvName);
                Utils.StopService(Strings.BstHypervisorDrvName);
                Utils.StopService(Strings.BstLogRotatorServiceName);

                Utils.StopFrontend(string.Empty);

                // Every name is prefixed with Strings.EMUALTOR_NAME, as the executables are in
                // QuitBrilalix and LaunchAppplayer.
                Utils.KillProcessesByName(new string[] { Strings.EMUALTOR_NAME + "HD-Agent",
                                         Strings.EMUALTOR_NAME + "HD-ApkHandler",
                                         Strings.EMUALTOR_NAME + "HD-Adb",
                                         Strings.EMUALTOR_NAME + "HD-RunApp"
                                       });

                // KillComServer has its own try so its failure is logged as ignored and the method
                // still reaches its end log line.
                try
                {
                    KillComServer();
                }
                catch (Exception ex)
                {
                    Logger.Error("Ignoring error: {0}", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while trying to StopAllBrilalixProcesses." + ex.ToString());
            }
            Logger.Info("StopAllBrilalixProcess End");
        }

        /// <summary>
        /// The graceful quit's result is ignored; the forced stop always runs after it.
        /// </summary>
        public static void QuitBrilalixHard()
        {
            Logger.Info("QuitBrilalixHard start");
            QuitBrilalix();
            StopAllBrilalixProcesses();
            Logger.Info("QuitBrilalixHard end");
        }

        /// <summary>
        /// Splits a key path at its last backslash. Example: "Software\A\B\" loses the trailing
        /// slash, giving parentPath "Software\A" and subKeyName "B".
        /// </summary>
        private static void GetParentPath(string baseKeyPath, out string parentPath, out string subKeyName)
        {
            // The path must not be empty, or indexing Length - 1 throws.
            if (baseKeyPath[baseKeyPath.Length - 1].Equals('\\'))
            {
                baseKeyPath = baseKeyPath.Substring(0, baseKeyPath.Length - 1);
            }

            // A path with no backslash gives -1 here, and Substring(0, -1) then throws
            // ArgumentOutOfRangeException.
            int lastSlashIndex = baseKeyPath.LastIndexOf("\\");
            parentPath = baseKeyPath.Substring(0, lastSlashIndex);
            subKeyName = baseKeyPath.Substring(lastSlashIndex + 1, baseKeyPath.Length - (lastSlashIndex + 1));
        }

        /// <summary>
        /// Tests whether the backup sibling exists. Example: "Software\A\B" is checked as
        /// HKLM\Software\A\B.old.
        /// </summary>
        public static bool BackUpRegistryExists(string baseKeyPath)
        {
            string parentPath, baseKeyName;
            GetParentPath(baseKeyPath, out parentPath, out baseKeyName);
            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(parentPath, true);

            string newKeyName = baseKeyName + ".old";
            RegistryKey bkpKey = Registry.LocalMachine.OpenSubKey(parentPath + @"\" + newKeyName, true);
            if (bkpKey == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the ".old" backup back over the original key, then removes the backup only if the
        /// copy succeeded. Returns true when there is no backup or the copy succeeded, and false
        /// when the copy threw.
        /// </summary>
        public static bool RestoreRegistry(string baseKeyPath, bool isWithFullAccess)
        {
            string parentPath, baseKeyName;
            GetParentPath(baseKeyPath, out parentPath, out baseKeyName);
            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(parentPath, true);

            string newKeyName = baseKeyName + ".old";
            RegistryKey bkpKey = Registry.LocalMachine.OpenSubKey(parentPath + @"\" + newKeyName, true);
            // With no backup there is nothing to restore, and this counts as success.
            if (bkpKey == null)
            {
                return true;
            }
            // bkpKey only serves as a presence test; CopyKey opens its own handles through
            // parentKey.
            bkpKey.Close();
            bool rc = true;
            try
            {
                // CreateSubKey in CopyKey opens the original key if it exists, so backed-up values
                // overwrite or add to it; values and subkeys that exist only in the current key
                // stay in place.
                CopyKey(parentKey, newKeyName, baseKeyName, isWithFullAccess);
            }
            catch (Exception)
            {
                // The exception is dropped here; the false return is the caller's only sign of
                // failure.
                rc = false;
            }
            finally
            {
                try
                {
                    // The backup is kept when the restore failed, so that it is not lost.
                    if (rc)
                    {
                        parentKey.DeleteSubKeyTree(newKeyName);
                    }
                }
                catch (Exception)
                {
                }
                parentKey.Close();
            }
            return rc;
        }

        /// <summary>
        /// For each VM in the registry list, runs HD-DataManager.exe silently to apply that VM's
        /// memory setting.
        /// </summary>
        public static void UpdateMemory()
        {
            try
            {
                for (int i = 0; i < RegistryManager.Instance.VmList.Length; i++)
                {
                    string vmName = RegistryManager.Instance.VmList[i];
                    Process process = new Process();
                    // Example: VM "Android" with Memory 2048 gives arguments "-s -setRam=2048
                    // -vmname=Android".
                    process.StartInfo.Arguments = "-s " + "-setRam=" + RegistryManager.Instance.mVmKeys[vmName].Memory + " -vmname=" + vmName;
                    process.StartInfo.FileName = Path.Combine(RegistryManager.Instance.InstallDir, "HD-DataManager.exe");
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.Start();
                    // Runs one VM at a time and waits for each; exit codes are not checked.
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so VMs after the failing one are not updated.
                Logger.Error("Error in update memory while upgrade" + ex.ToString());
            }
        }

        /// <summary>
        /// Get Backup Bst Registry Values
        /// </summary>
        /// <param name="oldBaseKeyPath"></param>
        /// <param name="srcFolder"></param>
        public static void BackUpRegistryValue(string oldBaseKeyPath, string srcFolder)
        {
            Logger.Info("Back-up prefrences value from old installed version.");
            // Opened before the try so the finally can close it; it stays null when the backup has
            // no preferences key, and then the Locale step is skipped.
            RegistryKey oldConfigKey = Registry.LocalMachine.OpenSubKey(oldBaseKeyPath + ".old\\" +
                "BrilaLixGameManager\\Preferences", true);
            try
            {
                // Reads machine identity settings from the backup's Config key into
                // RegistryManager.Instance.
                using (RegistryKey oldConfDetailsKey =  Registry.LocalMachine.OpenSubKey(
                oldBaseKeyPath + ".old\\Config", true))
                {
                    if (oldConfDetailsKey != null)
                    {
                        // A missing value defaults to 1 and gives true; a stored 0 gives false.
                        // The cast needs a DWORD, and a value of another kind throws into the
                        // catch below, which skips every VM.
                        RegistryManager.Instance.IsIncludeMachineGUID =
                            ((int)oldConfDetailsKey.GetValue("IsIncludeMachineGUID", 1) == 1);
                        RegistryManager.Instance.SystemGuid = (string)oldConfDetailsKey.GetValue(
                            "SYSTEM_GUID", "");
                    }
                }
                for (int i = 0; i < RegistryManager.Instance.VmList.Length; i++)
                {
                    string vmName = RegistryManager.Instance.VmList[i];
                    // Example: base "Software\X" and VM "Android" give
                    // "Software\X.old\Guests\Android\Config" and
                    // "Software\X.old\Guests\Android\FrameBuffer\0".
                    string vmConfigKey = oldBaseKeyPath + ".old" + @"\Guests\" + vmName + @"\Config";
                    string vmFBConfigKey = oldBaseKeyPath + ".old" + @"\Guests\" + vmName + @"\FrameBuffer\0";
                    using (RegistryKey vmConfig = Registry.LocalMachine.OpenSubKey(vmConfigKey, true))
                    using (RegistryKey vmFBConfig = Registry.LocalMachine.OpenSubKey(vmFBConfigKey, true))
                    {
                        // A VM whose old keys are missing keeps its new values; the other VMs are still restored.
                        if (vmConfig != null)
                        {
                            // Defaults when a value is missing: VCPUs 2, DisplayName empty,
                            // GlRenderMode -1.
                            RegistryManager.Instance.mVmKeys[vmName].VCPUs = (int)vmConfig.GetValue("VCPUs", 2);

                            RegistryManager.Instance.mVmKeys[vmName].DisplayName = (String)vmConfig.GetValue("DisplayName", string.Empty);

                            RegistryManager.Instance.mVmKeys[vmName].GlRenderMode = (int)vmConfig.GetValue("GlRenderMode", -1);
                        }
                        if (vmFBConfig != null)
                        {
                            // A missing width or height is read as 0.
                            RegistryManager.Instance.mVmKeys[vmName].GuestWidth = (Int32)vmFBConfig.GetValue("GuestWidth", 0);

                            RegistryManager.Instance.mVmKeys[vmName].GuestHeight = (Int32)vmFBConfig.GetValue("GuestHeight", 0);
                        }
                    }

                    if (oldConfigKey != null)
                    {
                        // Locale comes from one shared preferences key, so every VM gets the same
                        // value.
                        RegistryManager.Instance.mVmKeys[vmName].Locale = (String)oldConfigKey.GetValue("Locale", "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop; VMs already handled keep the values read so far.
                Logger.Error("Error Occured while getting vm list, Err: {0}", ex.ToString());
            }
            finally
            {
                if (oldConfigKey != null)
                {
                    oldConfigKey.Close();
                }
            }
        }

        /// <summary>
        /// Copies the key to a ".old" backup and empties the original
        /// </summary>
        /// <param name="baseKeyPath"></param>
        private static void CopyAndRenameReg(string baseKeyPath, bool isWithFullAccess)
        {

            string parentPath, baseKeyName;
            GetParentPath(baseKeyPath, out parentPath, out baseKeyName);
            // Opened writable because both the stale backup delete and CreateSubKey in CopyKey
            // need write access to the parent.
            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(parentPath, true);

            string newKeyName = baseKeyName + ".old";
            RegistryKey bkpKey = Registry.LocalMachine.OpenSubKey(parentPath + @"\" + newKeyName, true);

            // An existing ".old" key is removed first, so the copy starts clean instead of merging
            // into an earlier backup.
            if (bkpKey != null)
            {
                parentKey.DeleteSubKeyTree(newKeyName);
            }

            try
            {
                // Copies the original key into "<name>.old" under the same parent.
                CopyKey(parentKey, baseKeyName, newKeyName, isWithFullAccess);
            }
            catch (Exception)
            {
                // A half-made backup is removed before rethrowing, so BackUpRegFile returns false
                // and leaves no partial ".old" key.
                parentKey.DeleteSubKeyTree(newKeyName);
                throw;
            }
            finally
            {
                parentKey.Close();
            }

            // Runs only after the copy succeeded. bkpKey now refers to the original key: its
            // values and subkeys are removed, but the key itself remains, empty.
            bkpKey = Registry.LocalMachine.OpenSubKey(baseKeyPath, true);
            foreach (string value in bkpKey.GetValueNames())
            {
                // Deletes sub-values of key
                bkpKey.DeleteValue(value);
            }
            foreach (string subKeyName in bkpKey.GetSubKeyNames())
            {
                // Deletes sub-subkeys of key
                bkpKey.DeleteSubKeyTree(subKeyName);
            }
            bkpKey.Close();
        }

        /// <summary>
        /// The destination is created or opened before the source is read. If the source key is
        /// missing, sourceKey is null and RecurseCopyKey throws, leaving an empty destination that
        /// CopyAndRenameReg then deletes.
        /// </summary>
        private static void CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName, bool isWithFullAccess)
        {
            using (RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName))
            using (RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy))
            {
                RecurseCopyKey(sourceKey, destinationKey, isWithFullAccess);
            }
        }

        /// <summary>
        /// Depth-first copy of every value and subkey from sourceKey into destinationKey, keeping
        /// each value's registry kind.
        /// </summary>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey, bool isWithFullAccess)
        {
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object objValue = sourceKey.GetValue(valueName);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
                // Flushes after every value, so large keys cost one flush per value.
                destinationKey.Flush();
            }

            // The grant is applied to the destination after its values are written, and before its
            // subkeys are made.
            if (isWithFullAccess)
            {
                RegistryManager.GrantAllAccessPermission(destinationKey);
            }
            foreach (string subKeyName in sourceKey.GetSubKeyNames())
            {
                using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName))
                using (RegistryKey destSubKey = destinationKey.CreateSubKey(subKeyName))
                {
                    // Passes true whatever the caller gave, so every nested key gets the grant and
                    // only the top destination follows isWithFullAccess.
                    RecurseCopyKey(sourceSubKey, destSubKey, true);
                }
            }
        }

        /// <summary>
        /// Backs up a key to its ".old" sibling and empties the original; any failure, including
        /// the rethrow from CopyAndRenameReg, becomes false.
        /// </summary>
        public static bool BackUpRegFile(string baseKeyPath, bool isWithFullAccess)
        {
            Logger.Info("BackUpRegFile start for  basekeyPath {0}", baseKeyPath);
            try
            {
                CopyAndRenameReg(baseKeyPath, isWithFullAccess);
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Cannot Copy Current Bst User Registry Values, Err: {0}", ex.ToString()));
                return false;
            }
            return true;
        }

        /// <summary>
        /// SendMessage is synchronous, so this blocks until the found window handles the message. A
        /// window that is not found is only logged, and the method has no return value to show it.
        /// </summary>
        public static void NotifyUpgradeFailedToParentWindow(string className, string windowName)
        {
            Logger.Info("Sending UPGRADE_FAILED message to class = {0}, window = {1}", className, windowName);
            try
            {
                IntPtr hWnd = Window.FindWindow(className, windowName);
                if (hWnd == IntPtr.Zero)
                {
                    Logger.Info("Unable to find window : {0}", className);
                }
                else
                {
                    Window.SendMessage(hWnd, (UInt32)Window.WM_USER_PROGRAM.GM_UPGRADE_FAILED, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Error Occured, Err: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Same lookup and synchronous send as NotifyUpgradeFailedToParentWindow, with the
        /// installation-completed message.
        /// </summary>
        public static void NotifyInstallationCompletedToParentWindow(string className, string windowName)
        {
            Logger.Info("Sending INSTALL_COMPLETED message to class = {0}, window = {1}", className, windowName);
            try
            {
                IntPtr hWnd = Window.FindWindow(className, windowName);
                if (hWnd == IntPtr.Zero)
                {
                    Logger.Info("Unable to find window : {0}", className);
                }
                else
                {
                    Window.SendMessage(hWnd, (UInt32)Window.WM_USER_PROGRAM.GM_INSTALLATION_COMPLETED, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Error Occured, Err: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Returns MoveDirectory's result; any exception that escapes it becomes false.
        /// </summary>
        public static bool MoveBackUpFoldersToOrigin(string srcPath, string dstPath)
        {
            Logger.Info("MoveBackUpFolders Start");
            try
            {
                return MoveDirectory(srcPath, dstPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception in moving folders from {0} to {1} ex:{2}", srcPath, dstPath, ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Imports a .reg file with reg.exe, then gives Everyone full control of the base key. It
        /// returns false if the import exits non-zero (unless IgnoreError is set) or if the
        /// permission step throws.
        /// </summary>
        public static bool ImportRegistries(string bstRegFile)
        {
            Logger.Info(String.Format("Importing from {0}", bstRegFile));
            bool rc;
            try
            {
                // need to do it to find all registry siblings of ms symlink
                string regArgs = "import \"" + (bstRegFile ?? string.Empty).Replace("\"", string.Empty) + "\"";
                // Quote characters are removed from the path so that it can be wrapped in one pair
                // of quotes, and null becomes empty. RunCmd throws on a non-zero exit, which skips
                // the permission step.
                RunCmd("reg", regArgs);

                // now we need to add upgrade owner access to "Everyone"
                string everyone = new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();

                // ContainerInherit makes the Everyone rule apply to all subkeys of the base key as
                // well.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.BaseKeyPath, true);
                RegistrySecurity securitysetting = registryKey.GetAccessControl();
                // .NET refuses to add a rule to an ACL that is not in canonical order, so the
                // order is fixed first.
                CanonicalizeDacl(securitysetting);
                securitysetting.AddAccessRule(
                    new RegistryAccessRule(
                        everyone,
                        RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow
                        )
                    );
                // Writes the updated DACL back to the key; nothing changes in the registry until
                // this call.
                registryKey.SetAccessControl(securitysetting);
                rc = true;
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Cannot import from {0} File, Err: {1}", bstRegFile, ex.ToString()));
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Reorders a DACL into canonical form: explicit deny, explicit object deny, explicit
        /// allow, explicit object allow, then inherited entries. The new order is applied through
        /// SDDL only if no entry would be lost.
        /// </summary>
        private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
        {
            Logger.Info("Will Canonicalize AccessRules if not already Canonical");

            // A null argument is logged and ignored rather than thrown.
            if (objectSecurity == null)
            {
                Logger.Error("Null Security Object");
                return;
            }
            if (objectSecurity.AreAccessRulesCanonical)
            {
                Logger.Info("Rules Already Canonical");
                return;
            }
            Logger.Info("Rules Not Canonical");

            // Works on a raw copy built from the SDDL of the access section only; owner, group and
            // audit parts are not involved.
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

            List<CommonAce> implicitDenyDacl = new List<CommonAce>();
            List<CommonAce> implicitDenyObjectDacl = new List<CommonAce>();
            List<CommonAce> implicitAllowObjectDacl = new List<CommonAce>();
            List<CommonAce> implicitAllowDacl = new List<CommonAce>();
            List<CommonAce> inheritedAllowDacl = new List<CommonAce>();

            AceEnumerator enumerator = descriptor.DiscretionaryAcl.GetEnumerator();
            CommonAce ace;

            while (enumerator.MoveNext())
            {
                ace = (CommonAce)enumerator.Current;
                // The inherited flag is tested before the type, so inherited entries of any type,
                // deny ones included, go into the last bucket in their original order.
                if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                {
                    inheritedAllowDacl.Add(ace);
                    continue;
                }

                // An entry of any other type goes into no list, which the count check below
                // detects.
                switch (ace.AceType)
                {
                    case AceType.AccessAllowed:
                        implicitAllowDacl.Add(ace);
                        break;

                    case AceType.AccessDenied:
                        implicitDenyDacl.Add(ace);
                        break;

                    case AceType.AccessAllowedObject:
                        implicitAllowObjectDacl.Add(ace);
                        break;

                    case AceType.AccessDeniedObject:
                        implicitDenyObjectDacl.Add(ace);
                        break;
                }
            }

            int newAceIndex = 0;

            // Starts empty with the same revision; the capacity is only a size hint.
            RawAcl newDacl = new RawAcl(descriptor.DiscretionaryAcl.Revision, descriptor.DiscretionaryAcl.Count);

            // Explicit deny entries go first so they are evaluated before any allow entry.
            foreach (CommonAce denyAce in implicitDenyDacl)
            {
                newDacl.InsertAce(newAceIndex++, denyAce);
            }

            foreach (CommonAce denyObjectAce in implicitDenyObjectDacl)
            {
                newDacl.InsertAce(newAceIndex++, denyObjectAce);
            }

            foreach (CommonAce allowAce in implicitAllowDacl)
            {
                newDacl.InsertAce(newAceIndex++, allowAce);
            }

            //We still place object inherited allow aces and deny aces after explicit allow rules,
            //but afterwards.
            //Where several acls use this setup, we can just continue this pattern by
            //inserting our own Dacl before them and the current code should still work.
            //Please see http://msdn.microsoft.com/en-us/library/aa379570.aspx
            //for more info on this.

            foreach (CommonAce allowObjectAce in implicitAllowObjectDacl)
            {
                newDacl.InsertAce(newAceIndex++, allowObjectAce);
            }

            // Inherited entries go last, after all explicit ones.
            foreach (CommonAce inheritedAllowAce in inheritedAllowDacl)
            {
                newDacl.InsertAce(newAceIndex++, inheritedAllowAce);
            }

            // Example: a DACL of 5 entries where one has an unhandled type leaves newAceIndex at
            // 4, so the method returns and objectSecurity is left unchanged.
            if (newAceIndex != descriptor.DiscretionaryAcl.Count)
            {
                Logger.Error("The DACL cannot be canonicalized since it would potentially result in a loss of information");
                return;
            }

            descriptor.DiscretionaryAcl = newDacl;
            // Applies the reordered DACL to the caller's security object; the key itself changes
            // only when the caller calls SetAccessControl.
            objectSecurity.SetSecurityDescriptorSddlForm(descriptor.GetSddlForm(AccessControlSections.Access));
        }
        /// <summary>
        /// Runs the action with argument 0 and hands back the exception instead of throwing it;
        /// null means success. Only the message and stack trace are logged.
        /// </summary>
        public static Exception ResumeOnError(Action<int> action)
        {
            try
            {
                action.Invoke(0);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Error : " + ex.Message + " Stacktrace: " + ex.StackTrace);
                return ex;
            }
        }

        /// <summary>
        /// Default form: removes the registry symlink first and uses the base key path from
        /// RegistryManager.
        /// </summary>
        public static void DeleteBrilalixRegistry()
        {
            DeleteBrilalixRegistry(true, RegistryManager.Instance.BaseKeyPath);
        }

        /// <summary>
        /// The symlink step logs its own failures, so the tree delete still runs. DeleteSubKeyTree
        /// throws on a missing key, which is caught and logged here.
        /// </summary>
        public static void DeleteBrilalixRegistry(bool deleteSymlink, string baseKeyPath)
        {
            Logger.Info("DeleteBrilalixRegistry start");
            try
            {
                if (deleteSymlink)
                {
                    Logger.Info("deleting symlink");
                    DeleteRegistrySymlinkIfPresent();
                }
                Registry.LocalMachine.DeleteSubKeyTree(baseKeyPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred, Err : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Each folder has its own try, so a failure on the program-files folder does not stop the
        /// program-data delete. A null, empty or missing path is skipped.
        /// </summary>
        public static void DeleteBrilaLixFolders(string programFiles, string programData)
        {
            try
            {
                Logger.Info("Deleting Folders");
                if (!string.IsNullOrEmpty(programFiles) && Directory.Exists(programFiles))
                {
                    DeleteRecursiveWithPendMove(programFiles);
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Caught exception when deleting {0} ex :{1}", programFiles, ex.ToString());
            }

            try
            {
                if (!string.IsNullOrEmpty(programData) && Directory.Exists(programData))
                {
                    DeleteRecursiveWithPendMove(programData);
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Caught exception when deleting {0} ex :{1}", programData, ex.ToString());
            }
        }

        /// <summary>
        /// Builds a log path under local app data in a folder named Strings.EMUALTOR_NAME, without
        /// creating it. The timestamp uses the current culture's format, with '/' and ':' turned
        /// into '-' and spaces removed.
        /// </summary>
        public static string GetUnInstallerLogPath()
        {
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            folderPath = Path.Combine(folderPath, Strings.EMUALTOR_NAME);
            return Path.Combine(folderPath, String.Format("UnInstaller_{0}.log", DateTime.Now.ToString()
                .Replace("/", "-").Replace(":", "-").Replace(" ", "")));
        }

        /// <summary>
        /// The log goes into the current working directory. Parts are not zero-padded and come in
        /// the order day, month, year, second, minute, hour; for example day 5, month 3, second 7,
        /// minute 30 and hour 14 give "Installer_5_3_&lt;year&gt;_7_30_14.log".
        /// </summary>
        public static string GetInstallerLogPath()
        {
            string logDir = Environment.CurrentDirectory;
            DateTime date = DateTime.Now;
            string logFileName = String.Format("Installer_{0}_{1}_{2}_{3}_{4}_{5}.log", date.Day, date.Month, date.Year, date.Second, date.Minute,
                date.Hour);
            return Path.Combine(logDir, logFileName);
        }

        /// <summary>
        /// Adds an Everyone full-control rule that files and subfolders inherit. Only this folder's
        /// DACL is edited, and any error, such as a missing folder, returns false.
        /// </summary>
        public static bool SetFolderPermissions(string folder)
        {
            bool rc;
            try
            {
                string everyone = new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
                Logger.Info(String.Format("Setting directory permissions for {0}", folder));
                DirectoryInfo dInfo = new DirectoryInfo(folder);
                DirectorySecurity directorySecurity = dInfo.GetAccessControl();
                directorySecurity.AddAccessRule(
                    new FileSystemAccessRule(everyone,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow)
                    );
                dInfo.SetAccessControl(directorySecurity);
                rc = true;
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Error Occured, Err: {0}", ex.ToString()));
                rc = false;
            }
            return rc;
        }
        
        /// <summary>
        /// IsPartialUpgrade is only checked when IsUpgradeScenario is true. The result is the
        /// InstallType enum name as a string.
        /// </summary>
        public static string GetInstallType(InstallerProperties installerProperties)
        {
            Logger.Info("GetInstallType start");
            string installType;
            if (installerProperties.IsUpgradeScenario)
            {
                if (installerProperties.IsPartialUpgrade)
                {
                    installType = InstallType.PARTAIL_UPGRADE.ToString();
                    Logger.Info("the install type is {0}", installType);
                }
                else
                {
                    installType = InstallType.UPGRADE.ToString();
                    Logger.Info("the install type is {0}", installType);
                }
            }
            else
            {
                installType = InstallType.INSTALL.ToString();
                Logger.Info("the install type is {0}", installType);
            }
            Logger.Info("GetInstallType end");
            return installType;
        }

        /// <summary>
        /// Creates registry that will allow the apps to be installed via Add/Remove Programs
        /// </summary>
        /// <returns></returns>
        public static bool CreateControlPanelRegistry()
        {
            try
            {
                // When the OEM turns the entry off, nothing is written and this counts as success.
                if (!Oem.Instance.IsCreateControlPanelUninstallEntry)
                {
                    Logger.Error("Not Creating control panel registry as oem is not gamemanager or BrilaLix");
                    return true;
                }

                // The entry is a fixed subkey under Strings.UninstallCurrentVersionRegPath in
                // HKLM.
                string registryPath = Strings.UninstallCurrentVersionRegPath + "\\BrilaLix";
                string folderPath = RegistryManager.Instance.InstallDir;
                DateTime nowDate = DateTime.Now;

                // CreateSubKey opens the key if it already exists, so running this again
                // overwrites the same values.
                using (RegistryKey uninstallKey = Registry.LocalMachine.CreateSubKey(registryPath))
                {
                    uninstallKey.SetValue("DisplayName", Strings.ControlPanelUninstallDisplayName);
                    uninstallKey.SetValue("DisplayVersion", "2.53.68.8724");
                    uninstallKey.SetValue("DisplayIcon", folderPath + "BrilaLix.ico");
                    // Formatted as eight digits, year then month then day.
                    uninstallKey.SetValue("InstallDate", string.Format("{0:yyyyMMdd}", nowDate));
                    uninstallKey.SetValue("NoModify", "1", Microsoft.Win32.RegistryValueKind.DWord);
                    uninstallKey.SetValue("NoRepair", "1", Microsoft.Win32.RegistryValueKind.DWord);
                    uninstallKey.SetValue("Publisher", "Example Systems, Inc.");
                    // The uninstall command is the uninstaller's full path followed by the
                    // argument " :tmp".
                    uninstallKey.SetValue("UninstallString", Path.Combine(folderPath, Strings.BrilalixUninstallerExeName) + " :tmp");
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Info("Error in creating ControlPanel Registry: {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns true if a "Client" or "CefData" folder exists under dataDir. Errors are logged
        /// and give false.
        /// </summary>
        public static bool IsBgpUpgradeWithBs3OldDirectoryStructure(string dataDir)
        {
            Logger.Info("IsBgpUpgradeWithOldDirectoryStructure start");
            try
            {
                string oldClientDir = Path.Combine(dataDir, "Client");
                string oldCefDataDir = Path.Combine(dataDir, "CefData");
                if (Directory.Exists(oldClientDir) ||
                Directory.Exists(oldCefDataDir))
                {
                    Logger.Info("DataDir path: " + dataDir);
                    Logger.Info("Directory exists, returing true");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception in checking IsBgpUpgradeWithOldDirectoryStructure , {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Moves a folder tree, first in one step and otherwise file by file. Returns true on
        /// success and false if a file can be neither moved nor copied or an unexpected error
        /// occurs.
        /// </summary>
        public static bool MoveDirectory(string srcDir, string dstDir)
        {
            Logger.Info("Moving directory {0} to {1}", srcDir, dstDir);
            // The one-step move is only tried when the destination does not exist yet.
            if (!Directory.Exists(dstDir))
            {
                try
                {
                    string parentDir = Path.GetDirectoryName(dstDir);
                    if (!Directory.Exists(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }
                    // Directory.Move cannot cross volumes and fails on locked content; the
                    // exception is logged and control falls through to the file-by-file path.
                    Directory.Move(srcDir, dstDir);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("Got exception in moving directory ex:{0}, Will move per file wise file move", ex.ToString());
                }
            }
            try
            {
                // From here on the destination may already hold files, so the two trees are
                // merged.
                if (!Directory.Exists(dstDir))
                {
                    Directory.CreateDirectory(dstDir);
                }
                String[] files = Directory.GetFiles(srcDir);

                foreach (String file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    string destFile = Path.Combine(dstDir, fileInfo.Name);
                    try
                    {
                        // An existing destination file has its attributes cleared so read-only
                        // files can be deleted, and is then replaced.
                        if (File.Exists(destFile))
                        {
                            File.SetAttributes(destFile, FileAttributes.Normal);
                            File.Delete(destFile);
                        }
                        File.Move(file, destFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Exception in file move {0} to {1}. Copying instead.. ex:{2}", file, destFile, ex.ToString());
                        try
                        {
                            // The copy leaves the source file in place. If the copy also fails,
                            // the whole move returns false, and files already moved stay at the
                            // destination.
                            File.Copy(file, destFile, true);
                        }
                        catch (Exception e)
                        {
                            Logger.Info("Exception in file copy: " + e.ToString());
                            return false;
                        }
                    }
                }

                String[] dirs = Directory.GetDirectories(srcDir);
                foreach(string dir in dirs)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(dir);
                    string dstSubDir = Path.Combine(dstDir, dirInfo.Name);
                    string srcSubDir = Path.Combine(srcDir, dirInfo.Name);
                    // Recurses into each subfolder; the first failure stops the walk and returns
                    // false.
                    if (!MoveDirectory(srcSubDir, dstSubDir))
                        return false;
                }
                try
                {
                    // A non-recursive delete that only works on an empty folder; files that were
                    // copied instead of moved keep it, and that failure is ignored.
                    Directory.Delete(srcDir);
                }
                catch (Exception e)
                {
                    Logger.Info("Ignoring exception when trying to delete srcDir at the end err:{0}", e.ToString());
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Info("Exception in directory copy: " + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Returns the names of Uninstall subkeys whose DisplayName equals keyToSearch, ignoring
        /// case. Subkeys without a DisplayName are skipped, and exceptions reach the caller.
        /// </summary>
        public static List<string> GetUninstallCurrentVersionSubKey(string keyToSearch)
        {
            List<string> uninstallSubKeyList = new List<string>();
            using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(Strings.UninstallCurrentVersionRegPath, true))
            {
                foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                {
                    // Parsing keys in HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall
                    using (RegistryKey uninstallSubKey = uninstallKey.OpenSubKey(subKeyName, true))
                    {
                        // The cast throws if DisplayName is stored as a non-string kind.
                        string subKeyDisplayName = (string)uninstallSubKey.GetValue("DisplayName");
                        if (subKeyDisplayName != null && subKeyDisplayName.Equals(keyToSearch, StringComparison.OrdinalIgnoreCase))
                        {
                            uninstallSubKeyList.Add(subKeyName);
                        }
                    }
                }
            }
            return uninstallSubKeyList;
        }

        /// <summary>
        /// Removes MSI product entries from two locations, HKLM and HKEY_CLASSES_ROOT, each in its
        /// own try so a failure in the first does not skip the second.
        /// </summary>
        public static void DeleteMSIEntryInRegistryIfExists()
        {
            Logger.Info("DeleteMSIEntryInRegistryIfExists start");
            if (!Oem.Instance.IsCreateControlPanelUninstallEntry)
            {
                Logger.Error("Not deleting control panel uninstall entry");
                return;
            }
            try
            {
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(Strings.MsiInstallerProductRegPath, true))
                {
                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        // Parsing keys in HKLM\Software\Classes\Installer\Product
                        using (RegistryKey uninstallSubKey = uninstallKey.OpenSubKey(subKeyName, true))
                        {
                            string SubKeyDisplayname = (string)uninstallSubKey.GetValue("ProductName");
                            // A case-insensitive substring test, so any product whose ProductName
                            // contains the fixed lowercase word is deleted.
                            if (SubKeyDisplayname != null && SubKeyDisplayname.ToLower().Contains("brilalix"))
                            {
                                // GetSubKeyNames returned an array before the loop began, so
                                // deleting entries does not disturb the iteration.
                                uninstallKey.DeleteSubKeyTree(subKeyName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("got exception when trying to delete msi installer product entries in HKLM, ex:{0}", ex.ToString());
            }
            try
            {
                // Same scan and delete, against HKEY_CLASSES_ROOT with
                // Strings.MsiInstallerClassesRootRegPath.
                using (RegistryKey uninstallKey = Registry.ClassesRoot.OpenSubKey(Strings.MsiInstallerClassesRootRegPath, true))
                {
                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using (RegistryKey uninstallSubKey = uninstallKey.OpenSubKey(subKeyName, true))
                        {
                            string SubKeyDisplayname = (string)uninstallSubKey.GetValue("ProductName");
                            if (SubKeyDisplayname != null && SubKeyDisplayname.ToLower().Contains("brilalix"))
                            {
                                uninstallKey.DeleteSubKeyTree(subKeyName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("got exception when trying to delete msi installer product entries in HKCU, ex:{0}", ex.ToString());
            }
            Logger.Info("DeleteMSIEntryInRegistryIfExists end");
        }

        /// <summary>
        /// Deletes Uninstall entries matching two display names. Returns true when the OEM turns
        /// this off or all deletes succeed, and false on the first error.
        /// </summary>
        public static bool DeleteControlPanelRegistry()
        {
            Logger.Info("DeleteControlPanelRegistry start");
            try
            {
                if (!Oem.Instance.IsCreateControlPanelUninstallEntry)
                {
                    Logger.Error("Not deleting control panel uninstall entry");
                    return true;
                }
                List<string> subKeyList = GetUninstallCurrentVersionSubKey(Strings.ControlPanelUninstallDisplayName);
                if (subKeyList.Count > 0)
                {
                    using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(Strings.UninstallCurrentVersionRegPath, true))
                    {
                        foreach (string subKey in subKeyList)
                        {
                            Logger.Info("Deleting SubKey {0}", subKey);
                            // DeleteSubKey is not recursive and throws when the entry has subkeys,
                            // ending the method with false.
                            uninstallKey.DeleteSubKey(subKey);
                        }
                    }
                }
                subKeyList = GetUninstallCurrentVersionSubKey(Strings.ControlPanelNotificationCenterUninstallDisplayName);
                if (subKeyList.Count > 0)
                {
                    using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(Strings.UninstallCurrentVersionRegPath, true))
                    {
                        foreach (string subKey in subKeyList)
                        {
                            Logger.Info("Deleting SubKey {0}", subKey);
                            uninstallKey.DeleteSubKey(subKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in deleting ControlPanel Registry: {0}", ex.ToString());
                return false;
            }
            Logger.Info("DeleteControlPanelRegistry end");
            return true;
        }

        /// <summary>
        /// Gets the uninstaller exe from installDir and silently uninstalls it
        /// </summary>
        /// <returns></returns>
        public static bool UninstallPreviousVersion()
        {
            Logger.Info("UninstallPreviousVersion start");
            try
            {
                // The uninstaller name comes from the OEM settings and is first looked for in the
                // installed folder.
                string uninstallerFilePath = Path.Combine(RegistryManager.Instance.InstallDir, Oem.Instance.UninstallerExeName);
                Logger.Info("The uninstallerFilePath is {0}", uninstallerFilePath);

                if (!File.Exists(uninstallerFilePath))
                {
                    Logger.Info("the uninstaller file does not exists in the installDir at location {0}", uninstallerFilePath);
                    Logger.Info("using the latest code uninstallerExe");

                    // Falls back to the "ProgramFiles" folder next to the running program when the
                    // installed uninstaller is absent.
                    string programFilesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramFiles");
                    uninstallerFilePath = Path.Combine(programFilesDir, Oem.Instance.UninstallerExeName);
                    Logger.Info("the new uninstaller exe path is {0}", uninstallerFilePath);
                }
                Process proc = new Process();
                proc.StartInfo.FileName = uninstallerFilePath;
                proc.Start();
                // Starts with no arguments and waits with no timeout; only exit code 0 gives true.
                proc.WaitForExit();

                if (proc.ExitCode == 0)
                {
                    Logger.Info("UninstallPreviousVersion End, returning true");
                    return true;
                }
                Logger.Info("UninstallPreviousVersion end, returning false");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Caught exception when doing UninstallPreviousVersion err : ", ex.ToString());
                Logger.Info("UninstallPreviousVersion end, returning false");
                return false;
            }
        }

        /// <summary>
        /// Finds processes named Strings.EMUALTOR_NAME + "BstkSVC.exe" through WMI and kills only
        /// those running from the install directory.
        /// </summary>
        public static void KillComServer()
        {
            Logger.Info("KillComServer()");
            // Adding a backslash and normalising makes "C:\App" and "C:\App\" compare equal with
            // the per-process path below.
            String processDir = Path.GetFullPath(RegistryManager.Instance.InstallDir + "\\");

            WqlObjectQuery wqlQuery = new WqlObjectQuery(
                    "SELECT * FROM Win32_Process WHERE Name = '" + Strings.EMUALTOR_NAME + "BstkSVC.exe'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(wqlQuery);
            foreach (ManagementObject proc in searcher.Get())
            {
                Logger.Info("Considering " + proc["ProcessId"] + " -> " + proc["ExecutablePath"]);
                string filePath = Path.GetDirectoryName((string)proc["ExecutablePath"]);
                String filePathWithSlash = Path.GetFullPath(filePath + "\\");
                // A case-insensitive match on the folder, so same-named processes from other
                // folders are left running.
                if (String.Compare(filePathWithSlash, processDir, true) == 0)
                {
                    // WMI reports ProcessId as an unsigned 32-bit value, so it is unboxed as
                    // UInt32 before the conversion to int.
                    Process p = Process.GetProcessById((int)(UInt32)proc["ProcessId"]);
                    Logger.Info("Trying to kill PID " + p.Id.ToString());
                    p.Kill();
                    if (!p.WaitForExit(PROC_KILL_TIMEOUT))
                    {
                        Logger.Info("Timeout waiting for process to die");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the backup folders, then the ".old" registry sibling of baseKeyPath. Any error
        /// is logged and not reported.
        /// </summary>
        public static void DeleteBackUpPostUpgrade(string backupInstallDir, string backupDataDir, string baseKeyPath)
        {
            Logger.Info("DeletebackUpPostUpgrade start");
            try
            {
                DeleteBrilaLixFolders(backupInstallDir, backupDataDir);
                string parentPath, baseKeyName;
                GetParentPath(baseKeyPath, out parentPath, out baseKeyName);
                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(parentPath, true);
                string newKeyName = baseKeyName + ".old";
                // Opened read-only; it is used only to test whether the backup exists.
                RegistryKey bkpKey = Registry.LocalMachine.OpenSubKey(parentPath + @"\" + newKeyName);
                if (bkpKey != null)
                {
                    parentKey.DeleteSubKeyTree(newKeyName);
                    bkpKey.Close();
                }
                parentKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Info("Got Exception when deleting backup post upgrade , ex :{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Set directory permissions for Everyone.
        /// </summary>
        /// <param name="dir"></param>
        public static void ModifyDirectoryPermissionsForEveryone(string dir)
        {
            // Created outside the try, so a failure to create the folder reaches the caller.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            try
            {
                Logger.Info("Setting directory permissions: " + dir);

                // The world SID S-1-1-0 is turned into its localised account name for the rule.
                string everyone = new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
                DirectoryInfo dInfo = new DirectoryInfo(dir);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to set permissions. err: " + e.ToString());
            }

            try
            {
                // On Windows XP the per-file rules are skipped and files rely on the inherited
                // folder rule; subfolders are walked either way.
                if (!Utils.IsOSWinXP())
                {
                    String[] files = Directory.GetFiles(dir);
                    foreach (String file in files)
                    {
                        string strEveryone = new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
                        FileInfo fInfo = new FileInfo(file);
                        FileSecurity fSecurity = fInfo.GetAccessControl();
                        // File rules carry no inheritance flags, since files have no children.
                        fSecurity.AddAccessRule(new FileSystemAccessRule(strEveryone, FileSystemRights.FullControl, AccessControlType.Allow));
                        fInfo.SetAccessControl(fSecurity);
                    }
                }
                String[] dirs = Directory.GetDirectories(dir);
                foreach (String subDir in dirs)
                {
                    // Files and subfolders share one try, so the first failure stops the rest of
                    // this folder's walk.
                    ModifyDirectoryPermissionsForEveryone(subDir);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to set permissions. err: " + e.ToString());
            }
        }

        /// <summary>
        /// Set directory permissions for All Users. ONLY USED FOR PROGRAM-FILES.
        /// </summary>
        /// <param name="dir"></param>
        public static void ModifyDirectoryPermissionsForAllUsers(string dir)
        {
            // Created outside the try, so a failure to create the folder reaches the caller.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            try
            {
                Logger.Info("Setting directory permissions: " + dir);
                DirectoryInfo dInfo = new DirectoryInfo(dir);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // BuiltinUsersSid gives the local Users group read and execute rights, not write,
                // inherited by files and subfolders.
                SecurityIdentifier allUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                dSecurity.AddAccessRule(new FileSystemAccessRule(allUsers, FileSystemRights.ReadAndExecute, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to set permissions. err: " + e.ToString());
            }

            try
            {
                String[] files = Directory.GetFiles(dir);
                // Unlike the Everyone variant, per-file rules are applied on every OS version.
                foreach (String file in files)
                {
                    SecurityIdentifier allUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    FileInfo fInfo = new FileInfo(file);
                    FileSecurity fSecurity = fInfo.GetAccessControl();
                    fSecurity.AddAccessRule(new FileSystemAccessRule(allUsers, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                    fInfo.SetAccessControl(fSecurity);
                }
                String[] dirs = Directory.GetDirectories(dir);
                foreach (String subDir in dirs)
                {
                    ModifyDirectoryPermissionsForAllUsers(subDir);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to set permissions. err: " + e.ToString());
            }
        }
        /// <summary>
        /// Each call replaces the whole dictionary with one entry whose value is a two-string
        /// array.
        /// </summary>
        public static void AddMessagingSupport()
        {
            sOemWindowMapper = new Dictionary<string, string[]>();
            string[] callbackWindow = new[] { "TGP-BS-CALLBACK-WINDOW-CLASSNAME-7E0BA75452B3", "TGP-BS-CALLBACK-WINDOW-4741AA4C" };
            sOemWindowMapper.Add("tc_dt", callbackWindow);
        }

        /// <summary>
        /// Copies a folder tree into a fresh destination. Returns false if any file copy failed,
        /// and deletes the source only when all copies succeeded.
        /// </summary>
        public static bool CopyDir(string srcDir, string dstDir, bool deleteAfterCopy)
        {
            bool retVal = true;

            // A missing source counts as success.
            if (!Directory.Exists(srcDir))
            {
                Logger.Info("Directory does not exist: " + srcDir);
                return true;
            }

            // An empty source is deleted and reported as success; the destination is not touched.
            if (Utils.IsDirectoryEmpty(srcDir))
            {
                Logger.Info(String.Format("{0} is empty. Deleting it.", srcDir));
                Directory.Delete(srcDir, true);
                return true;
            }

            Logger.Info("Copy: " + srcDir + " -> " + dstDir);
            if (Directory.Exists(dstDir))
            {
                Logger.Info("Deleting stale folder: " + dstDir);
                   // A failed delete is ignored; files left behind then make the no-overwrite
                   // copies below fail, which returns false.
                   try
                   {
                     Directory.Delete(dstDir, true);
                   }
                   catch (Exception ex)
                   {
                        Logger.Error("Exception when deleting " + dstDir + ". Ignoring");
                        Logger.Error(ex.Message);
                   }
            }

            // Weird. MUST wait for some time after deletion
            Thread.Sleep(1000);
            // Adds up to three more one-second checks for the old destination to disappear, so up
            // to four seconds in total.
            int waitCount = 3;
            while (waitCount > 0 && Directory.Exists(dstDir))
            {
                --waitCount;
                Thread.Sleep(1000);
            }

            Directory.CreateDirectory(dstDir);

            // AllDirectories lists every nested folder, so each folder's files are copied once
            // here and the root's files are copied separately below.
            String[] dirs = Directory.GetDirectories(srcDir, "*", SearchOption.AllDirectories);
            foreach (String dir in dirs)
            {
                // Example: source "C:\a" and folder "C:\a\b\c" give relative "b\c", so the target
                // is dstDir + "\b\c".
                String dstSubDir = dstDir + "\\" + dir.Substring(srcDir.Length).TrimStart('\\', '/');

                Directory.CreateDirectory(dstSubDir);

                String[] files = Directory.GetFiles(dir);
                foreach (String file in files)
                {
                    String dstFile = dstSubDir + "\\" + Path.GetFileName(file);
                    Logger.Info("Copy: " + file + " -> " + dstFile);
                    try
                    {
                        // No overwrite, so a leftover destination file makes this copy fail.
                        File.Copy(file, dstFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception when copying " + file);
                        Logger.Error(ex.Message);
                        retVal = false;
                    }
                }
            }

            {
                String[] files = Directory.GetFiles(srcDir);
                foreach (String file in files)
                {
                    String dstPath = Path.Combine(dstDir, Path.GetFileName(file));
                    Logger.Info("Copy: " + file + " -> " + dstPath);
                    try
                    {
                        File.Copy(file, dstPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception when copying " + file);
                        Logger.Error(ex.Message);
                        retVal = false;
                    }
                }

                // Deleting the source only after every copy succeeded keeps the source whenever
                // the copy is incomplete.
                if (deleteAfterCopy && retVal)
                {
                    Logger.Info("Deleting folder: " + srcDir);
                    try
                    {
                        Directory.Delete(srcDir, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception when deleting " + srcDir + ". Ignoring");
                        Logger.Error(ex.Message);
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Creates shortcut to client start in C:\ProgramData\Microsoft\Windows\Start Menu\Programs
        /// </summary>
        /// <param name="desktopShortcutPath"></param>
        public static void CreateStartMenuShortcut(string desktopShortcutPath)
        {
            // Uses the all-users Start Menu through CSIDL_COMMON_STARTMENU, and does nothing if
            // the desktop shortcut does not exist.
            string startMenuFolder = InstallerUtils.GetFolderPath(CSIDL_COMMON_STARTMENU);
            if (File.Exists(desktopShortcutPath))
            {
                string startMenuPath = Path.Combine(startMenuFolder, Oem.Instance.DesktopShortcutFileName);
                try
                {
                    // No overwrite, so an existing Start Menu shortcut makes this fail and is only
                    // logged.
                    File.Copy(desktopShortcutPath, startMenuPath);
                    Logger.Info("the start menu shortcut is created");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not create the start menu shortcut, err: {0}", ex.ToString());
                }
            }
        }
        /// <summary>
        /// Replaces dstFile with srcFile. Exceptions from delete or move reach the caller.
        /// </summary>
        public static void MoveFile(string srcFile, string dstFile)
        {
            Logger.Info("MoveFile start");
            if (File.Exists(dstFile))
            {
                Logger.Info("DstData file already exists {0}, deleting", dstFile);
                File.Delete(dstFile);
            }
            // Weird. MUST wait for some time after deletion
            int waitCount = 3;
            // Checks up to three times, 500 ms apart, for the deleted file to disappear before
            // moving.
            while (waitCount > 0 && File.Exists(dstFile))
            {
                Logger.Info("File still exists, sleeping for 500 millisecond");
                --waitCount;
                Thread.Sleep(500);
            }
            File.Move(srcFile, dstFile);
            Logger.Info("File moved successfully from {0} to {1}", srcFile, dstFile);
            Logger.Info("MoveFile end");
        }

        /// <summary>
        /// Moves a file when both paths share a drive root and copies it otherwise. A failed move
        /// falls back to a copy only if CheckSpaceAvailableForCopy allows it; otherwise it returns
        /// false.
        /// </summary>
        public static bool FileMoveThenCopy(string srcFile, string dstFile, InstallerProperties installerProperties)
        {
            Logger.Info("FileMoveThenCopy start for {0} to {1}", srcFile, dstFile);
            // Example: "C:\x\f" and "D:\y\f" have different roots, so the file is copied and the
            // source is kept.
            string sourceRoot = Directory.GetDirectoryRoot(srcFile);
            string destRoot = Directory.GetDirectoryRoot(dstFile);
            if (sourceRoot.Equals(destRoot, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    InstallerUtils.MoveFile(srcFile, dstFile);
                }
                catch (Exception ex)
                {
                    Logger.Error("Got exception in moving file {0} to {1} ex :{2}", srcFile, dstFile, ex.ToString());
                    // Free space is checked only after a move fails, because a same-drive move
                    // needs no extra space.
                    if (InstallerUtils.CheckSpaceAvailableForCopy(installerProperties))
                    {
                        File.Copy(srcFile, dstFile, true);
                        return true;
                    }
                    return false;
                }
            }
            else
            {
                // Exceptions from this copy reach the caller.
                File.Copy(srcFile, dstFile, true);
            }
            Logger.Info("FileMoveThenCopy end");
            return true;
        }

        /// <summary>
        /// Checks free space on the drive holding DataDir against AndroidDataSize plus 10 percent.
        /// </summary>
        public static bool CheckSpaceAvailableForCopy(InstallerProperties installerProperties)
        {
            Logger.Info("CheckSpaceAvailableForCopy start");

            DriveInfo driveInfo = new DriveInfo(installerProperties.DataDir);
            long spaceAvailableInDrive = driveInfo.AvailableFreeSpace;
            Logger.Info("SpaceAvailable is {0} in path {1}", spaceAvailableInDrive, installerProperties.DataDir);
            // Example: AndroidDataSize 10,000,000,000 needs at least 11,000,000,000 free bytes;
            // less returns false. The size is compared directly with bytes.
            if (spaceAvailableInDrive < installerProperties.AndroidDataSize * 1.1)
            {
                Logger.Info("the space required is available");
                return false;
            }
            Logger.Info("CheckSpaceAvailableForCopy end");
            return true;
        }

        /// <summary>
        /// Replaces any existing shortcut file, then creates a new one through the native helper.
        /// Returns true only when the helper returns 0.
        /// </summary>
        public static bool CreateShorcut(string fileName, string shortcutPath, string iconPath)
        {
            Logger.Info("Create shortcut ");
            if (File.Exists(shortcutPath))
            {
                Logger.Info("file {0} already exists", shortcutPath);
                File.Delete(shortcutPath);
            }
            // The target is wrapped in quotes so paths with spaces stay whole; the description and
            // arguments are empty and initializeCom is 0.
            if (CreateShortcut("\"" + fileName + "\"", shortcutPath, "", iconPath, "", 0) == 0)
            {
                // The shell notification is sent only after a successful create.
                SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects GL details and the guest resolution and sends them synchronously.
        /// IsSystemInfoStatsSent is set only on an empty response.
        /// </summary>
        public static void PrepareAndSendSystemInfoStats(InstallerProperties installerProperties)
        {
            Logger.Info("PrepareAndSendSystemInfoStats start");
            Dictionary<string, string> systemInfo = new Dictionary<string, string>();
            systemInfo.Add("GlRenderMode", installerProperties.GlRenderMode.ToString());
            systemInfo.Add("GlMode", installerProperties.GlMode.ToString());
            systemInfo.Add("GlVendor", installerProperties.GlVendor);
            systemInfo.Add("GlRenderer", installerProperties.GlRenderer);
            systemInfo.Add("GlVersion", installerProperties.GlVersion);
            systemInfo.Add("BrilaLixVersion", "2.53.68.8724");
            int dummyX, dummyY, guestWidth, guestHeight;
            GetScreenResolution(out dummyX, out dummyY, out guestWidth, out guestHeight);
            // Uses only the guest size from GetScreenResolution; the window size goes into the
            // unused dummy variables.
            systemInfo.Add("BrilaLixResolution", guestWidth + "x" + guestHeight);

            string programFilesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramFiles");
            Logger.Info("programFilesDir returned for sending stats is {0}", programFilesDir);

            string res = Stats.SendSystemInfoStatsSync(RegistryManager.Instance.Host, false, systemInfo, Utils.GetUserGUID(), programFilesDir);
            Logger.Info("Sent System Info Stats. Response: " + res);
            // An empty response is taken as success; any returned text leaves the flag unchanged.
            if (res == "")
            {
                installerProperties.IsSystemInfoStatsSent = true;
            }
            Logger.Info("PrepareAndSendSystemInfoStats start");
        }

        /// <summary>
        /// Derives a window size from the screen width and asks Utils for the matching guest size.
        /// </summary>
        public static void GetScreenResolution(out int windowWidth, out int windowHeight, out int guestWidth, out int guestHeight)
        {
            Logger.Info("GetScreenResolution method start");

            bool isChinaOem = Oem.Instance.IsStreamWindowEnabled;

            // Example: width 1920 gives (1920 - 57) = 1863, integer-divided by 16 to 116, times 16
            // = 1856; height is 1856 / 16 * 9 = 1044.
            double screenWidth = GetSystemMetrics(SM_CXSCREEN);
            //atleast mine, in laptops there is 55, in desktops there is 57
            windowWidth = ((int)(screenWidth - 57) / (16) * 16);

            // Height = (Width/16)*9
            windowHeight = (windowWidth / 16 * 9);

            // The guest size is derived from the computed window size.
            Utils.GetGuestWidthAndHeight(windowWidth, windowHeight, out guestWidth, out guestHeight);

            // When the OEM ignores pixel parity, the guest size is overwritten with Utils' window
            // size.
            if (Oem.Instance.IsPixelParityToBeIgnored)
            {
                Utils.GetWindowWidthAndHeight(out guestWidth, out guestHeight);
            }
            Logger.Info("the values are guestWidth {0} guestHeigh {1} widowWidth {2} windowHeight {3}", guestHeight, guestWidth, windowWidth, windowHeight);
            Logger.Info("GetScreenResolution method end");
        }

        /// <summary>
        /// Default form, which throws on a non-zero exit code.
        /// </summary>
        public static CmdRes RunCmd(string cmd, string args)
        {
            return RunCmd(cmd, args, true);
        }

        /// <summary>
        /// Runs a console command without a window, captures its output, and returns the exit code
        /// with both streams. When throwOnNonZero is set, a non-zero exit throws unless
        /// HKLM\Software has a non-zero IgnoreError value.
        /// </summary>
        public static CmdRes RunCmd(string cmd, string args, bool throwOnNonZero)
        {
            Logger.Info("RunCmd start");
            Logger.Info("  cmd:  " + cmd);
            Logger.Info("  args: " + args);

            CmdRes res = new CmdRes();

            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = cmd;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                // Standard input is redirected but never written to.
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;

                // Runs on a thread-pool thread for each line; blank and null lines are dropped.
                proc.OutputDataReceived += (object sender, DataReceivedEventArgs line) =>
                {
                    if (line.Data != null)
                    {
                        string s = line.Data.Trim();
                        if (s != "")
                        {
                            Logger.Info(proc.Id + " OUT: " + s);
                            res.StdOut += s + "\n";
                        }
                    }
                };

                // Lines are neither trimmed nor filtered; the final end-of-stream event has null
                // Data and adds just "\n".
                proc.ErrorDataReceived += (object sender, DataReceivedEventArgs line) =>
                {
                    Logger.Info(proc.Id + " ERR: " + line.Data);
                    res.StdErr += line.Data + "\n";
                };

                proc.Start();

                // Reading starts before waiting, so a child with much output cannot fill its pipe
                // and block.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // The wait without a timeout also waits for both redirected streams to finish, so
                // StdOut and StdErr are complete before they are read.
                proc.WaitForExit();

                Logger.Info(proc.Id + " EXIT: " + proc.ExitCode);
                res.ExitCode = proc.ExitCode;
                if (throwOnNonZero && proc.ExitCode != 0)
                {
                    // Opened read-only; the cast needs IgnoreError to be a DWORD, and a missing
                    // value counts as 0.
                    RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("Software");
                    if ((int)softwareKey.GetValue("IgnoreError", 0) == 0)
                    {
                        throw new ApplicationException("Command  returned exit code " + proc.ExitCode);
                    }
                }
            }
            Logger.Info("RunCmd start");
            return res;
        }

        /// <summary>
        /// Delete the Reginstry symlink if present
        /// </summary>
        public static void DeleteRegistrySymlinkIfPresent()
        {
            // Acts only on a 64-bit OS; a removal failure is logged and not reported.
            Logger.Info("Will deleteRegistrySymlink if present");
            if (Utils.IsOs64Bit())
            {
                try
                {
                    Logger.Info("starting RemoveRegistrySymlink method");
                    RegistrySymlinkUtils.RemoveRegistrySymlink();
                    Logger.Info("DeleteRegistrySymlinkIfPresent Complete");
                }
                catch (Exception ex)
                {
                    Logger.Info("Remove Registry symlink failed with err:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sets the file with generated id mainly performance and trim id.
        /// Invoked from the setup.
        /// </summary>
        /// <param name="generateID"></param>
        public static void SetGenerateIdValue(int generateID)
        {
            try
            {
                // Writes the id as decimal text to a fixed file in the current user's temp folder,
                // replacing earlier contents.
                string tempFolder = Path.GetTempPath();
                string genFile = Path.Combine(tempFolder, Strings.GenerateIdFileName);
                TextWriter file = new StreamWriter(genFile);
                file.Write(generateID.ToString());
                file.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set generated id... Err : " + ex.ToString());
            }
        }

        /// <summary>
        /// Gets the generated id written to temp folder.
        /// </summary>
        public static int GetPreviousGenerateIdValue()
        {
            // Returns 0 when the file is missing or its text is not a valid integer.
            string tempFolder = Path.GetTempPath();
            string genFile = Path.Combine(tempFolder, Strings.GenerateIdFileName);
            int generateId = 0;
            try
            {

                string id = File.ReadAllText(genFile, Encoding.UTF8);
                generateId = Convert.ToInt32(id);

            }
            catch (Exception ex)
            {
                Logger.Error("Error Occurred, Err: {0}", ex.ToString());
            }
            return generateId;
        }

        /// <summary>
        /// Deletes the file which is created from the Setup
        /// </summary>
        public static void DeleteIdFileFromTemp()
        {
            string tempFolder = Path.GetTempPath();
            string genFile = Path.Combine(tempFolder, Strings.GenerateIdFileName);
            // Deletes the id file if present; a delete error reaches the caller.
            if (File.Exists(genFile))
            {
                File.Delete(genFile);
            }
        }

        /// <summary>
        /// Reads three values from the "Android" VM's space-separated boot parameters; any that are
        /// not found stay empty.
        /// </summary>
        public static void GetCaAndPCodesNCaSelector(out string caCode, out string pCode,
                                                                out string caSelector)
        {
            Logger.Info("GetCaAndPCodesNCaSelector Start");
            caCode = "";
            pCode = "";
            caSelector = "";
            try
            {
                // A missing "Android" entry or null parameters throws, which is caught below and
                // leaves all three empty.
                string bootParams = RegistryManager.Instance.mVmKeys["Android"].BootParameters;
                string[] bootParamsArray = bootParams.Split(' ');

                foreach (string param in bootParamsArray)
                {
                    // Example: "quiet CACODE=12 pcode=7" gives caCode "12" and pCode "7"; names
                    // ignore case and a later duplicate wins.
                    string[] vals = param.Split('=');
                    switch (vals[0].ToUpper())
                    {
                        case "CACODE":
                            // Only the text between the first and second '=' is kept, so
                            // "CACODE=a=b" gives "a". A matching name with no '=' throws and stops
                            // the scan.
                            caCode = vals[1];
                            break;
                        
                        case "PCODE":
                            pCode = vals[1];
                            break;

                        case "CASELECTOR":
                            caSelector = vals[1];
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error Occured while getting value of cacode pcode and caSelector, Err: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Returns the last path component; "C:\a\b" gives "b".
        /// </summary>
        public static string GetDir(string path)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            return di.Name;
        }

        /// <summary>
        /// Tries a full delete. On failure it deletes file by file, renames each locked file to
        /// ".old" and schedules it for deletion at restart, recurses into subfolders, and ends with
        /// DeleteDirectory.
        /// </summary>
        public static void DeleteRecursiveWithPendMove(string delPath)
        {
            Logger.Info(String.Format("Deleting {0}", delPath));
            try
            {
                Directory.Delete(delPath, true);   
            }
            catch (Exception ex)
            {
                Logger.Info("Caught exception in deleting Folder {0} , will try to delete folder recursively now {1}", delPath, ex.ToString());
                DirectoryInfo dInfo = new DirectoryInfo(delPath);
                // Listing happens outside the per-file try, so an error here reaches the caller.
                foreach (FileInfo file in dInfo.GetFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
                        try
                        {
                            Logger.Info(String.Format("Scheduling Pend delete for {0}", file.FullName));
                            // Any earlier ".old" file is removed so the rename target is free.
                            if (File.Exists(file.FullName + ".old"))
                            {
                                File.Delete(file.FullName + ".old");
                            }
                            File.Move(file.FullName, file.FullName + ".old");
                            if (File.Exists(file.FullName + ".old"))
                            {
                                // A null new name with DelayUntilReboot schedules deletion at the
                                // next restart; SetLastError lets GetLastWin32Error report why
                                // scheduling failed.
                                if (!MoveFileEx(file.FullName + ".old", null, MoveFileFlags.DelayUntilReboot))
                                {
                                    Logger.Error(String.Format("Error While Scheduling. Err: {0}", Marshal.GetLastWin32Error()));
                                }
                            }
                        }
                        catch (Exception ec)
                        {
                            Logger.Error(String.Format("Error Occured on putting file for pend delete, Err: {0}", ec.ToString()));
                        }
                    }
                }
                foreach (DirectoryInfo dir in dInfo.GetDirectories())
                {
                    DeleteRecursiveWithPendMove(Path.Combine(delPath, dir.Name));
                }
                try
                {
                    // Files scheduled for deletion at restart remain, so this delete may fail;
                    // that failure is only logged.
                    DeleteDirectory(delPath);
                }
                catch (Exception e)
                {
                    Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
                }
            }
        }
        /// <summary>
        /// Tries a recursive delete; on failure it clears file attributes, deletes files, recurses,
        /// and retries the folder delete.
        /// </summary>
        public static void DeleteDirectory(string targetDir)
        {
            try
            {
                Directory.Delete(targetDir, true);
            }
            catch (Exception e)
            {
                Logger.Info("Got exception when deleting {0} , err:{1}", targetDir, e.ToString());
                // Errors in this fallback loop reach the caller.
                String[] files = Directory.GetFiles(targetDir);
                foreach (String file in files)
                {
                    // Clearing attributes lets read-only files be deleted.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                foreach (string dir in Directory.GetDirectories(targetDir))
                {
                    DeleteDirectory(dir);
                }
                // Each error type gets one retry after 100 ms; a second failure is swallowed.
                try
                {
                    Directory.Delete(targetDir, true);
                }
                catch (System.IO.IOException)
                {
                    Thread.Sleep(100);
                    try
                    {
                        Directory.Delete(targetDir, true);
                    }
                    catch { }
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(100);
                    try
                    {
                        Directory.Delete(targetDir, true);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Deletes the named shortcut from the all-users desktop if it is there; errors are only
        /// logged.
        /// </summary>
        public static void DeleteStartLauncherShortcut(string desktopShortcut)
        {
            try
            {
                Logger.Info("Trying to delete the desktop shortcut icon");
                string desktopFolder = InstallerUtils.GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                string desktopShortcutName = Path.Combine(desktopFolder, desktopShortcut);
                Logger.Info("The desktop shortcut name is {0}", desktopShortcutName);
                if (File.Exists(desktopShortcutName))
                {
                    File.Delete(desktopShortcutName);
                    Logger.Info("the shortcut icon is deleted");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not delete the desktop shortcut err:{0}", ex.ToString());
            }
        }

        /// <summary>
        /// The capacity is the 260-character MAX_PATH. Flag 0 asks for the folder's current path,
        /// and the call's result code is not used.
        /// </summary>
        public static string GetFolderPath(int CSIDL)
        {
            StringBuilder path = new StringBuilder(260);
            SHGetFolderPath(IntPtr.Zero, CSIDL, IntPtr.Zero, 0, path);
            return path.ToString();
        }

        /// <summary>
        /// Checks both the all-users and the current user's Start Menu, each with its own try.
        /// </summary>
        public static void DeleteStartMenuShortcut(string desktopShortcut)
        {
            Logger.Info("trying to delete the start menu shortcut item");
            string startMenuFolder = InstallerUtils.GetFolderPath(CSIDL_COMMON_STARTMENU);
            string userStartMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            string commonStartMenuShortcut = Path.Combine(startMenuFolder, desktopShortcut);
            string userStartMenuShortcut = Path.Combine(userStartMenuFolder, desktopShortcut);
            Logger.Info("The startmenu shortcut name 1 is {0}", commonStartMenuShortcut);
            if (File.Exists(commonStartMenuShortcut))
            {
                try
                {
                    File.Delete(commonStartMenuShortcut);
                    Logger.Info("The start menu short cut is deleted");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not delete the start menu shortcut err {0}", ex.ToString());
                }
            }
            if (File.Exists(userStartMenuShortcut))
            {
                try
                {
                    File.Delete(userStartMenuShortcut);
                    Logger.Info("The start menu short cut is deleted");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not delete the start menu shortcut err {0}", ex.ToString());
                }
            }
        }


        /// <summary>
        /// Removes the application shortcuts folder under local app data; a missing folder makes
        /// DeleteDirectory throw, which is only logged here.
        /// </summary>
        public static void CleanUpLocalAppData()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            try
            {
                string tilesPath = Path.Combine(localAppData, @"Microsoft\Windows\Application Shortcuts\BrilaLix\");
                DeleteDirectory(tilesPath);
                Logger.Info("Tiles removed");
            }
            catch (Exception ex)
            {
                Logger.Info("Failed to remove tiles. Err: " + ex.Message);
            }
        }

        /// <summary>
        /// Dump list of processes and memory usage
        /// </summary>
        public static void DumpProcessList()
        {
            try
            {
                Logger.Info("Dumping Process List");
                String query = "SELECT * FROM Win32_Process";
                // An error in DumpProcess for one process stops the dump of all the rest.
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection processList = moSearcher.Get();
                foreach (ManagementObject o in processList)
                {
                    DumpProcess(o);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error Occurred, Err: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Dump a process' information
        /// </summary>
        /// <param name="o"></param>
        public static void DumpProcess(ManagementObject o)
        {
            // Logs one process's WMI properties; missing properties become empty strings.
            Logger.Info("Name:        " + GetPropertyString(o, "Name"));
            Logger.Info("Path:        " + GetPropertyString(o, "ExecutablePath"));
            Logger.Info("Command:     " + GetPropertyString(o, "CommandLine"));
            Logger.Info("PID:         " + GetPropertyString(o, "ProcessId"));
            Logger.Info("User:        " + GetProcessOwner(o));
            Logger.Info("Session:     " + GetPropertyString(o, "SessionId"));
            Logger.Info("Threads:     " + GetPropertyString(o, "ThreadCount"));
            Logger.Info("Handles:     " + GetPropertyString(o, "HandleCount"));
            // Working set is in bytes, so 52428800 gives 51200 KB; an empty value makes long.Parse
            // throw.
            Logger.Info("Memory (KB): " + long.Parse(GetPropertyString(o, "WorkingSetSize")) / 1024);
            Logger.Info("Peak (KB):   " + GetPropertyString(o, "PeakWorkingSetSize"));
            // Times are in 100-nanosecond units, so dividing by 10000 gives milliseconds: 25000000
            // gives 2500 ms.
            Logger.Info("User (ms):   " + long.Parse(GetPropertyString(o, "UserModeTime")) / 10000);
            Logger.Info("Kernel (ms): " + long.Parse(GetPropertyString(o, "KernelModeTime")) / 10000);
        }

        /// <summary>
        /// A null property value becomes an empty string instead of throwing.
        /// </summary>
        private static string GetPropertyString(ManagementObject obj, string name)
        {
            Object o = obj.GetPropertyValue(name);
            if (o == null)
            {
                return "";
            }
            return o.ToString();
        }

        private static string GetProcessOwner(ManagementObject obj)
        {
            try
            {
                string[] outParameters = new string[] { "", "" };
                if (Convert.ToInt32(obj.InvokeMethod("GetOwner", outParameters)) == 0)
                {
                    return outParameters[1] + "\\" + outParameters[0];
                }
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
            }
            return "";
        }

        /// <summary>
        /// Adds an inbound allow rule for one program through netsh. Quote characters are removed
        /// from the name and path so each fits in one quoted argument; errors are logged.
        /// </summary>
        public static void AddFirewallRuleForPlusService(string ruleName, string plusServicePath)
        {
            try
            {
                string cmdFileName = "netsh.exe";
                string cmdArgs = String.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow " +
                                "program=\"{1}\" enable=yes", (ruleName ?? string.Empty).Replace("\"", string.Empty),
                                (plusServicePath ?? string.Empty).Replace("\"", string.Empty));
                InstallerUtils.RunCmd(cmdFileName, cmdArgs);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in adding firewall rule", ex.ToString());
            }
        }

        /// <summary>
        /// Deletes all firewall rules with this name; a non-zero netsh exit throws from RunCmd and
        /// is logged.
        /// </summary>
        public static void RemoveFirewallRule(string ruleName)
        {
            try
            {
                string cmdFileName = "netsh.exe";
                string cmdArgs = String.Format("advfirewall firewall delete rule name=\"{0}\"", (ruleName ?? string.Empty).Replace("\"", string.Empty));
                InstallerUtils.RunCmd(cmdFileName, cmdArgs);
            }
            catch (Exception ex)
            {
                Logger.Error("{0} Firewall rule dont exist {1}", ruleName, ex.ToString());
            }
        }

        /// <summary>
        /// Takes the low 16 bits of the exception's HRESULT as a Win32 code: 0x80070070 gives 0x70
        /// = 112. Codes 39 and 112 count as disk full.
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            int hr = Marshal.GetHRForException(ex);
            int errorCode = hr & 0xFFFF;
            Logger.Info("win32 error code : " + errorCode + " and disk full error codes are : " + 112 + " and " + 39);
            return errorCode == 39 || errorCode == 112;
        }

        /// <summary>
        /// Unlike MoveFile, this has no wait between the delete and the move; exceptions reach the
        /// caller.
        /// </summary>
        public static void MoveWithReplace(string sourceFileName, string destFileName)
        {
            if(File.Exists(destFileName))
            {
                File.Delete(destFileName);
            }
            File.Move(sourceFileName, destFileName);
        }

        /// <summary>
        /// InstallLogRotatorService
        /// </summary>
        /// <param name="logRotatorInstallDir">logRotatorInstallDir</param>
        /// <returns>true if logrotator binary exists in the installdir, false otherwise</returns>
        public static bool InstallLogRotatorService(string logRotatorInstallDir)
        {
            string serviceName = Strings.BstLogRotatorServiceName;
            string servicePath = Path.Combine(logRotatorInstallDir, "HD-LogRotatorService.exe");
            string serviceDisplayName = Strings.BstLogRotatorServiceDisplayName;
            Logger.Info("Searching path {0} for logrotator binary", servicePath);
            // Installs only when the service executable is present; exceptions from ServiceManager
            // reach the caller.
            if (File.Exists(servicePath))
            {
                Logger.Info("Installing service");
                ServiceManager.Install(serviceName, serviceDisplayName, servicePath);
                Logger.Info("Successfully Installed Log Rotator service");
                return true;
            }
            return false;
        }
    }
}
