/*
 * Keeps the fixed names the installer and emulator share, and builds names that depend on a VM.
 * ChannelsUrl and GetBstAndroidDir read RegistryManager.Instance on every call, so they follow
 * whatever the registry holds at that moment.
 */
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Names shared by the installer, its library and the emulator: services, registry paths,
    /// temp files.
    /// </summary>
    public static class Strings
    {
        public const string EMUALTOR_NAME = "BrilaLix";

        /// <summary>
        /// The Global\ prefix puts a kernel object in the namespace that all sessions share.
        /// </summary>
        public const string InstallerLockName = "Global\\BrilaLix_Installer_Lock";
        public const string RegistryBaseKey = "Software\\BrilaLix";
        public const string UninstallCurrentVersionRegPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        public const string MsiInstallerProductRegPath = "Software\\Classes\\Installer\\Products";
        /// <summary>
        /// Relative to HKEY_CLASSES_ROOT. The path above reaches the same machine-wide installer
        /// data through HKLM\Software\Classes.
        /// </summary>
        public const string MsiInstallerClassesRootRegPath = "Installer\\Products";
        public const string ControlPanelUninstallDisplayName = "BrilaLix App Player";
        public const string ControlPanelNotificationCenterUninstallDisplayName = "BrilaLix Notification Center";
        public const string BrilalixUninstallerExeName = "BrilaLixUninstaller.exe";

        public const string BrilalixServiceString = "BrilaLix Service";
        public const string BstHDPlusDrvName = "BrilaLixDrv";
        public const string BstHDPlusDrvDisplayName = "BrilaLix Hypervisor";
        public const string BstHypervisorDrvName = "BrilaLixHvDrv";
        public const string BstLogRotatorServiceName = "BrilaLixLogRotatorSvc";
        public const string BstLogRotatorServiceDisplayName = "BrilaLix Log Rotator Service";
        public const string OldBstUpdaterServiceName = "BrilaLixUpdaterSvc";

        public const string GenerateIdFileName = "BrilaLixGenerateId.txt";
        public const string UserInfoBackupFileName = "BrilaLixUserInfo.txt";
        public const string CodesBackupFileName = "BrilaLixCodes.txt";
        public const string TempFileCheckName = "BrilaLixTempCheck";
        public const string TmpVdiData = "Data.vdi_backup";
        public const string TmpVdiSDCard = "SDCard.vdi_backup";

        public const string UpgradeNotSupported = "Upgrade from this version of BrilaLix is not supported. Please uninstall it and run the installer again.";
        public const string GetDMMTag = "";

        /// <summary>
        /// The cloud server the installer asks for its configuration: the Host setting of the
        /// registry.
        /// </summary>
        public static string ChannelsUrl
        {
            // Not cached: each read goes back to RegistryManager, so a change to Host takes effect
            // on the next access.
            get { return RegistryManager.Instance.Host; }
        }

        public static string GetHDPlusAndroidServiceName(string vmName)
        {
            // For vmName "Android" the result is "BrilaLixPlusAndroid".
            return EMUALTOR_NAME + "Plus" + vmName;
        }

        public static string GetAndroidPlusServiceDisplayName(string vmName)
        {
            return EMUALTOR_NAME + " Plus Android Service " + vmName;
        }

        public static string GetBstAndroidDir(string vmName)
        {
            // One folder per VM under DataDir, for example DataDir\Android for vmName "Android".
            return Path.Combine(RegistryManager.Instance.DataDir, vmName);
        }
    }
}
