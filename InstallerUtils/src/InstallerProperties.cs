/*
 * The state of one installer run, shared by the installer's steps and this library: the options
 * parsed from the command line, the folders, what the upgrade checks found, and the GL results of
 * the pre-install checks.
 */
namespace BrilaLix.hyperDroid.InstallerUtils
{
    /// <summary>
    /// A plain holder with no logic of its own; every value is set and read by callers. Apart from
    /// the defaults below, strings start null, numbers zero and flags false.
    /// </summary>
    public class InstallerProperties
    {
        public string Title { get; set; }
        public int FrontendPort { get; set; }
        public int AgentPort { get; set; }
        public string InstallerExeName { get; set; }
        public string LogFilePath { get; set; }

        public string InstallDir { get; set; }
        public string DataDir { get; set; }
        public string BackupInstallDir { get; set; }
        public string BackupDataDir { get; set; }
        /// <summary>
        /// Defaults to a one-entry array holding "Android"; a caller that assigns a new array
        /// replaces it whole.
        /// </summary>
        public string[] VmList { get; set; } = new string[] { "Android" };

        /// <summary>
        /// The only flag that starts true; every other flag stays false until a step sets it.
        /// </summary>
        public bool IsLaunchAppPlayerOnInstallation { get; set; } = true;
        public bool IsRecoverMode { get; set; }
        public bool IsDummyRollBackScenario { get; set; }
        public bool IsStartedByClient { get; set; }
        public bool GenerateID { get; set; }

        public bool IsUpgradeScenario { get; set; }
        public bool IsPartialUpgrade { get; set; }
        public bool IsUpgradeFromNonUnifiedBuild { get; set; }
        public bool IsPrevInstallationRegistryPermissionWithFullAccess { get; set; }
        public bool DoesHDPlusSvcExist { get; set; }
        public bool IsNewData { get; set; }
        public bool IsNewGuid { get; set; }
        public bool IsSystemInfoStatsSent { get; set; }
        public bool DataFileRestoreSuccess { get; set; }
        public bool SdCardFileRestoreSuccess { get; set; }
        public long AndroidDataSize { get; set; }
        public int PreInstallCheckResults { get; set; }

        public int GlMode { get; set; }
        public int GlRenderMode { get; set; }
        /// <summary>
        /// The three GL strings start empty rather than null, so reading them before the checks run
        /// gives an empty string.
        /// </summary>
        public string GlRenderer { get; set; } = string.Empty;
        public string GlVendor { get; set; } = string.Empty;
        public string GlVersion { get; set; } = string.Empty;
    }
}
