/*
 * Decides whether the machine can take the installation by running a fixed sequence of checks and
 * returning zero or the ErrorCodes value of the first check that fails. PerformPreInstallChecks
 * first wipes the per-user installer registry key, then runs the OS, memory, disk, GL,
 * registry-permission and temp-folder checks in that order. When the caller says the client
 * already ran, the OS, memory and GL checks are skipped and the disk requirement rises. The disk
 * check leaves its shortfall in instance fields, which WriteMemoryDetailsInRegistry then copies
 * into that same per-user key, and the GL check fills the shared InstallerProperties object, when
 * one was supplied, with the detected render mode and driver strings. Most checks log and pass
 * when they themselves throw, so mainly a positive failure blocks the install.
 */
using System;
using System.IO;
using Microsoft.Win32;
using BrilaLix.hyperDroid.Common;


namespace BrilaLix.hyperDroid.InstallerUtils
{
    public class PreInstallChecks
    {
        /// <summary>
        /// May be null; every method that writes to it checks for null first.
        /// </summary>
        InstallerProperties installerProperties;
        /// <summary>
        /// Shortfall recorded by CheckDiskSpace for the data drive, in whole GB; zero means no
        /// shortfall, and WriteMemoryDetailsInRegistry skips zero values.
        /// </summary>
        private int mSpaceRequiredInGbProgramData = 0;
        /// <summary>
        /// Shortfall recorded by CheckDiskSpace for the install drive, in MB; it is either zero or
        /// 70.
        /// </summary>
        private int mSpaceRequiredInMbProgramFiles = 0;
        string mDataDir;
        string mInstallDir;
        /// <summary>
        /// The L suffix keeps the arithmetic in long: 2 * 1073741824 is 2147483648, one more than
        /// int.MaxValue, so products such as 3 * GB_MULTIPLIER in CheckDiskSpace would not fit in
        /// an int.
        /// </summary>
        private long GB_MULTIPLIER = 1024L * 1024 * 1024;
        private long MB_MULTIPLIER = 1024L * 1024;
        /// <summary>
        /// Drive root names from DriveInfo.Name, set only together with the matching shortfall
        /// field.
        /// </summary>
        private string mDriveNameProgramData;
        private string mDriveNameProgramFiles;

        /// <summary>
        /// installDir and dataDir are the folders whose drives CheckDiskSpace measures; dataDir
        /// also sets the drive root used by SpaceRequiredForBackUpDataInTempIfPresent.
        /// </summary>
        public PreInstallChecks(InstallerProperties installerProperties, string installDir, string dataDir)
        {
            this.installerProperties = installerProperties;
            mInstallDir = installDir;
            mDataDir = dataDir;
        }

        /// <summary>
        /// Standalone run, so the OS, memory and GL checks are included.
        /// </summary>
        public int PerformPreInstallChecks()
        {
            return PerformPreInstallChecks(false);
        }

