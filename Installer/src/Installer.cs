/*
 * Starts the installer process. It reads launch arguments, sets up logging, the admin check and
 * crash handlers, and holds a named mutex so a second installer exits. The run is treated as an
 * upgrade when the registry has an installed version, and it exits if that version is not older.
 * Upgrades take the install and data folders from the registry, while fresh installs take them
 * from leftover arguments or defaults, each falling back when its drive is missing. Recover and
 * partial-upgrade flags are then reconciled, HTTPS checking and the GUID are set up, and control
 * passes to the UI message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Common.Interop;
using BrilaLix.hyperDroid.InstallerUtils;

namespace BrilaLix.hyperDroid.Installer
{
    /// <summary>
    /// All members are static; Main fills one InstallerProperties instance, and the installer UI is
    /// built from it.
    /// </summary>
    internal class Installer
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the life of the process; a
        /// second installer that finds it held exits with -40.
        /// </summary>
        public static Mutex sInstallerLock;

        /// <summary>
        /// Marks the process DPI-aware; Main calls it before the first window exists and skips it
        /// on XP.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();
        
        /// <summary>
        /// WinForms dialogs and the message loop need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string vmName = "";
            InstallerProperties installerProperties = new InstallerProperties();
            int frontendPort, agentPort;
            // The three leading values are taken as title, frontend port and agent port only when
            // there are at least three arguments and the second and third parse as integers; those
            // three are then dropped. For example, T 5000 6000 /s gives ports 5000 and 6000 and
            // leaves /s. With /s alone, the defaults are kept along with all arguments. A
            // non-numeric second argument sends the whole list, title included, on to ParseArgs.
            if (args != null && args.Length > 2 && int.TryParse(args[1], out frontendPort) && int.TryParse(args[2], out agentPort))
            {
                installerProperties.Title = args[0];
                installerProperties.FrontendPort = frontendPort;
                installerProperties.AgentPort = agentPort;
                args = args.Skip(3).ToArray();
            }
            else
            {
                installerProperties.Title = "烈风版";
                installerProperties.FrontendPort = 4591;
                installerProperties.AgentPort = 5591;
            }

            // Init runs before the mutex check, so the lock failure gets logged, and a non-admin
            // run exits with -31 before anything else happens.
            Init(installerProperties, vmName);

            if (Utils.IsAlreadyRunning(Strings.InstallerLockName, out sInstallerLock))
            {
                Logger.Info(Process.GetCurrentProcess().ProcessName + " already running");
                Environment.Exit(-40);
            }


            // Locale files are read from the Locales folder under the program data directory from
            // Configs, before any dialog or UI text is shown.
            string localePath = Configs.getProgamDataDir() + @"\Locales";
            BrilaLix.hyperDroid.Locale.Strings.InitLocalization(localePath);
            //Upgrade scenario
            CheckIfUpgrade(installerProperties);
            if (installerProperties.IsUpgradeScenario)
            {
                // Upgrades carry over the VM list already in the registry; DeployProduct later
                // re-seeds the registry manager with it.
                installerProperties.VmList = RegistryManager.Instance.VmList;
            }
            if (installerProperties.IsUpgradeScenario)
            {
                // Upgrades keep the stored choice, which is true only when the stored value is 1,
                // and fresh installs always enable it; the result is written back at once, before
                // argument parsing.
                installerProperties.GenerateID = InstallerUtils.InstallerUtils.GetPreviousGenerateIdValue() == 1;
            }
            else
            {
                installerProperties.GenerateID = true;
            }
            InstallerUtils.InstallerUtils.SetGenerateIdValue(installerProperties.GenerateID ? 1 : 0);
            // Known switches set flags on installerProperties; whatever is left is returned for
            // the directory step of fresh installs.
            List<string> modifiedArgs = ParseArgs(args, installerProperties);

            if (installerProperties.IsUpgradeScenario)
            {
                // Trailing backslashes are removed from the registry path. An empty value, or one
                // whose drive root no longer exists, falls back to an Engine folder beside the
                // installer executable, unless the OEM forces Program Files.
                installerProperties.InstallDir = RegistryManager.Instance.InstallDir.TrimEnd('\\');
                Logger.Info("The path returned  for installdir is {0}", installerProperties.InstallDir);

                //If there is no install directory in the path keys, consider default path
                if (string.IsNullOrEmpty(installerProperties.InstallDir) || !IsValidDrive(installerProperties.InstallDir))
                {
                    string currentExePath = AppDomain.CurrentDomain.BaseDirectory;
                    installerProperties.InstallDir = GetInstallDirPath(currentExePath, false);
                    Logger.Info("changing install dir path to {0}", installerProperties.InstallDir);
                }

                // The data folder gets the same fallback, giving a Data folder beside the
                // executable unless the OEM forces CommonApplicationData.
                installerProperties.DataDir = RegistryManager.Instance.DataDir.TrimEnd('\\');
                Logger.Info("The path returned  for datadir is {0}", installerProperties.DataDir);

                //if there is no valid datadir then revert to default data dir
                if (string.IsNullOrEmpty(installerProperties.DataDir) || !IsValidDrive(installerProperties.DataDir))
                {
                    string currentExePath = AppDomain.CurrentDomain.BaseDirectory;
                    installerProperties.DataDir = GetDataDirPath(currentExePath, false);
                    Logger.Info("changing install dir path to {0}", installerProperties.DataDir);
                }
            }
            else
            {
                ParseArgsForInstallDirNDataDir(modifiedArgs, installerProperties);
            }

            // Recover mode is applied after the folders are resolved, so an upgrade run with /r
            // keeps the registry folders but is then treated as fresh; combining it with a partial
            // upgrade exits with -34.
            if (installerProperties.IsRecoverMode)
            {
                if (installerProperties.IsPartialUpgrade)
                {
                    Logger.Info("Cant Use Recover Mode with partial Upgrade");
                    InstallationalStats.ReportFailure(-34, installerProperties, vmName);
                    Environment.Exit(-34);
                }

                Logger.Info("Installer running in recover mode , marking isUpgradeScenario Property to false");
                installerProperties.IsUpgradeScenario = false;
            }

            if (installerProperties.IsPartialUpgrade)
            {
                // A partial upgrade needs existing Android images in DataDir; without them the run
                // exits with -35.
                if (!CheckAndroidFilesForPartialUpgrade(installerProperties))
                {
                    Logger.Error("installing partial upgrade and adroid files are missing, exiting");
                    InstallationalStats.ReportFailure(-35, installerProperties, vmName);
                    Environment.Exit(-35);
                }
            }

            // Allows up to 10 concurrent connections per host and registers
            // ValidateRemoteCertificate for every HTTPS request made by this process.
            ServicePointManager.DefaultConnectionLimit = 10;
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            // This is decided after recover mode may have cleared the upgrade flag, so recover
            // runs are treated as having new data.
            if (installerProperties.IsUpgradeScenario)
            {
                installerProperties.IsNewData = false;
            }
            else
            {
                installerProperties.IsNewData = true;
            }


            Logger.Info("Getting guid");
            string guid;
            bool isNewGuid;
            UUID.GetGuidAndMakeBackup(out guid, out isNewGuid);
            Logger.Info("The guid value returned is {0}, and it is a newguid :{1}", guid, isNewGuid);
            installerProperties.IsNewGuid = isNewGuid;

            if (Oem.Instance.IsSendInstallationStats)
            {
                InstallationalStats.SentInstallEventAsync(InstallType.Initiated.ToString(), InstallStatus.Started.ToString(), installerProperties, vmName);
            }
            
            if (!Utils.IsOSWinXP())
            {
                SetProcessDPIAware();
            }

            // Visual styles and text rendering must be set before the first window is created,
            // which is why they come before building InstallerUi.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            var installerUi = new InstallerUi(installerProperties);
            // Runs the message loop without a main form, so Main returns only when
            // Application.Exit or ExitThread is called elsewhere.
            System.Windows.Forms.Application.Run();
        }

        /// <summary>
        /// Checks only that the path's root exists, not the path itself, so D:\Games\X passes
        /// whenever D:\ exists; an exception from a malformed path is logged and gives false.
        /// </summary>
        private static Boolean IsValidDrive(string path)
        {
            try
            {
                string drive = Path.GetPathRoot(path);
                if (!Directory.Exists(drive))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in path : " + path + "... Err : " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true if (in Android folder) both of the below condition satisfies
        /// Root.fs exists or Root.Vdi exists 
        /// Prebundled.fs exists or Prebundled.Vdi 
        /// </summary>
        /// <param name="installerProperties"></param>
        /// <returns></returns>
        private static bool CheckAndroidFilesForPartialUpgrade(InstallerProperties installerProperties)
        {
            // A pair counts only when both of its files exist. For example, Root.fs together with
            // Prebundled.vdi and no other images fails both checks and returns false.
            Logger.Info("CheckAndroidFilesForPartialUpgrade start");
            string rootFsPath = Path.Combine(installerProperties.DataDir, "Android\\Root.fs");
            string bootFsPath = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.fs");
            string rootVdiPath = Path.Combine(installerProperties.DataDir, "Android\\Root.vdi");
            string bootVdiPath = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.vdi");
            if (!File.Exists(rootFsPath) || !File.Exists(bootFsPath))
            {
                Logger.Info("Fs type android files {0} and {1} do not exists, check for vdi files", rootFsPath, bootFsPath);
                if (!File.Exists(rootVdiPath) || !File.Exists(bootVdiPath))
                {
                    Logger.Info("Vdi type {0} and {1} android files also do not exists", rootVdiPath, bootVdiPath);
                    {
                        return false;
                    }
                }
            }
            Logger.Info("CheckAndroidFilesForPartialUpgrade end");
            return true;
        }

        /// <summary>
        /// Any SslPolicyErrors flag, such as a name mismatch or a broken chain, rejects the server
        /// certificate.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// An empty installed version means a fresh install, and no upgrade flag is touched.
        /// Otherwise AbortIfAlreadyInstalled may end the process before the run is marked as an
        /// upgrade. A failed permission check is logged and leaves that flag unchanged. The
        /// partial-upgrade test looks in the Android folder under the Configs program data
        /// directory, because DataDir has not been resolved yet.
        /// </summary>
        private static void CheckIfUpgrade(InstallerProperties installerProperties)
        {
            if (string.IsNullOrEmpty(RegistryManager.Instance.Version))
            {
                Logger.Info("No installed version found, fresh install");
                return;
            }
            AbortIfAlreadyInstalled();
            installerProperties.IsUpgradeScenario = true;
            try
            {
                installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess = CheckIfPreviousInstallationRegistryHadFullAccessControl();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check the registry permissions of the previous installation. err: " + e.ToString());
            }
            installerProperties.IsPartialUpgrade = CheckIfBuildIsPartialUpgrade(Path.Combine(Configs.getProgamDataDir(), "Android"));
        }

        private static bool CheckIfPreviousInstallationRegistryHadFullAccessControl()
        {
            // Opens the base key under HKEY_LOCAL_MACHINE read-only, and a missing key gives
            // false. Explicit and inherited rules are read as NTAccount names. The method returns
            // true at the first Everyone or BUILTIN\Users rule whose rights print exactly as
            // FullControl, so a narrower set such as ReadKey does not match.
            RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.BaseKeyPath);
            if (baseKey != null)
            {
                RegistrySecurity registrySecurity = baseKey.GetAccessControl();

                foreach (RegistryAccessRule rule in registrySecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
                {
                    string identityRef = rule.IdentityReference.ToString();

                    if (identityRef.Equals("Everyone", StringComparison.OrdinalIgnoreCase) || identityRef.Equals("BUILTIN\\Users", StringComparison.OrdinalIgnoreCase))
                    {
                        string accessControl = rule.RegistryRights.ToString();
                        Logger.Info("the registry rights for User: Everyone is {0}", accessControl);
                        if (accessControl.Equals("FullControl", StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Info("Returing true from CheckIfPreviousInstallationRegistryHadFullAccessControl");
                            return true;
                        }
                    }
                }
            }
            Logger.Info("Returing false from CheckIfPreviousInstallationRegistryHadFullAccessControl");
            return false;
        }

        /// <summary>
        /// Gives true only when Update.vdi exists and is not empty; a zero-byte file, a missing
        /// file or any exception while checking gives false.
        /// </summary>
        private static bool CheckIfBuildIsPartialUpgrade(string androidDataDir)
        {
            try
            {

                string updateFile = Path.Combine(androidDataDir, "Update.vdi");
                Logger.Info("Looking for the update.fs/update.vdi file at location {0}", updateFile);
                if (File.Exists(updateFile))
                {
                    Logger.Info("Check for the size of the file, if size is greater than 0kb, mark for partial update");
                    if (new FileInfo(updateFile).Length == 0)
                    {
                        Logger.Info("the update.fs/update.vdi file exists but the size if zero bytes, returning false for partial Upgrade");
                        return false;
                    }

                    Logger.Info("the update is with partial upgrade");
                    return true;
                }

            }
            catch (Exception e)
            {
                Logger.Error("caught exception err:{0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Only major, minor and build are compared, because the revision of both versions is
        /// replaced with 0; the build version 2.53.68.8724 becomes 2.53.68.0.
        /// </summary>
        static void AbortIfAlreadyInstalled()
        {
            try
            {
                string installedVersionString = RegistryManager.Instance.Version;
                if (!string.IsNullOrEmpty(installedVersionString))
                {
                    string installedKeyValue = installedVersionString.Substring(0, installedVersionString.LastIndexOf('.')) + ".0";
                    string buildVersionString = "2.53.68.8724".Substring(0, "2.53.68.8724".LastIndexOf('.')) + ".0";
                    Version installedVersion = new Version(installedKeyValue);
                    Version buildVersion = new Version(buildVersionString);
                    Logger.Info("Installed Version: {0}, new version: {1}", installedVersionString, "2.53.68.8724");
                    if (buildVersion <= installedVersion)
                    {
                        Logger.Info("IMP: version: {0} is already installed. Starting GameManager installation...", installedVersionString);

                        if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                        {
                            MessageBox.Show("BrilaLix is already installed on this machine.",
                            "BrilaLix is already installed.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        Logger.Info("Brilalix is already installed on this machine, exiting installation, version downgrade not allowed");
                        Environment.Exit(-17);

                    }
                    else if ((installedVersion.Major == 0 && installedVersion.Minor == 7))
                    {
                        Logger.Info("Gingerbread is installed. Will not upgrade");
                        string upgradeNotSupported = Strings.UpgradeNotSupported;
                        if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                        {
                            MessageBox.Show(upgradeNotSupported, "BrilaLix Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        Logger.Info("Upgrade from gingerBread not supported, exiting installation");
                        Environment.Exit(-18);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check for version. err: " + e.ToString());
            }
        }

        /// <summary>
        /// Logging is set up first so that every later message, including the admin failure,
        /// reaches the installer log; the log path is also kept on installerProperties.
        /// </summary>
        private static void Init(InstallerProperties installerProperties, string vmName)
        {
            string filePath = InstallerUtils.InstallerUtils.GetInstallerLogPath();
            Logger.InitLogAtPath(filePath, "Installer", false);
            installerProperties.LogFilePath = filePath;
            Logger.Info("CLR version {0}", Environment.Version);

            bool isAdmin = Utils.IsAdministrator();
            Logger.Info("IsAdministrator: {0}", isAdmin);
            if (!isAdmin)
            {
                Logger.Info("the process does not have admin privilages, exiting");
                int errorNumber = -31;
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    MessageBox.Show("Please retry with Admin privileges. Quitting for now.");
                }
                InstallationalStats.ReportFailure(errorNumber, installerProperties, vmName);
                Environment.Exit(errorNumber);
            }

            // Exceptions on the UI thread are reported with -23 and those anywhere else with -24.
            // Each handler hides the installer form and shows a message only when the OEM allows
            // UI, then ends the process.
            Application.ThreadException += delegate(object obj, ThreadExceptionEventArgs evt)
            {
                Logger.Error("Unhandled Thread Exception:");
                Logger.Error(evt.Exception.ToString());
                InstallationalStats.ReportFailure(-23, installerProperties, vmName);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    InstallerUi.HideInstallerForm();
                    MessageBox.Show("Failed to install BrilaLix. error: " + evt.Exception.Message);
                }
                Environment.Exit(-23);
            };

            // This must run before any window is created, or WinForms throws; CatchException
            // routes UI-thread exceptions to the ThreadException handler above instead of the
            // default dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
            delegate(object obj, UnhandledExceptionEventArgs evt)
            {
                Logger.Error("Unhandled Application Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                InstallationalStats.ReportFailure(-24, installerProperties, vmName);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    InstallerUi.HideInstallerForm();

                    MessageBox.Show("Failed to install BrilaLix. error: "
                                    + ((Exception)evt.ExceptionObject).Message);
                }
                Environment.Exit(-24);
            });
        }

        /// <summary>
        /// Switches are matched case-insensitively with a /, - or : prefix: s stops the player
        /// being launched after install, r sets recover mode, d sets dummy rollback, and c marks
        /// the installer as started by the client. Anything starting with in sets the parent
        /// installer name from the text after the last colon, with .exe removed, so /in:Setup.exe
        /// gives Setup. Every other argument is kept, in order, in the returned list.
        /// </summary>
        private static List<string> ParseArgs(string[] args, InstallerProperties installerProperties)
        {
            Logger.Info("ParseArgs start");
            List<string> modifiedArgs = new List<string>();
            for (int index = 0; index < args.Length; index++)
            {
                string arg = args[index];
                if (arg.Equals("/s", StringComparison.OrdinalIgnoreCase) || arg.Equals("-s", StringComparison.OrdinalIgnoreCase) || arg.Equals(":s", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("installer running under silent mode");
                    installerProperties.IsLaunchAppPlayerOnInstallation = false;
                }
                else if (arg.Equals("/r", StringComparison.OrdinalIgnoreCase) || arg.Equals("-r", StringComparison.OrdinalIgnoreCase) || arg.Equals(":r", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("installer running under recover mode");
                    installerProperties.IsRecoverMode = true;
                }
                else if (arg.StartsWith("/in", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-in", StringComparison.OrdinalIgnoreCase) || arg.StartsWith(":in", StringComparison.OrdinalIgnoreCase))
                {
                    int index2 = arg.LastIndexOf(':');
                    installerProperties.InstallerExeName = arg.Substring(index2 + 1).Replace(".exe", "");
                    Logger.Info("the installer parent process name is {0}", installerProperties.InstallerExeName);
                }
                else if (arg.Equals("/d", StringComparison.OrdinalIgnoreCase) || arg.Equals("-d", StringComparison.OrdinalIgnoreCase) || arg.Equals(":d", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("installer running in dummy rollback mode");
                    installerProperties.IsDummyRollBackScenario = true;
                }
                else if (arg.Equals("/c", StringComparison.OrdinalIgnoreCase) || arg.Equals("-c", StringComparison.OrdinalIgnoreCase) || arg.Equals(":c", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("installer is started by client");
                    installerProperties.IsStartedByClient = true;
                }
                else
                {
                    Logger.Info("Adding arg {0} to argsList", arg);
                    modifiedArgs.Add(arg);
                }
            }
            Logger.Info("ParseArgs end");
            return modifiedArgs;
        }

        private static void ParseArgsForInstallDirNDataDir(List<string> modifiedArgs, InstallerProperties installerProperties)
        {
            Logger.Info("ParseArgsForInstallDirNDataDir start");
            string currentExePath = AppDomain.CurrentDomain.BaseDirectory;

            // Only exactly two leftover arguments, with the OEM's IsInstallationForBGP flag set,
            // are taken as the install and data folders in that order; every other case uses the
            // Configs defaults.
            if (modifiedArgs.Count == 2)
            {
                if (Oem.Instance.IsInstallationForBGP)
                {
                    installerProperties.InstallDir = modifiedArgs[0];
                    installerProperties.DataDir = modifiedArgs[1];
                }
                else
                {
                    installerProperties.InstallDir = Configs.getProgramDir();
                    installerProperties.DataDir = Configs.getProgamDataDir();
                }
            }
            else
            {
                installerProperties.InstallDir = Configs.getProgramDir();
                installerProperties.DataDir = Configs.getProgamDataDir();
            }
            Logger.Info("the value of installDir is {0} and dataDir is {1}", installerProperties.InstallDir, installerProperties.DataDir);

            //Check if install dir passed , if not pass default install dir
            if (string.IsNullOrEmpty(installerProperties.InstallDir) || !IsValidDrive(installerProperties.InstallDir))
            {
                Logger.Info("Install dir is not correct.");
                installerProperties.InstallDir = GetInstallDirPath(currentExePath, false);
                Logger.Info("changing install dir path to {0}", installerProperties.InstallDir);
            }

            //Check if data dir is present, if not revert to default data dir
            if (string.IsNullOrEmpty(installerProperties.DataDir) || !IsValidDrive(installerProperties.DataDir))
            {
                Logger.Info("data dir is not correct");
                if (Oem.Instance.IsInstallationForBGP)
                {
                    installerProperties.DataDir = Path.Combine(GetDataDirPath(currentExePath, true), "Engine");
                }
                else
                {
                    installerProperties.DataDir = GetDataDirPath(currentExePath, true);
                }
                Logger.Info("changing install dir path to {0}", installerProperties.DataDir);
            }
            Logger.Info("ParseArgsForInstallDirNDataDir end");
        }

        /// <summary>
        /// This functions generates the datadir path if some error is found in the got path or no data dir in opassed arguments
        /// </summary>
        /// <param name="currentExePath"></param>
        /// <param name="IsUseProgramFilesAsInstallDir"> It lets the caller decide to use the common application data folder instead of the exe folder</param>
        /// <returns></returns>
        private static string GetDataDirPath(string currentExePath, bool IsUseProgramFilesAsInstallDir)
        {
            // Either the caller's flag or the OEM flag selects CommonApplicationData; otherwise
            // Data is appended to the executable folder, so C:\Setup\ gives C:\Setup\Data.
            Logger.Info("GetDataDirPath start");
            string dataDirPath;

            if (IsUseProgramFilesAsInstallDir || Oem.Instance.IsUseProgramFilesAsInstallDir)
            {
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                dataDirPath = Path.Combine(commonAppData, Strings.EMUALTOR_NAME);
            }
            else
            {
                dataDirPath = Path.Combine(currentExePath, "Data");
            }

            Logger.Info("dataDirPath is {0}", dataDirPath);
            Logger.Info("GetDataDirPath end");
            return dataDirPath;
        }


        /// <summary>
        /// This functions generates the installdir path if some error is found in the got path or no install dir in opassed arguments
        /// </summary>
        /// <param name="currentExePath"></param>
        /// <param name="IsUseProgramFilesAsInstallDir"> It lets the caller decide to use the program files folder instead of the exe folder</param>
        /// <returns></returns>
        private static string GetInstallDirPath(string currentExePath, bool IsUseProgramFilesAsInstallDir)
        {
            // Either flag selects the Program Files folder, which a 32-bit process on 64-bit
            // Windows receives as the x86 Program Files; otherwise Engine is appended to the
            // executable folder.
            Logger.Info("GetInstallDirPath start");
            string installationDir;

            if (IsUseProgramFilesAsInstallDir || Oem.Instance.IsUseProgramFilesAsInstallDir)
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                installationDir = Path.Combine(programFiles, Strings.EMUALTOR_NAME);
            }
            else
            {
                installationDir = Path.Combine(currentExePath, "Engine");
            }

            Logger.Info("the installationDir path returned is {0}", installationDir);
            Logger.Info("GetInstallDirPath end");

            return installationDir;
        }
    }
}
