/*
 * Backs up an existing installation before an upgrade by reporting the backup stage,
 * force-quitting the product, saving selector and user info, then the registry branch and the
 * install and data folders. CreateProductBackUp runs these steps in order and returns 0 on
 * success, or a negative code for the first failing step, skipping everything after it.
 */
using System.ComponentModel;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;


namespace BrilaLix.hyperDroid.Installer
{
    public class CreateBackup
    {
        /// <summary>
        /// ReportProgress on this worker throws unless its WorkerReportsProgress is enabled.
        /// </summary>
        BackgroundWorker bwInstallProduct = null;
        InstallerProperties installerProperties;

        public CreateBackup(BackgroundWorker bwInstallProduct,
                            InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Returns false when backing up the base registry key path fails, passing along the
        /// previous installation's full-access flag.
        /// </summary>
        bool CreateRegFileBackup()
        {
            Logger.Info("CreateRegFileBackup start");
            if (false == InstallerUtils.InstallerUtils.BackUpRegFile(RegistryManager.Instance.BaseKeyPath, installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess))
            {
                Logger.Error("RegistryBackup step failed");
                return false;
            }
            Logger.Info("CreateRegFileBackup end");
            return true;
        }

        public int CreateProductBackUp()
        {
            Logger.Info("CreateProductBackUpAndUninstall start");
            bwInstallProduct.ReportProgress(20, InstallerStages.BackUp.ToString());
            InstallerUtils.InstallerUtils.QuitBrilalixHard();
            BSData bsData = new BSData();
            // These two backups return nothing that is checked, so only later steps can fail.
            bsData.BackUpCaCodePCodeNCaSelector();
            bsData.BackUpUserInfo();
            // Failure codes: registry -25, install folder -26, data folder -27.
            if (false == CreateRegFileBackup())
            {
                return -25;
            }
            if (false == bsData.BackUpPreviousFoldersDuringUpgrade(installerProperties.InstallDir, installerProperties.BackupInstallDir))
            {
                return -26;
            }
            if (false == bsData.BackUpPreviousFoldersDuringUpgrade(installerProperties.DataDir, installerProperties.BackupDataDir))
            {
                return -27;
            }

            Logger.Info("CreateProductBackUpAndUninstall end");
            return 0;
        }
    }
}