        public int PerformPreInstallChecks(bool isStartedByClient)
        {
            Logger.Info("Starting PreInstall Checks");
            try
            {
                // Removing the per-user key first means a shortfall written by an earlier run
                // cannot linger; a failure here is only logged and the checks go on.
                RegistryKey instRegKey = Registry.CurrentUser.OpenSubKey(Strings.RegistryBaseKey);
                if (instRegKey != null)
                {
                    instRegKey.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(Strings.RegistryBaseKey);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not open/delete {0} registry key in HKCU", Strings.RegistryBaseKey);
                Logger.Error(e.Message);
            }

            if (!isStartedByClient)
            {
                string OsArch = string.Empty, osName = string.Empty, servicePack = string.Empty;
                Logger.Info("Checking for supported OS");

                // Each OS check returns true unless the reported name and service pack positively
                // fail it, so when GetOSInfo fails all three are skipped rather than failed.
                if (Utils.GetOSInfo(out osName, out servicePack, out OsArch))
                {
                    Logger.Info("OS info: Name: {0}, Service Pack: {1}, Arch: {2}", osName, servicePack, OsArch);
                    if (!WinXP64UnsupportedCheck(osName, servicePack, OsArch))
                        return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_OS_WIN_XP64BIT;

                    if (!WinXPSP3RequiredCheck(osName, servicePack, OsArch))
                        return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_OS_WIN_XP_SP3_MIN_REQUIRED;

                    if (!WinVistaSP2Required(osName, servicePack, OsArch))
                        return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_OS_WIN_VISTA_SP2_MIN_REQUIRED;
                }
                else
                {
                    Logger.Error("Could not check OS info, skipping checks");
                }

                if (!CheckPhysicalMemory())
                    return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_MIN_MEMORY;
            }
            else
            {
                string checksSkipped = string.Empty;
                checksSkipped += "OS, ";
                checksSkipped += "RAM, ";
                checksSkipped += "dotNET";
                Logger.Info("Skipping {0} checks as they must've been done by Client", checksSkipped);
            }

            // Disk failure is the only check that writes to the registry before returning, putting
            // the shortfall recorded by CheckDiskSpace where the installer can read it.
            if (!CheckDiskSpace(isStartedByClient))
            {
                WriteMemoryDetailsInRegistry();
                return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_MIN_DISK_SPACE;
            }

            bool is32BitPassOn64Machines = false;
            int videoControllersNum = 0;
            // A 64-bit machine whose GL test passes only with the x86 binaries, or a machine with
            // more than one video controller, gets the multiple-device code instead of the plain
            // GL code; e.g. two controllers and a failed test give
            // HD_INST_ERR_CODE_UNSUPPORTED_GL_MULTIPLE_DEVICE.
            if (!isStartedByClient && !CheckGLSupported(out is32BitPassOn64Machines, out videoControllersNum))
            {
                if (is32BitPassOn64Machines || videoControllersNum > 1)
                    return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_GL_MULTIPLE_DEVICE;
                return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_GL;
            }

            if (!CheckRegEditPermission())
                return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_REGISTRY_PERMISSION;

            if (!CheckTempFolderPermission())
                return (int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_TEMP_PERMISSION;

            // Zero means every check that ran passed.
            return 0;
        }

        /// <summary>
        /// Values are written as strings under the per-user base key cleared at the start of
        /// PerformPreInstallChecks, and only for nonzero fields, so a run that failed on the data
        /// drive writes just the PD pair.
        /// </summary>
        private void WriteMemoryDetailsInRegistry()
        {
            using (RegistryKey instKey = Registry.CurrentUser.CreateSubKey(Strings.RegistryBaseKey))
            {
                if (mSpaceRequiredInGbProgramData != 0)
                {
                    instKey.SetValue("SpaceRequiredInGbPD", mSpaceRequiredInGbProgramData.ToString());
                    instKey.SetValue("DriveNamePD", mDriveNameProgramData);
                }
                if (mSpaceRequiredInMbProgramFiles != 0)
                {
                    instKey.SetValue("SpaceRequiredInGbPF", mSpaceRequiredInMbProgramFiles.ToString());
                    instKey.SetValue("DriveNamePF", mDriveNameProgramFiles);
                }
            }
        }

        private bool CheckTempFolderPermission()
        {
            Logger.Info("CheckTempFolderPermission start");
            string tempPath = Path.GetTempPath();
            string tempFileName = Strings.TempFileCheckName, tempFilePath;
            DateTime dateTime = DateTime.Now;
            // The seed packs the current day, hour, minute and second into one number; e.g. day 5
            // at 14:30:07 gives 5000000 + 14000 + 3000 + 7 = 5017007.
            ulong seed = ((((ulong)dateTime.Day * 1000000) + ((ulong)dateTime.Hour * 1000) + ((ulong)dateTime.Minute * 100) + ((ulong)dateTime.Second)));
            MersenneTwister randomNumGenerator = new MersenneTwister(seed);
            try
            {
                // Each pass appends another random number to the name built so far and repeats
                // until the path does not exist, so the probe never touches an existing file.
                do
                {
                    tempFileName = string.Format("{0}_{1}", tempFileName, Convert.ToString(randomNumGenerator.extract_number()));
                    tempFilePath = Path.Combine(tempPath, tempFileName);
                } while (File.Exists(tempFilePath));
            }
            catch
            {
                // Failing to build a name is not treated as a permission problem, so the check
                // passes.
                return true;
            }

            try
            {
                // Only UnauthorizedAccessException counts as a failure; any other exception from
                // File.Create propagates out of PerformPreInstallChecks. The stream is closed at
                // once so no handle stays open, and the probe file is deleted.
                File.Create(tempFilePath).Close();
                File.Delete(tempFilePath);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Error("Failed in creating a file. Don't have access rights. Ex: {0}", e.Message);
                Console.WriteLine(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// The program directory comes from Configs.getProgramDir rather than the installDir passed
        /// to the constructor, and its x86 and amd64 subfolders are handed to
        /// Utils.CheckSupportedGlRenderMode. numVideoControllers is set before any test so the
        /// caller has it even on failure.
        /// </summary>
        private bool CheckGLSupported(out bool is32BitPassOn64Machines, out int numVideoControllers)
        {
            String glRenderer = string.Empty;
            String glVendor = string.Empty;
            String glVersion = string.Empty;
            String installDir = Configs.getProgramDir();
            String x86Path = string.Format("{0}\\x86", installDir);
            String x64Path = string.Format("{0}\\amd64", installDir);

            is32BitPassOn64Machines = false;
            numVideoControllers = Utils.GetVideoControllersNum();

            // On a 64-bit OS the amd64 test decides the result; the x86 test runs only after that
            // fails and only sets is32BitPassOn64Machines, never turning the result into success.
            if (Utils.IsOs64Bit())
            {
                int glRenderMode;
                if (!Utils.CheckSupportedGlRenderMode(out glRenderMode, out glRenderer, out glVersion, out glVendor, x64Path))
                {
                    if (Utils.CheckSupportedGlRenderMode(x86Path))
                    {
                        is32BitPassOn64Machines = true;
                    }
                    // A render mode of -1 marks a failed GL test in InstallerProperties, with the
                    // string fields left at their empty defaults.
                    SetInstallerPropertiesForGL(-1);
                    Logger.Error(string.Format("Error occurred, GL check failed"));
                    return false;
                }
                SetInstallerPropertiesForGL(glRenderMode, glRenderer, glVendor, glVersion);
            }
            else
            {
                int glRenderMode;
                if (!Utils.CheckSupportedGlRenderMode(out glRenderMode, out glRenderer, out glVersion, out glVendor, x86Path))
                {
                    SetInstallerPropertiesForGL(-1);
                    Logger.Error(string.Format("Error occurred, GL check failed"));
                    return false;
                }
                SetInstallerPropertiesForGL(glRenderMode, glRenderer, glVendor, glVersion);
            }
            return true;
        }

        /// <summary>
        /// GlMode is set to 1 on every call, failures included, while GlRenderMode carries the
        /// outcome; nothing is recorded when installerProperties is null.
        /// </summary>
        private void SetInstallerPropertiesForGL(int glRenderMode, string glRenderer = "", string glVendor = "", string glVersion = "")
        {
            if (installerProperties != null)
            {
                installerProperties.GlMode = 1;
                installerProperties.GlRenderMode = glRenderMode;
                installerProperties.GlRenderer = glRenderer;
                installerProperties.GlVendor = glVendor;
                installerProperties.GlVersion = glVersion;
            }
        }

        /// <summary>
        /// Creating or opening the base key under HKLM is the probe; writing there normally needs
        /// administrator rights, and any exception, access denial included, fails the check.
        /// </summary>
        private bool CheckRegEditPermission()
        {
            Logger.Info("Performing Registry Permissions check");
            try
            {
                RegistryKey instKey = Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.BaseKeyPath);
                instKey.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Error occurred. Err: {0}", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only an OS name equal to "XP", compared case-insensitively, can fail; the bitness comes
        /// from Utils.IsOs64Bit rather than the reported architecture.
        /// </summary>
        private bool WinXP64UnsupportedCheck(string osName, string servicePack, string osArch)
        {
            try
            {
                if (string.Compare(osName, "XP", true) == 0)
                {
                    if (Utils.IsOs64Bit())
                    {
                        Logger.Error("Failed WinXP64UnsupportedCheck");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Couldn't check WinXP 64 bit, ignoring: " + e.ToString());
            }
            return true;
        }

        private bool WinXPSP3RequiredCheck(string osName, string servicePack, string osArch)
        {
            try
            {
                if (string.Compare(osName, "XP", true) == 0)
                {
                    // XP needs service pack 3 or later: "2" fails and "3" passes, while a string
                    // Convert.ToInt32 cannot parse throws, is logged, and the check passes.
                    int servPack = Convert.ToInt32(servicePack);
                    if (servPack < 3)
                    {
                        Logger.Error("Failed WinXPSP3RequiredCheck");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to do WinXPSP3 check, ignoring. Err: " + e.ToString());
            }
            return true;
        }

        private bool WinVistaSP2Required(string osName, string servicePack, string osArc)
        {
            try
            {
                if (string.Compare(osName, "VISTA", true) == 0)
                {
                    // Vista needs service pack 2 or later: "1" returns false, and an unparseable
                    // value is logged and passes.
                    int servPack = Convert.ToInt32(servicePack);
                    if (servPack < 2)
                    {
                        Logger.Error("Failed WinVistaSP2Required");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check vista sp2 required check, ignoing. Err: " + e.ToString());
            }
            return true;
        }

        /// <summary>
        /// Returns the extra data-drive space needed for the Data.vdi_backup and SDCard.vdi_backup
        /// files left in the temp folder, and stores their combined size as AndroidDataSize. When
        /// temp and the data directory share a drive root the files can be moved, so 0 is returned;
        /// otherwise their full size is needed, e.g. 3 GB and 1 GB backups in temp on C: with data
        /// on D: give 4 GB.
        /// </summary>
        private long SpaceRequiredForBackUpDataInTempIfPresent()
        {
            string tempPath = Path.GetTempPath();
            string dataVdiFile = Path.Combine(tempPath, Strings.TmpVdiData);
            string sdCardVdiFile = Path.Combine(tempPath, Strings.TmpVdiSDCard);
            string tempRoot = Directory.GetDirectoryRoot(tempPath);
            string dataDirRoot = Directory.GetDirectoryRoot(mDataDir);
            long totalSizeInTemp = 0;
            // Either file alone counts for nothing; both must exist for their sizes to be added.
            if (File.Exists(dataVdiFile) && File.Exists(sdCardVdiFile))
            {
                FileInfo dataVdiFileInfo = new FileInfo(dataVdiFile);
                totalSizeInTemp += dataVdiFileInfo.Length;
                FileInfo sdCardVdiFileInfo = new FileInfo(sdCardVdiFile);
                totalSizeInTemp += sdCardVdiFileInfo.Length;
            }

            if (installerProperties != null)
            {
                installerProperties.AndroidDataSize = totalSizeInTemp;
            }

            long spaceRequired = 0;
            if (!tempRoot.Equals(dataDirRoot, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("The temp root dir {0} and dataDir root dir {1} are NOT same", tempRoot, dataDirRoot);
                spaceRequired = totalSizeInTemp;
            }
            else
            {
                Logger.Info("The temp root dir {0} and dataDir root dir {1} are same will use move operation", tempRoot, dataDirRoot);
            }

            return spaceRequired;
        }

        private bool CheckDiskSpace(bool isStartedByClient)
        {
            try
            {
                Logger.Info("Checking for disk space.");

                DriveInfo dataDriveInfo = new DriveInfo(mDataDir);
                long freeSpace = dataDriveInfo.AvailableFreeSpace;
                long required;
                // Client-started runs need 3 GB free on the data drive and standalone runs 2 GB;
                // e.g. 1.5 GB free fails a standalone run and records ceil(2147483648 /
                // 1073741824) = 2.
                if (isStartedByClient)
                {
                    required = 3 * GB_MULTIPLIER;
                }
                else
                {
                    required = 2 * GB_MULTIPLIER;
                }

                Logger.Info("Space required: {0} MB, space available: {1} MB for DataDir: {2}", required / MB_MULTIPLIER, freeSpace / MB_MULTIPLIER, mDataDir);
                if (freeSpace < required)
                {
                    Logger.Error("Space available is less, failing disk space check");
                    mSpaceRequiredInGbProgramData = (int)Math.Ceiling((double)required / GB_MULTIPLIER);
                    mDriveNameProgramData = dataDriveInfo.Name;
                    return false;
                }

                // The install drive is checked only after the data drive passes, so at most one
                // shortfall is recorded per run; 70 MB is 73400320 bytes, stored as 70.
                DriveInfo installDriveInfo = new DriveInfo(mInstallDir);
                freeSpace = installDriveInfo.AvailableFreeSpace;
                required = 70 * MB_MULTIPLIER;
                Logger.Info("Space required: {0} MB, space available: {1} MB for InstallDir: {2}", required / MB_MULTIPLIER, freeSpace / MB_MULTIPLIER, mInstallDir);
                if (freeSpace < required)
                {
                    Logger.Error("Space available is less, failing disk space check");
                    mSpaceRequiredInMbProgramFiles = (int)((required / MB_MULTIPLIER));
                    mDriveNameProgramFiles = installDriveInfo.Name;
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a drive that is not ready, is logged and the check
                // passes.
                Logger.Error("Failed to check disk space, ignoring. Err: " + e.ToString());
            }

            return true;
        }

        /// <summary>
        /// Reads TotalPhysicalMemory in bytes through a WMI query and needs at least 1 GiB, so a
        /// machine reporting 1023 MiB fails. A failed query or a value long.Parse rejects is logged
        /// and the check passes.
        /// </summary>
        private bool CheckPhysicalMemory()
        {
            try
            {
                Logger.Info("Checking for physical memory");
                string physicalMemory = Profile.GetSysInfo("Select TotalPhysicalMemory from Win32_ComputerSystem");
                long memory = long.Parse(physicalMemory);
                long required = GB_MULTIPLIER;
                Logger.Info("Available: {0} MB, Required: {1} MB", memory / MB_MULTIPLIER, required / MB_MULTIPLIER);
                if (memory < required)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check physical memory, ignoring. Err: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Builds a chain of checkers starting at .NET 4.5; when 4.5 is not demanded, or on XP, the
        /// 4.0 and 3.5 checkers are linked as successors. Returns 0 when the chain succeeds, 1 when
        /// a demanded 4.5 check fails on a system other than XP, and 2 for any other failure.
        /// OpenSubKey yields null when the NDP key is absent, and that null is passed to the chain
        /// as it is.
        /// </summary>
        private int CheckDotNetRequiredSetup(bool checkDotNet45)
        {
            Logger.Info("Checking for .NET support. checkDotNet45: " + checkDotNet45);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                CheckDotnet45Full chkDotnet45 = new CheckDotnet45Full();

                if (!checkDotNet45 || Utils.IsOSWinXP())
                {
                    CheckDotnet4Full chkDotNet4 = new CheckDotnet4Full();
                    chkDotnet45.SetSuccessor(chkDotNet4);

                    CheckDotnet35Full chkDotNet35 = new CheckDotnet35Full();
                    chkDotNet4.SetSuccessor(chkDotNet35);
                }

                if (!chkDotnet45.CheckDotnetSetup(key))
                {
                    if (checkDotNet45 && !Utils.IsOSWinXP())
                    {
                        return 1;
                    }
                    else
                    {
                        return 2;
                    }
                }
            }
            return 0;
        }
    }
}
