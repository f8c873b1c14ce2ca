/*
 * Undoes an install, using the caller's background worker to report progress and the shared
 * installer properties for paths and restore flags. RollBackFreshInstall stops running processes,
 * uninstalls services, deregisters COM components, moves any restored VDI files back to the temp
 * folder, and deletes the registry and folders. RollBackUpgrade deletes the current registry,
 * restores the backed-up registry, moves the .old data and install folders back, and reinstalls
 * services the earlier build had. Both return false at the first checked step that fails, and the
 * caller only logs that outcome.
 */
using System;
using System.IO;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;
using System.ComponentModel;

namespace BrilaLix.hyperDroid.Installer
{
	class RollBack
	{
		private BackgroundWorker bwInstallProduct;
		private InstallerProperties installerProperties;

		public RollBack(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
		{
			this.bwInstallProduct = bwInstallProduct;
			this.installerProperties = installerProperties;
		}

		internal bool RollBackFreshInstall()
		{
			Logger.Info("Inside RollBackFreshInstall");
			bwInstallProduct.ReportProgress(50, InstallerStages.RollBack.ToString());

			//Exit this if the file doesn't exist
            if (Oem.Instance.IsTagTextFilePresentForOem)
            {
			    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
			    Logger.Info("the tag File  directory is " + exeDir);
			    string tagFile = Path.Combine(exeDir, "tag.txt");
			    if (!File.Exists(tagFile))
			    {
				    Logger.Info("Unable to find the tag file so RollBack will not work.");
				    return false;
			    }
            }

			// Runs before services are uninstalled and folders are deleted.
			InstallerUtils.InstallerUtils.QuitBrilalixHard();

			BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
			brilalixServices.UninstallBrilalixServices();
            // A COM deregistration failure is logged and the rollback carries on.
            try
            {
			    Utils.DeregisterComComponents(installerProperties.InstallDir);
            }
            catch (Exception)
            {
				Logger.Error("Error in deregisterComComponent"); 
            }

			// When the install had restored Data.vdi from the temp folder, it is moved back to the
			// same temp name so the user data is kept outside the folders deleted below.
			if (installerProperties.DataFileRestoreSuccess)
			{
				Logger.Info("inside data rollback back to temp");
				string dataVdi = Path.Combine(installerProperties.DataDir, @"Android\Data.vdi");
				string tempData = Path.GetTempPath();
				string tempVdiData = Path.Combine(tempData, Strings.TmpVdiData);
				InstallerUtils.InstallerUtils.FileMoveThenCopy(dataVdi, tempVdiData, installerProperties);
			}

			if (installerProperties.SdCardFileRestoreSuccess)
			{
				Logger.Info("inside sdcard rollback back to temp");
				string sdcardVdi = Path.Combine(installerProperties.DataDir, @"Android\SDCard.vdi");
				string tempData = Path.GetTempPath();
				string tempVdiSDcard = Path.Combine(tempData, Strings.TmpVdiSDCard);
				InstallerUtils.InstallerUtils.FileMoveThenCopy(sdcardVdi, tempVdiSDcard, installerProperties);
			}

			bwInstallProduct.ReportProgress(25, InstallerStages.RollBackCleanUp.ToString());
			try
			{
				InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
				InstallerUtils.InstallerUtils.DeleteBrilaLixFolders(installerProperties.InstallDir, installerProperties.DataDir);
				Logger.Info("Done RollBackFreshInstall");
			}
			catch (Exception e)
			{
				Logger.Info("Ignoring error in deleting registries and brilalix folders ex :{0}", e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Restore the registry and the old folders in Install Dir and Data Dir
		/// Install Services
		/// </summary>
		internal bool RollBackUpgrade()
		{
			try 
			{
				Logger.Info("Inside RollBackUpgrade");
				bwInstallProduct.ReportProgress(50, InstallerStages.RollBack.ToString());

				InstallerUtils.InstallerUtils.QuitBrilalixHard();
				// The current registry tree is removed only when a backup tree exists to restore
				// from.
				if (InstallerUtils.InstallerUtils.BackUpRegistryExists(RegistryManager.Instance.BaseKeyPath))
				{
					InstallerUtils.InstallerUtils.DeleteBrilalixRegistry(false, RegistryManager.Instance.BaseKeyPath);
				}

				// A failed registry restore returns false before any folder is moved, so both .old
				// folders stay where they are.
				if (!InstallerUtils.InstallerUtils.RestoreRegistry(RegistryManager.Instance.BaseKeyPath, installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess))
				{
					Logger.Error("RestoreRegistry failed");
					return false;
				}
				Logger.Info("Restore Registry Successful ");
				bwInstallProduct.ReportProgress(25, InstallerStages.RollBackCleanUp.ToString());

				if (Directory.Exists(installerProperties.BackupDataDir))
				{

					if (!InstallerUtils.InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupDataDir, installerProperties.DataDir))
					{
						Logger.Error("move operation failed");
						return false;
					}
					// A permission failure does not fail the rollback; it only skips the log line.
					if (InstallerUtils.InstallerUtils.SetFolderPermissions(installerProperties.DataDir))
					{
						Logger.Info("Operation Successful");
					}
				}

				// A missing backup folder is skipped without error.
				if (Directory.Exists(installerProperties.BackupInstallDir))
				{

					if (!InstallerUtils.InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupInstallDir, installerProperties.InstallDir))
					{
						Logger.Error("move operation failed");
						return false;
					}
				}

				// Upgrades from a non-unified build also need the LogRotator service and the
				// firewall rule moved to HD-Plus-Service.exe; a failed service install returns
				// false.
				if (installerProperties.IsUpgradeFromNonUnifiedBuild)
				{
					Logger.Info("Upgrade is from a non-unified build, attempting to install LogRotator service");
					if (!InstallerUtils.InstallerUtils.InstallLogRotatorService(installerProperties.InstallDir))
					{
						Logger.Error("Couldn't install LogRotator service, failing");
						return false;
					}
					// Remove old BrilaLix firewall rule and add for Plus-Service
					Logger.Info("Removing old {0} firewall rule and adding for Plus-Service", Strings.BrilalixServiceString);
					InstallerUtils.InstallerUtils.RemoveFirewallRule(Strings.BrilalixServiceString);
					InstallerUtils.InstallerUtils.AddFirewallRuleForPlusService(Strings.BrilalixServiceString, Path.Combine(installerProperties.InstallDir, "HD-Plus-Service.exe"));
				}

				if (installerProperties.DoesHDPlusSvcExist)
				{
					Logger.Info("Plus-Service existed in the previous build, attempting to install");
					string HDPlusServiceExeName = "HD-Plus-Service.exe";

					string sourceHDPlusServicePath = Path.Combine(installerProperties.InstallDir, HDPlusServiceExeName);
					// The service is installed only from the exe in the restored install folder;
					// if that file is absent the rollback fails.
					if (!File.Exists(sourceHDPlusServicePath))
					{
						Logger.Error("Couldn't install Plus-Service, failing");
						return false;
					}
					Logger.Info("File found at source, installing service");
					ServiceManager.Install(Strings.GetHDPlusAndroidServiceName("Android"), Strings.GetAndroidPlusServiceDisplayName("Android"), sourceHDPlusServicePath);
				}

			}
            catch (Exception e)
			{
				Logger.Error(string.Format("Error Occured, Err : {0} ", e.ToString()));
				return false;
			}

			return true;
		}


	}
}
