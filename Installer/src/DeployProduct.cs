/*
 * Carries out the install on a background worker: StartDeployment runs a fixed sequence of steps
 * and returns 0, or returns the failing step's error code at the first step that fails. The
 * program and data folders are moved or copied into place first, because the later firewall,
 * driver, service and COM helper steps all use files under InstallDir. After that the registry is
 * rebuilt and linked, driver files for the OS bitness are placed and services are installed. Then
 * come the upgrade layout, OEM-dependent fixups, ports, permissions and the uninstall entry, with
 * resources created last. Progress is reported to the caller's BackgroundWorker at five named
 * stages.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml.Serialization;
using BrilaLix.hyperDroid.InstallerUtils;
using BrilaLix.hyperDroid.Common;
using System.Windows.Forms;

#pragma warning disable 1591

namespace BrilaLix.hyperDroid.Installer
{
    /// <summary>
    /// StartDeployment expects installerProperties to already hold InstallDir, DataDir, VmList and
    /// the upgrade flag, which Installer.Main resolves before deployment; nothing here validates
    /// them.
    /// </summary>
    internal class DeployProduct
    {
        private InstallerProperties installerProperties;
        /// <summary>
        /// ReportProgress throws InvalidOperationException unless this worker was created with
        /// WorkerReportsProgress set, so the caller must enable it before StartDeployment runs.
        /// </summary>
        private BackgroundWorker bwInstallProduct;
        /// <summary>
        /// Created inside StartDeployment only after the old registry is deleted; the closing
        /// autorun and file-association calls reuse this instance, so they depend on CreateRegistry
        /// having succeeded earlier in the same call.
        /// </summary>
        private CreateBrilalixRegistry createBrilalixRegistry;

        public DeployProduct(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Each error code points to the failing step: -3 registry creation, -4 symlink, -14 port
        /// reservation, -21 uninstall entry, -32 driver copy, InstallerCodes values for the folder
        /// copy and the upgrade, and the services' own nonzero code unchanged. OLE and COM helper
        /// failures are only logged.
        /// </summary>
        public int StartDeployment()
        {
            #region Shutdown any running instances
            // Only fresh installs force-quit running instances here; on an upgrade they are left
            // running at this point.
            if (!installerProperties.IsUpgradeScenario)
            {
                InstallerUtils.InstallerUtils.QuitBrilalixHard();
            }
            #endregion

            // This must come before every later step, because the firewall rule, the driver
            // folders and the COM helper are all resolved under InstallDir, which this copy fills.
            if (!CopyBrilalixFilesAndData())
            {
                return (int)InstallerCodes.Installer_FilesCopyFailure;
            }

            if (Oem.Instance.IsAddMessagingSupport)
            {
                InstallerUtils.InstallerUtils.AddMessagingSupport();
            }

            // Update the progress bar
            bwInstallProduct.ReportProgress(Convert.ToInt32(InstallerStages.Stage1),
                InstallerStages.Stage1.ToString());

            // Update the progress bar
            bwInstallProduct.ReportProgress(Convert.ToInt32(InstallerStages.Stage2),
                InstallerStages.Stage2.ToString());

            #region Registry
            // Delete Brilalix registry
            InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();

            // Re-seeds the registry manager with the VM list after the old keys are deleted, so
            // CreateRegistry works from that list. During upgrades the list was read from the
            // existing registry.
            RegistryManager.Instance.ReInit(installerProperties.VmList);

            createBrilalixRegistry = new CreateBrilalixRegistry(installerProperties);
            if (!createBrilalixRegistry.CreateRegistry(installerProperties))
            {
                return -3;
            }
            #endregion

            #region SymbolicLink

            #region FinalRegistry
            Logger.Info("Creating Symlink for registries");
            try
            {
                Logger.Info("calling method SymlinkCreator");
                // The symlink is created only when absent, so running over an existing install
                // skips creation; any exception from the check or the creation aborts with -4.
                if (!RegistrySymlinkUtils.IsSymlinkPresent())
                {
                    RegistrySymlinkUtils.SymlinkCreator();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Caught exception when creating symlink abort installation, err:{0}",
                    e.ToString());
                return -4;
            }

            Logger.Info("Successfully Created Symlink");
            #endregion

            // Update the progress bar
            bwInstallProduct.ReportProgress(Convert.ToInt32(InstallerStages.Stage3),
                InstallerStages.Stage3.ToString());
            #endregion

            // The rule is removed first and then added again for HD-Player.exe under the current
            // InstallDir, with the EMUALTOR_NAME prefix; for a prefix X the path is
            // InstallDir\XHD-Player.exe.
            InstallerUtils.InstallerUtils.RemoveFirewallRule(Strings.BrilalixServiceString);
            InstallerUtils.InstallerUtils.AddFirewallRuleForPlusService(Strings.BrilalixServiceString, Path.Combine(installerProperties.InstallDir, Strings.EMUALTOR_NAME + "HD-Player.exe"));           

             // Driver files are placed before services are installed; the only nonzero code
             // SetupHDPlusDriverFiles returns is -32, and it is passed straight back.
             int tempReturn = SetupHDPlusDriverFiles();
             if (tempReturn != 0)
             {
                 Logger.Info("SetupHDPlusDriverFiles failed, returning with error code {0}", tempReturn);
                 return tempReturn;
             }

            #region InstallServices

            BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
            int bsReturn = brilalixServices.InstallServices();

            if (bsReturn != 0)
            {
                Logger.Info("Install Service method failed, returning with error code {0}", bsReturn);
                return bsReturn;
            }
            #endregion

            // The && short-circuits, so the upgrade handler is neither constructed nor run on
            // fresh installs; on upgrades it runs after services are installed, and a false result
            // aborts.
            if (installerProperties.IsUpgradeScenario && !new UpgradeWithLatestBstkFileStructure().HandleUpgrade(installerProperties))
            {
                return (int)InstallerCodes.Installer_UpgradeFailure;
            }

            #region Run OEM specific Fixes for marked OEMs

            #region FIX OLE

            try
            {
                // Both the result and any exception are only logged, so OLE validation never
                // blocks the install.
                if (FixUpOle.FixOle(null))
                    Logger.Info("Oleaut Validation successful");
                else
                    Logger.Info("Oleaut Validation failed.. continuing anyway");
            }
            catch (Exception e)
            {
                Logger.Error("Failed in fixup ole... Err : " + e.ToString());
            }
            #endregion
            #region FIX OCX

            try
            {
                Logger.Info("starting process unregregcom");
                // Runs the COM helper from InstallDir with no window and blocks until it exits;
                // its exit code is logged but not checked, and a start failure such as a missing
                // executable is caught and logged.
                Process unregregcomproc = new Process();
                unregregcomproc.StartInfo.FileName = Path.Combine(installerProperties.InstallDir, Strings.EMUALTOR_NAME + "HD-UnRegRegCom.exe");
                unregregcomproc.StartInfo.UseShellExecute = false;
                unregregcomproc.StartInfo.CreateNoWindow = true;                

                unregregcomproc.Start();
                unregregcomproc.WaitForExit();

                int unRegRegExitCode = unregregcomproc.ExitCode;
                Logger.Info("exit code : " + unRegRegExitCode);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to execute process unregregcom... Err : " + e.ToString());
            }

            #endregion
            #endregion

            #region RunPostInstall
            // Update the progress bar
            bwInstallProduct.ReportProgress(Convert.ToInt32(InstallerStages.Stage4),
                InstallerStages.Stage4.ToString());


            // Update the progress bar
            bwInstallProduct.ReportProgress(Convert.ToInt32(InstallerStages.Stage5),
                InstallerStages.Stage5.ToString());

            #region create ports
            Logger.Info("Registering ports");
            if (!Utils.ReserveHTTPPorts())
                return -14;
            Logger.Info("Successfully registered ports");

            #endregion

            #region Setup.ini
            // Create the brilalix setup file
            string commonAppDataFolder = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.CommonApplicationData);

            // The setup folder lives under CommonApplicationData and is created only if missing;
            // its path is reused below by the permission step.
            string setupDir = Path.Combine(commonAppDataFolder, "BrilaLixSetup");

            Logger.Info("the path of setupDir is {0}", setupDir);
            if (!Directory.Exists(setupDir))
            {
                Logger.Info("Setup directory does not exists creating it");
                Directory.CreateDirectory(setupDir);
            }
            #endregion
            #endregion

            #region set permission for run dir
            // Modify permission in the user appdata folder and All users folder
            if (Oem.Instance.IsRunDirectoryPermissionOnBrilaLixFolder)
            {
                #region DirectoryPermission
                // With the OEM flag set, the setup and data folders get permissions for Everyone,
                // while InstallDir gets them for all users.
                Logger.Info("Setting directory permission for: {0}", setupDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForEveryone(setupDir);

                Logger.Info("Setting directory permission for: {0}", installerProperties.DataDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForEveryone(installerProperties.DataDir);

                Logger.Info("Setting AllUsers directory permission for: {0}", installerProperties.InstallDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForAllUsers(installerProperties.InstallDir);

                #endregion
            }
            else
            {
                Logger.Info("not running Directory permission");
            }

            #endregion

            #region control Panel Changes

            if (Oem.Instance.IsCreateControlPanelUninstallEntry)
            {
                Logger.Info("Deleting control panel registry just in case it still exists");
                // Any existing uninstall entry and MSI entry are removed before the new entry is
                // written; failure to create it aborts with -21.
                InstallerUtils.InstallerUtils.DeleteControlPanelRegistry();

                InstallerUtils.InstallerUtils.DeleteMSIEntryInRegistryIfExists();

                #region Control Panel Registry
                // Add ControlPanel registry
                if (!InstallerUtils.InstallerUtils.CreateControlPanelRegistry())
                {
                    return -21;
                }

                #endregion
            }
            else
            {
                Logger.Info("Not creating ControlPanel Registry");
            }


            #endregion

            #region Services and Autorun
            // Autorun is registered only when the OEM keeps the agent alive, but the APK open-with
            // association is always written.
            if (Oem.Instance.IsKeepAgentAlive)
            {
                createBrilalixRegistry.SetAutorunReg();
            }
            createBrilalixRegistry.SetApkHandlerOpenWithRegistry();
            #endregion

            new CreateBrilalixResources().CreateResources(installerProperties.InstallDir, installerProperties.DataDir);
            Logger.Info("returning succss exit code");
            return 0;
        }

        /// <summary>
        /// Picks InstallDir\amd64 or InstallDir\x86 by OS bitness and copies each file into
        /// InstallDir itself, overwriting. A name containing Win7 is copied only when the OS name
        /// contains 7 or XP, and a Win10 name only when it contains neither, with the tag removed.
        /// So aWin7.sys and aWin10.sys both become a.sys, and exactly one of them lands. Win7 is
        /// tested first, so a name with both tags counts as Win7. A missing folder makes GetFiles
        /// throw, and that exception is not caught here.
        /// </summary>
        private int SetupHDPlusDriverFiles()
        {
            string driversFolderPath;
            string osName, spName, osType;
            Utils.GetOSInfo(out osName, out spName, out osType);

            if (Utils.IsOs64Bit())
            {
                Logger.Info("64 bit system");
                driversFolderPath = Path.Combine(installerProperties.InstallDir, "amd64");
            }
            else
            {
                Logger.Info("32 bit system");
                driversFolderPath = Path.Combine(installerProperties.InstallDir, "x86");
            }

            DirectoryInfo driverFilesInfo = new DirectoryInfo(driversFolderPath);
            foreach (FileInfo driverFileInfo in driverFilesInfo.GetFiles())
            {
                string fileNameToSave = driverFileInfo.Name;
                if (fileNameToSave.Contains("Win7"))
                {
                    if (!osName.Contains("7") && !osName.Contains("XP"))
                        continue;
                    fileNameToSave = fileNameToSave.Replace("Win7", "");
                }
                else if (fileNameToSave.Contains("Win10"))
                {
                    if (osName.Contains("7") || osName.Contains("XP"))
                        continue;
                    fileNameToSave = fileNameToSave.Replace("Win10", "");
                }
                else if (fileNameToSave.Contains("BstkSVC.exe"))
                {
                    // Any file whose name contains BstkSVC.exe is saved under that name with the
                    // EMUALTOR_NAME prefix.
                    fileNameToSave = Strings.EMUALTOR_NAME + "BstkSVC.exe";
                }
                

                // A failed copy is logged and tried once more with the same source, target and
                // overwrite flag; only a second failure returns -32, and files copied so far stay
                // in place.
                try
                {                    
                    driverFileInfo.CopyTo(Path.Combine(installerProperties.InstallDir, fileNameToSave), true);
                }
                catch (Exception e)
                {
                    Logger.Info("Error in move: Copying instead.." + e.Message);
                    try
                    {
                        driverFileInfo.CopyTo(Path.Combine(installerProperties.InstallDir, fileNameToSave), true);
                    }
                    catch (Exception ex)
                    {

                        Logger.Info("Exception in file copy: {0}", ex.ToString());
                        return -32;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Handles the program folder before the data folder; a false result from the first means
        /// the second is never attempted. Any exception is logged and turned into false, which
        /// StartDeployment reports as a file-copy failure.
        /// </summary>
        private bool CopyBrilalixFilesAndData()
        {
            try
            {
                Logger.Info("Assigning BrilaLix Environment");
                // The source folders come from Configs, not from installerProperties, so they are
                // checked separately from InstallDir and DataDir.
                string filesPath = Configs.getProgramDir();
                string dataPath = Configs.getProgamDataDir();
                Logger.Info("the value of filespath is -->{0} and dataPath is -->{1}", filesPath, dataPath);
                if (Oem.Instance.IsLookForPartnerFile)
                {
                    // The relative name resolves against the current working directory, so whether
                    // the partner file is found depends on where the installer was started; its
                    // content is only logged.
                    string tgpFileName = "TGP.txt";
                    if (File.Exists(tgpFileName))
                    {
                        Logger.Info("TGP file Content: {0}", File.ReadAllText(tgpFileName));
                    }
                    else
                        Logger.Info("Could not find the file: {0}\\{1}", Directory.GetCurrentDirectory(),
                            tgpFileName);
                }

                // Both source folders are checked before either is touched, so a missing one
                // leaves the disk unchanged.
                if (!Directory.Exists(filesPath) || !Directory.Exists(dataPath))
                {
                    Logger.Error("ProgramFiles or ProgramData folder does not exist in along with installer");
                    return false;
                }
                if (!CopyBrilalixFolder(filesPath, installerProperties.InstallDir))
                {
                    return false;
                }
                if (!CopyBrilalixFolder(dataPath, installerProperties.DataDir))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Trailing backslashes are trimmed only for the equality test, so C:\A\ and C:\A count as
        /// the same path and nothing happens. That test is case-sensitive, while the root test is
        /// case-insensitive. A shared root means a move, whose result is returned; different roots
        /// mean a recursive copy, after which true is returned.
        /// </summary>
        public bool CopyBrilalixFolder(string srcDir, string dstDir)
        {
            string src = srcDir.TrimEnd(new[] {'\\'});
            string dst = dstDir.TrimEnd(new[] {'\\'});
            if (String.Compare(src, dst) != 0)
            {
                Logger.Info("the srcDir {0} and dstDir {1} have different path", srcDir, dstDir);
                if (String.Compare(Directory.GetDirectoryRoot(srcDir), Directory.GetDirectoryRoot(dstDir), true) == 0)
                {
                    Logger.Info("Moving srcDir {0} to dstDir {1}", srcDir, dstDir);
                    return InstallerUtils.InstallerUtils.MoveDirectory(srcDir, dstDir);
                }
                Logger.Info("The srcDir {0} and dstDir {1} have separate root Dirs copying instead of moving", srcDir,
                            dstDir);
                Utils.CopyRecursive(srcDir, dstDir);
            }
            else
                Logger.Info("the srcDir {0} and dstDir {1} are exactly same path not doing anything",
                            srcDir, dstDir);
            return true;
        }
    }
}
