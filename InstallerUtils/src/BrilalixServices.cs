/*
 * Installs and removes the emulator's Windows services and kernel driver, and builds its
 * configuration files from .in templates. InstallServices is the entry point: when BstkDrv.sys is
 * in the install folder it runs InstallPlusDriver. That method registers the driver unless a
 * service of that name already points at the install folder, then writes the global and VM
 * configuration files and returns an InstallerCodes value as an int. Removal goes through
 * StopAndUninstallService, which stops and waits before unregistering and swallows every failure.
 * The static check reads each service's registry DeleteFlag so a caller can tell whether a removal
 * is still pending.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using BrilaLix.hyperDroid.Common;
using Microsoft.Win32;
using System.Xml;
using System.Security;

namespace BrilaLix.hyperDroid.InstallerUtils
{
	public class BrilalixServices
	{
		/// <summary>
		/// Supplies InstallDir, DataDir, VmList and the two upgrade flags that decide which steps
		/// run; set once by the constructor.
		/// </summary>
		InstallerProperties installerProperties;

		public BrilalixServices(InstallerProperties installerProperties)
		{
			this.installerProperties = installerProperties;
		}

		/// <summary>
		/// Turns a registry ImagePath into its folder. Example: "\??\C:\P\d.sys" has ".sys" at
		/// index 10, so Substring(4, 10) gives "C:\P\d.sys" and the result is "C:\P". For
		/// "\"C:\P\svc.exe\" -x" the text up to ".exe" is kept, quotes are removed, and the result
		/// is "C:\P". Returns null when neither extension appears.
		/// </summary>
		private string GetInstallDirOfService(string servicePath)
		{
			//Could be a service to manage HD or a legacy service
			int pos = servicePath.IndexOf(".sys");
			if (pos != -1)
			{
				string driverPath = servicePath.Substring(4, pos); //Should prune off "\??\" at the start
                return Path.GetDirectoryName(driverPath);
			}

			pos = servicePath.IndexOf(".exe");
			if (pos == -1) //Completely unexpected
			{
				return null;
			}
            string exePath = servicePath.Substring(0, pos + 4).Replace("\"", "");
            return Path.GetDirectoryName(exePath);
		}

		private string GetImagePathOfService(string serviceName)
		{
			try
			{
				Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
				// Path.Combine builds "system\CurrentControlSet\services\<name>" under HKLM; a
				// missing key gives a null RegistryKey, and the GetValue call on it throws, so the
				// catch returns null.
				string registryPathBase = "system\\CurrentControlSet\\services";
				string path = Path.Combine(registryPathBase, serviceName);
				using (RegistryKey rkDriverService = Registry.LocalMachine.OpenSubKey(path))
				{
					string currentServiceImagePath = (string)rkDriverService.GetValue("ImagePath");

					return currentServiceImagePath;
				}
			}
			catch(Exception ex)
			{
				Logger.Error("Could not get the image path for service {0} : ex:{1}", serviceName, ex.ToString());
				return null;
			}
		}

		//Will check if the Service is udner our installation directory, checks the full path.
		private bool CheckIfInstalledServicePathAndInstallDirPathMatch(string serviceName)
		{
			Logger.Info("Checking install dir path for {0}", serviceName);

			string currentServiceImagePath = GetImagePathOfService(serviceName);
			if (currentServiceImagePath == null)
			{
				Logger.Error("The code checking image path of service returned null");
				return false;
			}

			string currentServiceInstallDir = GetInstallDirOfService(currentServiceImagePath);
			// Plain string inequality, so case and any trailing separator must match InstallDir
			// exactly for the service to count as ours.
			if(currentServiceInstallDir != installerProperties.InstallDir)
			{
				Logger.Error("Service {0} is already installed but at incorrect path {1}, required path is {2}",
							 serviceName, currentServiceInstallDir, installerProperties.InstallDir);

                return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true only when a service with this name (compared case-insensitively) exists and
		/// its image sits in InstallDir. A same-named service elsewhere returns false, so the
		/// caller reinstalls over it. Exceptions also yield false.
		/// </summary>
		bool IsServiceAlreadyExists(ServiceController[] services, string serviceName, bool startService)
		{
			Logger.Info("Checking if service with name already exists {0} on user machine", serviceName);

			try
			{
				for (int i = 0; i < services.Length; i++)
				{
					ServiceController service = services[i];
                    if (service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
					{
						Logger.Info("service {0} already exists would skip service creation", serviceName);
                        return CheckIfInstalledServicePathAndInstallDirPathMatch(service.ServiceName);
					}
				}
			}
			catch(Exception ex)
			{
				Logger.Info("Caught exception in checking if service {0} is installed ex:{1}", serviceName, ex.ToString());
			}

			return false;
		}

		//returns 0 if success else returns a negative number, where we completely stop installation before reaching this function if any error
		public int InstallServices()
		{
			string installDir = installerProperties.InstallDir;
			string dataDir = installerProperties.DataDir;

			Logger.Info("In InstallServicesAndCreateResources");

			// GetDevices lists driver services, the only kind InstallPlusDriver looks up.
			ServiceController[] devices = ServiceController.GetDevices();
			string drvPath = Path.Combine(installDir, "BstkDrv.sys");
			// Without the driver file nothing is installed and the method reports success (0).
			if (File.Exists(drvPath))
			{
                int reason = 0;
                try
                {
                    // An exception here is logged and reported as a failure of the plus driver.
                    reason = InstallPlusDriver(installDir, dataDir, devices);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error in plus deployment production... Err : " + ex.Message);
                    reason = (int)InstallerCodes.Installer_Driver_PlusInstallFailure;
                }
				
				Logger.Info("legacy reason : " + reason);
				if (reason != 0)
				{
					try
					{
						// The cast only gives the code a readable name in the log; the raw int is
						// what is returned.
						InstallerCodes installerCode = (InstallerCodes)reason;
						Logger.Info("Install failed due to : " + installerCode);
					}
					catch { }
					return reason;
				}
			}
            return 0;
		}

		//this function will always return success irrespective if it could uninstall the unused services or not
		private void UninstallingOlderServices()
		{
			try
			{
				//VM specific
				foreach (string vmName in installerProperties.VmList)
				{
					string driverName = Strings.GetHDPlusAndroidServiceName(vmName);
					Logger.Info("Uninstalling {0}", driverName);
					StopAndUninstallService(driverName);
				}

				//not VM specific
				{
					string driverName = Strings.BstLogRotatorServiceName;
					StopAndUninstallService(driverName);
				}
			}
			catch(Exception ex)
			{
				Logger.Info("Failed to uninstall Plus Service with err: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Reads dataDir\Manager\BstkGlobal.xml.in and writes BstkGlobal.xml beside it. The output
		/// is plain text and is not parsed; the data folder is XML-escaped. Returns false if either
		/// the read or the write fails.
		/// </summary>
		public bool InstallVirtualBoxConfig(string dataDir)
		{
			Logger.Info("InstallVirtualBoxConfig()");
			string configDir = Path.Combine(dataDir, "Manager");
			string destFile = Path.Combine(configDir, "BstkGlobal.xml");
			string sourceFile = Path.Combine(configDir, "BstkGlobal.xml.in");
			string temp = null; //To store the configuration file contents

			try
			{
				using (StreamReader sr = new StreamReader(sourceFile))
				{
					temp = sr.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Error("Cannot read '" + sourceFile + "': " + e);
                return false;
			}
			//Replacing the required strings as per machine
			temp = temp.Replace("@@USER_DEFINED_DIR@@", SecurityElement.Escape(dataDir + "\\"));
			try
			{
				using (StreamWriter sw = new StreamWriter(destFile))
				{
					sw.Write(temp);
				}
			}
			catch (Exception e)
			{
				Logger.Error("Cannot write '" + destFile + "': " + e);
                return false;
			}

            return true;
		}

		/// <summary>
		/// Builds dataDir\Android\Android.bstk from Android.bstk.in. Every path that goes into an
		/// attribute is passed through SecurityElement.Escape, so characters such as &amp; or " in
		/// a folder name keep the XML well formed.
		/// </summary>
		public bool InstallVmConfig(string installDir, string dataDir)
		{
			Logger.Info("InstallVmConfig()");

			string configDir = Path.Combine(dataDir, "Android");

			string destFile = Path.Combine(configDir, "Android.bstk");
			string sourceFile = Path.Combine(configDir, "Android.bstk.in");
			string temp = null; //To store the configuration file contents
			try
			{
				using (StreamReader sr = new StreamReader(sourceFile))
				{
					temp = sr.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Info("Cannot read '" + sourceFile + "': " + e);
                return false;
			}

			//Replacing the required strings as per machine

			//Device dll path
			string strippedDevicePath = Path.Combine(installDir, "HD-Plus-Devices.dll");
			temp = temp.Replace("@@HD_PLUS_DEVICES_DLL_PATH@@", System.Security.SecurityElement.Escape(strippedDevicePath));

			string documentsDir = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
			// When the Documents folder cannot be resolved, the placeholder is removed so no
			// SharedFolder element with an empty hostPath is written; Pictures below follows the
			// same rule.
			if (!string.IsNullOrEmpty(documentsDir))
			{
				string documentNode = string.Format("<SharedFolder name=\"Documents\" hostPath=\"{0}\" writable=\"true\" autoMount=\"false\"/>", SecurityElement.Escape(documentsDir));
				temp = temp.Replace("@@USER_DOCUMENTS_FOLDER@@", documentNode);
			}
			else
			{
				temp = temp.Replace("@@USER_DOCUMENTS_FOLDER@@", "");
			}
			string pictures = Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);

			if (!string.IsNullOrEmpty(pictures))
			{
				string picturesNode = string.Format("<SharedFolder name=\"Pictures\" hostPath=\"{0}\" writable=\"true\" autoMount=\"false\"/>", SecurityElement.Escape(pictures));
				temp = temp.Replace("@@USER_PICTURES_FOLDER@@", picturesNode);
			}
			else
			{
				temp = temp.Replace("@@USER_PICTURES_FOLDER@@", "");
			}

			temp = temp.Replace("@@INPUT_MAPPER_FOLDER@@", SecurityElement.Escape(Path.Combine(dataDir, @"UserData\InputMapper\Android")));
			temp = temp.Replace("@@BST_SHARED_FOLDER@@", SecurityElement.Escape(Path.Combine(dataDir, @"UserData\SharedFolder\Android")));
			temp = temp.Replace("@@BST_VM_MEMORY_SIZE@@", SecurityElement.Escape(Utils.GetAndroidVMMemory(true).ToString()));

			try
			{
				// A partial upgrade adds a HardDisk entry and an AttachedDevice for Update.vdi on
				// port 5, linked by the same uuid.
				if(installerProperties.IsPartialUpgrade)
				{
					string hardDisksStart = "<HardDisks>";
					string hardDisksEnd = "</AttachedDevice>";

					// The +1 skips the one character right after each tag. Both offsets are
					// computed before any insertion.
					int hardDisksInsertPos = temp.IndexOf(hardDisksStart) + hardDisksStart.Length + 1;
					int attachedDeviceInsertPos = temp.LastIndexOf(hardDisksEnd) + hardDisksEnd.Length + 1;

					string hardDisk = "\n\t\t<HardDisk uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\" location=\"Update.vdi\" format=\"VDI\" type=\"Normal\"/>";
					string attachedDevice = "\n\t\t<AttachedDevice type=\"HardDisk\" port=\"5\" device=\"0\">\n"+
					                        "\t\t  <Image uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\"/>\n"+
					                        "\t\t</AttachedDevice>";
					
					// The attached device is inserted first, at the offset after the last
					// </AttachedDevice>. This leaves the earlier <HardDisks> offset valid,
					// provided that offset lies before it. An offset past the end of the text
					// makes Insert throw, which returns false.
					temp = temp.Insert(attachedDeviceInsertPos, attachedDevice);
					temp = temp.Insert(hardDisksInsertPos, hardDisk);
				}
			}
			catch(Exception ex)
			{
				Logger.Error("Failed to insert strings in android.bstk file. Err : " + ex.ToString());
                return false;
			}
			XmlDocument doc;
			try
			{
				doc = new XmlDocument();
				// With no resolver, external DTDs or entities are not fetched while parsing.
				doc.XmlResolver = null;
				// Parsing before saving means a template or substitution that is not well formed
				// fails here, and no file is written.
				doc.LoadXml(temp);
				//Sets up the Android.bstk file to disk
				doc.Save(destFile);
			}
			catch (Exception e)
			{
				Logger.Info("Cannot write '" + destFile + "': " + e);
                return false;
			}
            return true;
		}

		/// <summary>
		/// Order: the driver first, then the global config on a fresh install only (an upgrade
		/// keeps the existing BstkGlobal.xml), then the VM config every time. The first failure
		/// returns its InstallerCodes value.
		/// </summary>
		int InstallPlusDriver(string installDir, string dataDir, ServiceController[] drvServices)
		{
			Logger.Info("In InstallPlusServices");
			string driverName = Strings.BstHDPlusDrvName;
			string driverDisplayName = Strings.BstHDPlusDrvDisplayName;
			string driverPath = Path.Combine(installDir, "BstkDrv.sys");

			// HD plus
			if (!File.Exists(driverPath))
			{
                Logger.Error(string.Format("No File : {0}", driverPath));
                Logger.Info("Ignoring this case as will switch to hd build");
                return (int)InstallerCodes.Installer_Plus_FileNotInExe;
			}

			Logger.Info("the driver name is {0} and driverDisplayName is {1}", driverPath, driverDisplayName);
			//Reinstalling setup again, so no need to look for services for drivers
			if (!IsServiceAlreadyExists(drvServices, driverName, false))
			{
                Logger.Info("Installing Driver (HD Plus)");
				// HD PLUS
				if (!InstallDriver(driverName, driverPath, driverDisplayName))
				{
					Logger.Info("Failed to install plus driver");
					return (int)InstallerCodes.Installer_Driver_PlusInstallFailure;
				}
			}
			Logger.Info("Successfully Installed Driver");

			if(!installerProperties.IsUpgradeScenario)
			{
				Logger.Info("Installing BstkGlobalXmlConfig");
				if(!InstallVirtualBoxConfig(dataDir))
				{
					Logger.Info("Throwing error cannot create bstkglobal from in file");
					return (int)InstallerCodes.Installer_VmPlusGlobalConfigCreationFail;
				}
			}

			Logger.Info("Installing VMConfig");
			if(!InstallVmConfig(installDir, dataDir))
			{
				Logger.Info("Throwing error cannot create android.bstk from in file");
				return (int)InstallerCodes.Installer_VmPlusConfigCreationFail;
			}

			return (int) InstallerCodes.Installer_Success;
		}

		// currently used for Log roller service
		bool InstallServiceSimple(string exeName, string serviceName, string displayName)
		{
			Logger.Info("Installing simple service with exeName {0} serviceName {1} and displayName {2}", exeName, serviceName, displayName);
			try
			{
				StopService(serviceName);
				UninstallService(serviceName);
			}
			catch(Exception ex)
			{
				Logger.Info("Ignore Error, when stopping and uninstalling {0} service ex : {1}", serviceName, ex.ToString());
			}

			try
			{
                ServiceManager.Install(serviceName, displayName, exeName);
                Logger.Info("returning true from install simple service for {0}", serviceName);
			    return true;
			}
			catch (Exception ex)
			{
			    Logger.Error("got exception in installing simple service {0} .. err: {1}", serviceName, ex.ToString());
			    return false;
			}
		}

		bool InstallDriver(string driverName, string driverPath, string driverDisplayName)
		{
			Logger.Info("Install Driver start");

			try
			{
				// A missing driver makes StopService throw, which skips UninstallService; both are
				// best effort before InstallKernelDriver.
				StopService(driverName);
				UninstallService(driverName);
			}
			catch(Exception ex)
			{
				Logger.Info("Ignore Error, when stopping and uninstalling driver ex : {0}", ex.ToString());
			}
			try
			{
                ServiceManager.InstallKernelDriver(driverName, driverDisplayName, driverPath);
                return true;
			}
			catch (Exception e)
			{
				Logger.Error(string.Format("Error Occured, Err: {0}", e.ToString()));
				return false;
			}
		}

		/// <summary>
		/// Removal order: log rotator, old updater, hypervisor driver, then the COM server is
		/// killed, and only then is the HD plus driver removed. A failure to kill the COM server is
		/// logged and does not stop that last removal.
		/// </summary>
		public void UninstallBrilalixServices()
		{
			Logger.Info("UninstallBrilalixServices Start");
			
			{
				string serviceName = Strings.BstLogRotatorServiceName;
				Logger.Info("Uninstalling {0}", serviceName);
				StopAndUninstallService(serviceName);
			}
			//remove Updater service
			{
				string serviceName = Strings.OldBstUpdaterServiceName;
				Logger.Info("Uninstalling {0}", serviceName);
				StopAndUninstallService(serviceName);
			}
			//remove Driver
			{
				string serviceName = Strings.BstHypervisorDrvName;
				Logger.Info("Uninstalling {0}", serviceName);
				StopAndUninstallService(serviceName);
			}
			try
			{
				InstallerUtils.KillComServer();
			}
			catch(Exception ex)
			{
				Logger.Error("Got exception when kill com server , ex: {0}", ex.ToString());
			}

			{
				string serviceName = Strings.BstHDPlusDrvName;
				Logger.Info("Uninstalling {0}", serviceName);
				StopAndUninstallService(serviceName);
			}

			Logger.Info("UninstallBrilalixServices End");
		}

		//This one tries to uninstall the service, ignores any exception, if thrown
		void StopAndUninstallService(string serviceName)
		{
			Logger.Info("Uninstalling service {0}", serviceName);
			try
			{
				StopService(serviceName);
				UninstallService(serviceName);
			}
			catch(Exception e)
			{
				Logger.Info("Ignoring exception when uninstalling service {0} ex : {1}", serviceName, e.ToString());
			}
		}

		void StopService(string serviceName)
		{
			Logger.Info("StopService start for service {0}", serviceName);
			// Reading Status for a name that is not registered throws outside the try below, so
			// that exception reaches the caller.
			using (ServiceController svc = new ServiceController(serviceName))
			{
				if (svc.Status == ServiceControllerStatus.Stopped || svc.Status == ServiceControllerStatus.StopPending)
				{
					// WaitForStatus throws when the service has not reached Stopped within the timeout.
					svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(Utils.SERVICE_STOP_TIMEOUT_SECONDS));
					Logger.Info("Service {0} already stopped", serviceName);
					Logger.Info("StopService end");
					return;
				}
				try
				{
					Logger.Info("Service is running , stoping the service {0} now", serviceName);
					svc.Stop();
					svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(Utils.SERVICE_STOP_TIMEOUT_SECONDS));
					Logger.Info("Service stopped successfully");
					Logger.Info("StopService end");
				}
				catch(Exception ex)
				{
					Logger.Error("got exception when stopping service {0} err:{1}", serviceName, ex.ToString());
					Logger.Info("StopService end");
				}
			}
		}

		//will not stop the service, but will uninstall it
		void UninstallService(string name)
		{
			ServiceManager.Uninstall(name);
		}

		/// <summary>
		/// Checks the HD plus driver first, then the log rotator, and returns
		/// Installer_ServiceStillHasDeleteFlag for the first one flagged; otherwise
		/// Installer_Success.
		/// </summary>
		public static int CheckForBrilaLixServicesMarkForDeletion()
		{
			Logger.Info("CheckForBrilaLixServicesMarkForDeletion start");
			{
				if(CheckIfServiceHasBeenMarkedForDeletion(Strings.BstHDPlusDrvName))
				{
					return (int)InstallerCodes.Installer_ServiceStillHasDeleteFlag;
				}
			}

			{
				if(CheckIfServiceHasBeenMarkedForDeletion(Strings.BstLogRotatorServiceName))
				{
					return (int)InstallerCodes.Installer_ServiceStillHasDeleteFlag;
				}
			}
			Logger.Info("CheckForBrilaLixServicesMarkForDeletion end");
			return (int)InstallerCodes.Installer_Success;
		}

		static bool CheckIfServiceHasBeenMarkedForDeletion(string serviceName)
		{
			try
			{
				Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
				string registryPathBase = "system\\CurrentControlSet\\services";
				string path = Path.Combine(registryPathBase, serviceName);
				using (RegistryKey rkDriverService = Registry.LocalMachine.OpenSubKey(path))
				{
					if (rkDriverService != null)
					{
						// DeleteFlag = 1 is how the service control manager marks a service to be
						// deleted once its handles close. A missing value defaults to 0, a missing key
						// skips the check, and a non-int value throws on the cast, so all three yield
						// false.
						int deleteFlag = (int)rkDriverService.GetValue("DeleteFlag", 0);
						if (deleteFlag == 1)
						{
							Logger.Info("the  service {0} has been marked for deletion, returning", serviceName);
							return true;
						}
					}
				}
			}
			catch(Exception e)
			{
				Logger.Info("Ignore Exception, trying to check DeleteFlag for service which tells if service is marked for deletion, will get exception if service cleanly deleted , ex:{0}", e.ToString());
			}
			return false;
		}
	}
}
