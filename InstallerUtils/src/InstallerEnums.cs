/*
 * Codes and stages of an installer run. Every failure code is negative and distinct from the
 * literal exit codes the installer returns itself (-2 to -40 and -100), so an exit code names
 * its cause; InstallerStages values are the progress percentages reported with each stage.
 */
namespace BrilaLix.hyperDroid.InstallerUtils
{
    public enum InstallerStages
    {
        PreInstallChecks = 5,
        Stage1 = 10,
        BackUp = 20,
        RollBackCleanUp = 25,
        Stage2 = 30,
        Stage3 = 45,
        RollBack = 50,
        Stage4 = 70,
        Stage5 = 90
    }

    public enum InstallerCodes
    {
        Installer_Success = 0,
        Installer_Driver_PlusInstallFailure = -41,
        Installer_Plus_FileNotInExe = -42,
        Installer_ServiceStillHasDeleteFlag = -43,
        Installer_VmPlusGlobalConfigCreationFail = -44,
        Installer_VmPlusConfigCreationFail = -45,
        Installer_FilesCopyFailure = -46,
        Installer_UpgradeFailure = -47,
        Installer_RolledBackOnRequest = -48
    }

    public enum ErrorCodes
    {
        HD_INST_ERR_CODE_UNSUPPORTED_OS_WIN_XP64BIT = -51,
        HD_INST_ERR_CODE_UNSUPPORTED_OS_WIN_XP_SP3_MIN_REQUIRED = -52,
        HD_INST_ERR_CODE_UNSUPPORTED_OS_WIN_VISTA_SP2_MIN_REQUIRED = -53,
        HD_INST_ERR_CODE_UNSUPPORTED_MIN_MEMORY = -54,
        HD_INST_ERR_CODE_UNSUPPORTED_MIN_DISK_SPACE = -55,
        HD_INST_ERR_CODE_UNSUPPORTED_GL = -56,
        HD_INST_ERR_CODE_UNSUPPORTED_GL_MULTIPLE_DEVICE = -57,
        HD_INST_ERR_CODE_UNSUPPORTED_REGISTRY_PERMISSION = -58,
        HD_INST_ERR_CODE_UNSUPPORTED_TEMP_PERMISSION = -59
    }

    public enum InstallType
    {
        Initiated,
        INSTALL,
        UPGRADE,
        PARTAIL_UPGRADE
    }

    public enum InstallStatus
    {
        Started
    }
}
