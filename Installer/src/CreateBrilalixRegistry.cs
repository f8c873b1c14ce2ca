/*
 * Writes the emulator's install-time configuration through the shared RegistryManager singleton:
 * global directories, version, GUIDs, OEM feature values, a kernel boot command line, and one
 * block of keys per VM in the installer's VM list. CreateRegistry builds the boot parameter string
 * once and copies it into every VM. It then derives each VM's ports from the numeric suffix of its
 * name and creates that VM's shared and input-mapper folders under the data directory. When the
 * OEM configuration asks for it, saved user account values are read back from a temp file. Two
 * separate public methods add a per-user autorun entry for the agent executable and a shell open
 * command for the APK handler under the classes root.
 */
using System;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Common.Interop;
using BrilaLix.hyperDroid.InstallerUtils;

namespace BrilaLix.hyperDroid.Installer
{
    /// <summary>
    /// Holds the installer properties given at construction. SetAutorunReg and
    /// SetApkHandlerOpenWithRegistry read InstallDir from that field, while CreateRegistry uses the
    /// properties passed to it as an argument.
    /// </summary>
    class CreateBrilalixRegistry
    {
        InstallerProperties installerProperties;

        /// <summary>
        /// Shell CSIDL folder identifiers passed to InstallerUtils.GetFolderPath for the all-users
        /// documents and pictures folders, used as shared folders 4 and 2.
        /// </summary>
        const int CSIDL_COMMON_DOCUMENTS = 0x2e;
        const int CSIDL_COMMON_PICTURES = 0x36;

        /// <summary>
        /// Default 540 by 960 portrait size, written to every VM as both its window size and its
        /// guest size.
        /// </summary>
        int mDefaultWidth = 540;
        int mDefaultHeight = 960;

        public CreateBrilalixRegistry(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Returns true once every key below has been assigned, or false if any step throws. The
        /// exception is logged, and values assigned before it are not undone here. As a side
        /// effect, it sets IsNewGuid on the passed properties.
        /// </summary>
        public bool CreateRegistry(InstallerProperties installerProperties)
        {
            try
            {
                string userGuid = string.Empty;
                bool becameNew = false;
                // The GUID is fetched first because the UserGuid and SystemGuid keys and the GUID=
                // boot parameter all depend on it; becameNew reports whether a new one had to be
                // made.
                UUID.GetGuidAndMakeBackup(out userGuid, out becameNew);
                installerProperties.IsNewGuid = becameNew;

                // Path.Combine with a trailing separator yields a log directory ending in a
                // backslash, for example C:\Data plus Logs gives C:\Data\Logs\.
                string backendLogDir = Path.Combine(installerProperties.DataDir, "Logs\\");

                string backendDataDir = installerProperties.DataDir;
                string backendInstallDir = installerProperties.InstallDir;
                // DataDir is expected without a trailing separator, because the DataDir key below
                // appends one, and GetParent on a path ending in a backslash returns the directory
                // itself rather than its parent.
                string userDefinedDir = Directory.GetParent(backendDataDir).ToString();
                string installPlatform = "Desktop";
                string bstVersion = "2.53.68.8724";

                // The version must have exactly four dot-separated numeric parts, or int.Parse or
                // the indexing throws. For 2.53.68.8724, the major, minor, patch and build keys
                // get 2, 53, 68 and 8724.
                string[] bstVersionArr = bstVersion.Split('.');

                /* ONLY SET REG VALUES ONCE MACHINE INDEPENDENT GUIDS ARE READY */
                RegistryManager.Instance.InstallDir = backendInstallDir + "\\";
                RegistryManager.Instance.DataDir = backendDataDir + "\\";
                RegistryManager.Instance.UserDefinedDir = userDefinedDir;
                RegistryManager.Instance.LogDir = backendLogDir;
                RegistryManager.Instance.InstallPlatform = installPlatform;
                RegistryManager.Instance.Version = bstVersion;
                RegistryManager.Instance.VersionMajor = int.Parse(bstVersionArr[0]);
                RegistryManager.Instance.VersionMinor = int.Parse(bstVersionArr[1]);
                RegistryManager.Instance.VersionPatch = int.Parse(bstVersionArr[2]);
                RegistryManager.Instance.VersionBuild = int.Parse(bstVersionArr[3]);
                RegistryManager.Instance.UserGuid = userGuid;
                RegistryManager.Instance.SystemGuid = userGuid; // For interop purposes. Don't want to break legacy
                RegistryManager.Instance.IsUpgrade = installerProperties.IsUpgradeScenario;
                RegistryManager.Instance.Host = "https://127.0.0.1";
                RegistryManager.Instance.Host2 = "https://127.0.0.1";
                RegistryManager.Instance.TroubleshooterDuration = 10; // Default value to be used by Troubleshooter.
                RegistryManager.Instance.TroubleshooterFrequency = 2; // Default value to be used by Troubleshooter.

                // Only when the OEM configuration requests it; RestoreUserInfoRegistry handles the
                // file format and its own failures.
                if (Oem.Instance.IsRestoreUserInfoFromTemp)
                {
                    RestoreUserInfoRegistry();
                }

                RegistryManager.Instance.SystemInfoStats2 = 1; /* SEND ONLY SINGLE SYSTEM INFO ON INSTALLATION */
                RegistryManager.Instance.SystemStats = installerProperties.IsSystemInfoStatsSent ? 1 : 0;
                RegistryManager.Instance.Oem = Oem.Instance.OEM;
                RegistryManager.Instance.VmList = installerProperties.VmList; /* BACKEND READS VM 0 */

                RegistryManager.Instance.GlLegacyTransportConfig = (int)GlLegacyTransportConfigType.HostMemory;
                RegistryManager.Instance.GlPlusTransportConfig = (int)GlPlusTransportConfigType.AHardwareBufferPreferred;

                RegistryManager.Instance.SendBotsCheckStats = IsSendBotsCheckStats();
                RegistryManager.Instance.CurrentEngine = EngineState.NotRunning.ToString();
                Logger.Info("Setting engine preference to {0}", Oem.Instance.EnginePreference);
                RegistryManager.Instance.EnginePreference = Oem.Instance.EnginePreference;
                RegistryManager.Instance.IsTimelineStatsEnabled = 0;

                ulong value = Oem.Instance.WindowsOEMFeatures;

                /* GET HIGH & LOW FEATURES FROM FEATURES CLASS */
                uint high, low;
                // The 64-bit OEM feature mask is stored as two 32-bit registry values. The
                // unchecked casts from uint mean that a half with its top bit set is stored as a
                // negative int.
                Features.GetHighLowFeatures(value, out high, out low);
                RegistryManager.Instance.Features = (int)low;
                RegistryManager.Instance.FeaturesHigh = (int)high;

                // CampaignName is written only when an installer exe name is known; a null or
                // empty name skips it.
                if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
                {
                    RegistryManager.Instance.CampaignName = installerProperties.InstallerExeName;
                }


                /* VM COMMON KEYS ------------------------------------------------------------*/
                string bootParameters = "ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 SDCARD=/dev/sdc1 PREBUNDLEDAPPSFS=/dev/sdd1 armApps=true HOST=WIN bstandroidport=9999 GlMode=1";
                string armSwitch = "true";

                // The guest language follows the installer's current culture name, for example
                // en-US, unless the 0x400000 feature bit is enabled, which forces zh-CN.
                string lang = System.Globalization.CultureInfo.CurrentCulture.Name;
                if (Features.IsFeatureEnabled(0x400000UL))
                {
                    lang = "zh-CN";
                }

                string upgradeParam = "";
                string extraParam = "";
                if (installerProperties.IsUpgradeScenario)
                {
                    upgradeParam = "upgrade";
                }

                // Country and code values come from Utils, based on the language and the upgrade
                // flag. caSelector and noDroidG are compared with empty below to decide whether
                // they are appended.
                string caCode, pcode, country, caSelector, noDroidG;
                Utils.GetCodesAndCountryInfo(out caCode, out pcode, out country, out caSelector, out noDroidG, lang, upgradeParam, extraParam);

                /* Initrd commandline parameters */
                bootParameters = string.Format("{0} armSwitch={1} VERSION={2} OEM={3} LANG={4} country={5} caCode={6} pcode={7} OEMFEATURES={8} DNS2={9} GUID={10}",
                bootParameters, armSwitch, bstVersion, Oem.Instance.OEM, lang, country, caCode, pcode, Oem.Instance.AndroidFeatureBits, Oem.Instance.DNSValue, userGuid);

                // Optional values are appended one at a time. Each string.Format keeps the
                // existing string as its first argument, so tokens stay in this order after the
                // fixed base parameters.
                if (!caSelector.Equals(""))
                {
                    Logger.Info("caSelector value present, appending in bootparams");
                    bootParameters = string.Format("{0} caSelector={1}", bootParameters, caSelector);
                }

                if (!noDroidG.Equals(""))
                {
                    Logger.Info("noDroidG value present, appending in bootparams");
                    bootParameters = string.Format("{0} noChangesDroidG={1}", bootParameters, noDroidG);
                }

                bootParameters = string.Format("{0} appsfeatures={1}",
                bootParameters, Oem.Instance.AppsOEMFeaturesBits);

                bootParameters = string.Format("{0} nosmap nosmep",
                bootParameters);

                // The UPGRADE device sde1 named here matches BlockDevice4, which the per-VM loop
                // adds under the same IsPartialUpgrade condition, so the two must stay in step.
                if (installerProperties.IsPartialUpgrade)
                {
                    bootParameters = string.Format("{0} UPGRADE=/dev/sde1", bootParameters);
                }

                // For brilalix, pass custom dpi only if oem config file is present
                // Else we would allow default built-in custom dpi algorithm to be applied
                if (!String.IsNullOrEmpty(Oem.Instance.CustomDPI))
                {
                    bootParameters = string.Format("{0} DPI={1}", bootParameters, Oem.Instance.CustomDPI);
                }

                bootParameters = string.Format("{0} GlTransport=3", bootParameters);

                /* INSTALL-TIME SPECIFIED, NOT USER CUSTOMIZABLE */
                bool isInstallingFirstTime = true;
                // isInstallingFirstTime is true only for the first VM in the list, so only that
                // VM's memory is computed with the first-install flag. All VMs get the same boot
                // parameters.
                foreach (string vmName in installerProperties.VmList)
                {
                    // Each VM's files live in a folder named after it under the data directory.
                    // The folder path gets a trailing backslash so the disk image names below can
                    // be concatenated directly.
                    string vmFrontEndDir = Path.Combine(backendDataDir, vmName);
                    vmFrontEndDir += "\\";
                    string backendInitrdPath = Path.Combine(vmFrontEndDir, "initrd.img");
                    string backendKernelPath = Path.Combine(vmFrontEndDir, "kernel.elf");

                    /* VM COMMON KEYS ------------------------------------------------------------*/
                    RegistryManager.Instance.mVmKeys[vmName].BootParameters = bootParameters;
                    RegistryManager.Instance.mVmKeys[vmName].Memory = Utils.GetAndroidVMMemory(isInstallingFirstTime);
                    RegistryManager.Instance.mVmKeys[vmName].Kernel = backendKernelPath;
                    RegistryManager.Instance.mVmKeys[vmName].Initrd = backendInitrdPath;
                    RegistryManager.Instance.mVmKeys[vmName].DisableRobustness = 1;
                    RegistryManager.Instance.mVmKeys[vmName].VirtType = "legacy";
                    RegistryManager.Instance.mVmKeys[vmName].Title = installerProperties.Title;
                    isInstallingFirstTime = false;

                    /* DISK IMAGES */
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice0Name = "sda1";
                    // Device names sda1 to sdd1 match the ROOT, DATA, SDCARD and PREBUNDLEDAPPSFS
                    // devices in the boot parameters, so the two sides must change together.
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice0Path = vmFrontEndDir + "Root.vdi";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice1Name = "sdb1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice1Path = vmFrontEndDir + "Data.vdi";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice2Name = "sdc1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice2Path = vmFrontEndDir + "SDCard.vdi";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice3Name = "sdd1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice3Path = vmFrontEndDir + "Prebundled.vdi";

                    if (installerProperties.IsPartialUpgrade)
                    {
                        Logger.Info("Making partial upgrade block device 4");
                        // The update image comes from the directory returned by
                        // Strings.GetBstAndroidDir, not from the VM's own folder.
                        string bstAndroidDir = Strings.GetBstAndroidDir("Android");
                        string updatePartitionPath = Path.Combine(bstAndroidDir, "Update.vdi");
                        RegistryManager.Instance.mVmKeys[vmName].BlockDevice4Name = "sde1";
                        RegistryManager.Instance.mVmKeys[vmName].BlockDevice4Path = updatePartitionPath;
                    }

                    // The port offset comes from the text after the first underscore in the VM
                    // name. A name without an underscore gets 0. A name ending in _2 gets 2, which
                    // gives android port 8908, adb 5575, UDP 12020 and GL 3921. A non-numeric
                    // suffix makes Convert.ToInt32 throw, and the outer catch turns that into a
                    // false result.
                    int vmIdNumber = 0;
                    if (vmName.Contains("_"))
                    {
                        vmIdNumber = Convert.ToInt32((vmName.Split('_'))[1]);
                    }
                    // Steps of 10 per VM keep each service's port distinct between VMs.
                    int androidPort = 8888 + (vmIdNumber * 10);
                    int adbPort = 5555 + (vmIdNumber * 10);
                    int tcp6666Port = 6666 + (vmIdNumber * 10);
                    int tcp7777Port = 7777 + (vmIdNumber * 10);
                    int udpPort = 12000 + (vmIdNumber * 10);
                    int hostSensorPort = 3866 + (vmIdNumber * 10);
                    int hostGlPort = 3901 + (vmIdNumber * 10);

                    Logger.Info("the android Port is {0} adbPort is {1} tcp6666 port is {2} tcp7777 port is {3} udpPort is {4} hostSensorPort is {5} hostGlPort is {6}", androidPort, adbPort, tcp6666Port, tcp7777Port, udpPort, hostSensorPort, hostGlPort);

                    RegistryManager.Instance.mVmKeys[vmName].GlRenderMode = installerProperties.GlRenderMode;
                    RegistryManager.Instance.mVmKeys[vmName].GlMode = installerProperties.GlMode;

                    RegistryManager.Instance.mVmKeys[vmName].Camera = 1;
                    RegistryManager.Instance.mVmKeys[vmName].ConfigSynced = 0;
                    RegistryManager.Instance.mVmKeys[vmName].HScroll = 1;
                    RegistryManager.Instance.mVmKeys[vmName].GpsMode = 1;
                    RegistryManager.Instance.mVmKeys[vmName].FileSystem = 1;
                    RegistryManager.Instance.mVmKeys[vmName].StopZygoteOnClose = 0;
                    RegistryManager.Instance.mVmKeys[vmName].FenceSyncType = 1;

                    RegistryManager.Instance.mVmKeys[vmName].FrontendNoClose = 0; //This is obsolete key, set to 0 so that bloomover can read.
                    RegistryManager.Instance.mVmKeys[vmName].GpsSource = (int)GpsSourceTypes.Desktop;
                    RegistryManager.Instance.mVmKeys[vmName].GpsLatitude = "";
                    RegistryManager.Instance.mVmKeys[vmName].GpsLongitude = "";

                    RegistryManager.Instance.mVmKeys[vmName].GlPort = hostGlPort;
                    RegistryManager.Instance.mVmKeys[vmName].HostSensorPort = hostSensorPort;

                    RegistryManager.Instance.mVmKeys[vmName].SoftControlBarHeightLandscape = 0;
                    RegistryManager.Instance.mVmKeys[vmName].SoftControlBarHeightPortrait = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GrabKeyboard = 0;
                    RegistryManager.Instance.mVmKeys[vmName].DisableDWM = 0;
                    RegistryManager.Instance.mVmKeys[vmName].DisablePcIme = 0;
                    RegistryManager.Instance.mVmKeys[vmName].EnableBSTVC = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GlHotAttach = 0;
                    RegistryManager.Instance.mVmKeys[vmName].ForceVMLegacyMode = 1;
                    // Frontend and agent ports come from the installer and are the same for every
                    // VM, unlike the per-VM Android port.
                    RegistryManager.Instance.mVmKeys[vmName].FrontendServerPort = installerProperties.FrontendPort;
                    RegistryManager.Instance.mVmKeys[vmName].AgentServerPort = installerProperties.AgentPort;
                    RegistryManager.Instance.mVmKeys[vmName].BstAndroidPort = androidPort;

                    RegistryManager.Instance.mVmKeys[vmName].TriggerMemoryTrimThreshold = 700;
                    RegistryManager.Instance.mVmKeys[vmName].TriggerMemoryTrimTimerInterval = 60 * 1000;

                    int height, width, actualheight, actualwidth;

                    InstallerUtils.InstallerUtils.GetScreenResolution(out height, out width, out actualheight, out actualwidth);
                    RegistryManager.Instance.mVmKeys[vmName].Depth = 16;
                    RegistryManager.Instance.mVmKeys[vmName].HideBootProgress = 1;

                    RegistryManager.Instance.mVmKeys[vmName].WindowWidth = mDefaultWidth;
                    RegistryManager.Instance.mVmKeys[vmName].WindowHeight = mDefaultHeight;
                    RegistryManager.Instance.mVmKeys[vmName].GuestWidth = mDefaultWidth;
                    RegistryManager.Instance.mVmKeys[vmName].GuestHeight = mDefaultHeight;
                    RegistryManager.Instance.mVmKeys[vmName].UserConfigEnable = 0;
                    RegistryManager.Instance.mVmKeys[vmName].UserConfigHeight = 0;
                    RegistryManager.Instance.mVmKeys[vmName].UserConfigWidth = 0;
                    RegistryManager.Instance.mVmKeys[vmName].WindowConfigId = 3;

                    // Each rule pairs a fixed port with this VM's offset port. The same pairs are
                    // written again as the NetworkRedirect keys, and tcp 9999 matches
                    // bstandroidport in the boot parameters, so all three must change together.
                    RegistryManager.Instance.mVmKeys[vmName].NetworkInboundRules = new string[] {"tcp:5555:" + adbPort, "tcp:6666:" + tcp6666Port, "tcp:7777:" + tcp7777Port,
                                "tcp:9999:" + androidPort, "udp:12000:" + udpPort};
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp5555 = adbPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp6666 = tcp6666Port;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp7777 = tcp7777Port;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp9999 = androidPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectUdp12000 = udpPort;

                    // The shared and input-mapper folders are per VM under DataDir\UserData and
                    // are created if missing; CreateDirectory also creates any missing
                    // intermediate folders.
                    string userFolderPath = Path.Combine(backendDataDir, @"UserData\SharedFolder\" + vmName);
                    if (!Directory.Exists(userFolderPath))
                    {
                        Directory.CreateDirectory(userFolderPath);
                    }
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Name = "BstSharedFolder";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Path = userFolderPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Writable = 1;

                    // Shared folders 1 to 4 point to the current user's and the all-users pictures
                    // and documents folders, and all are writable.
                    string pictureFolderPath = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Name = "Pictures";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Path = pictureFolderPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Writable = 1;

                    string publicPictureFolderPath = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_PICTURES);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Name = "PublicPictures";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Path = publicPictureFolderPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Writable = 1;

                    string documentsFolderPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Name = "Documents";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Path = documentsFolderPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Writable = 1;

                    string publicDocumentsFolderPath = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DOCUMENTS);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Name = "PublicDocuments";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Path = publicDocumentsFolderPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Writable = 1;

                    string userInputFolderPath = Path.Combine(backendDataDir, @"UserData\InputMapper\" + vmName);
                    if (!Directory.Exists(userInputFolderPath))
                    {
                        Directory.CreateDirectory(userInputFolderPath);
                    }
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Name = "InputMapper";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Path = userInputFolderPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Writable = 1;
                }

                /* LOG ROTATOR KEYS --------------------------------------------------------- */
                RegistryManager.Instance.LogRotatorBacklogCount = 5;
                RegistryManager.Instance.LogRotatorMaxSize = 8192;
                // Each rule has three pipe-separated fields: the log file name, a rotated-name
                // pattern with a %NUM% placeholder, and an EVENT: list of global event names
                // separated by commas. The last two rules share the same file pattern and differ
                // only in their event names.
                RegistryManager.Instance.LogRotatorRules = new string[] {"Core.log|Core-%NUM%.log|EVENT:Global\\" + Strings.EMUALTOR_NAME + "_Core_Service_LogRotate_Event",
                                  Strings.EMUALTOR_NAME + ".log|" + Strings.EMUALTOR_NAME + "-%NUM%.log|EVENT:Global\\" + Strings.EMUALTOR_NAME + "_LogRotate_Frontend,Global\\" + Strings.EMUALTOR_NAME + "_LogRotate_Agent",
                                  Strings.EMUALTOR_NAME + ".log|" + Strings.EMUALTOR_NAME + "-%NUM%.log|EVENT:Global\\" + Strings.EMUALTOR_NAME + "_LogRotate_Updater"};
                RegistryManager.Instance.LogRotatorInterval = 1;

                /* BrilaLix Update Features*/
                if (Features.IsFeatureEnabled(0x20000000UL))
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://127.0.0.1";
                }
                else
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://127.0.0.1";
                }

                // Permissions are set only after every value above is assigned; if an earlier step
                // throws, this call is skipped and false is returned.
                RegistryManager.Instance.SetAccessPermissions(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Got error in creating registry err:{0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Always returns 0, so the bots-check stats key is written as 0.
        /// </summary>
        int IsSendBotsCheckStats()
        {
            return 0;
        }

        /// <summary>
        /// Adds a current-user Run entry named after the emulator plus Agent, pointing at the agent
        /// executable in InstallDir, so Windows starts it at logon. Any failure is logged at Info
        /// level and not rethrown, so callers cannot tell whether the entry was written.
        /// </summary>
        public void SetAutorunReg()
        {
            Logger.Info("SetAutorunReg called");
            try
            {
                string regPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
                string agentPath = Path.Combine(installerProperties.InstallDir, Strings.EMUALTOR_NAME + "HD-Agent.exe");
                // CreateSubKey opens the Run key if it already exists, so only this one value is
                // added or replaced.
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(regPath);
                rKey.SetValue(Strings.EMUALTOR_NAME + " Agent", agentPath);
                rKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Info(ex.ToString());
            }
            Logger.Info("SetAutorunReg end.");
        }

        /// <summary>
        /// Registers a file type key under HKEY_CLASSES_ROOT with a display name, an icon from
        /// InstallDir, and a default open verb whose command runs the APK handler executable. There
        /// is no try block, so a failure such as missing rights propagates to the caller and may
        /// leave the keys partly written.
        /// </summary>
        public void SetApkHandlerOpenWithRegistry()
        {            
            Logger.Info("SetApkHanderOpenWithRegistry start");
            string Apk_File_Type = Strings.EMUALTOR_NAME + ".Apk";
            using (RegistryKey pkgKey = Registry.ClassesRoot.CreateSubKey(Apk_File_Type))
            {
                pkgKey.SetValue(null, "Nimbus Apk");
            }

            using (RegistryKey defaultIconKey = Registry.ClassesRoot.CreateSubKey(Apk_File_Type + @"\DefaultIcon"))
            {
                defaultIconKey.SetValue(null, Path.Combine(installerProperties.InstallDir, "ProductLogo.ico"));
            }

            using (RegistryKey shellOpenKey = Registry.ClassesRoot.CreateSubKey(Apk_File_Type + @"\Shell"))
            {
                // Setting the Shell key's default value to open makes that verb the default
                // action.
                shellOpenKey.SetValue(null, "open");
            }

            using (RegistryKey exeKey = Registry.ClassesRoot.CreateSubKey(Apk_File_Type + @"\Shell\open"))
            {
                exeKey.SetValue(null, "用Nimbus模拟器安装Apk");
            }

            using (RegistryKey exeKey = Registry.ClassesRoot.CreateSubKey(Apk_File_Type + @"\Shell\open\command"))
            {
                string exeFullName = Path.Combine(installerProperties.InstallDir, Strings.EMUALTOR_NAME + "HD-ApkHandler.exe");
                // Both the executable path and %1 are quoted. The shell replaces %1 with the
                // chosen file's path, so paths containing spaces reach the handler as single
                // arguments.
                string value = string.Format("\"{0}\" \"%1\"", exeFullName);
                exeKey.SetValue(null, value);
            }
            Logger.Info("SetApkHanderOpenWithRegistry end");
        }

        //Restore as per Bug #87333
        private void RestoreUserInfoRegistry()
        {
            // Reads a backup file from the temp folder, where each line holds a key name and a
            // value separated by a space. RegisteredEmail, Token and IsPremium are restored, and
            // any other name is ignored.
            string customerInfoBackupPath = Path.GetTempPath();
            string customerInfoBackupFile = Path.Combine(customerInfoBackupPath, Strings.UserInfoBackupFileName);
            if (File.Exists(customerInfoBackupFile))
            {
                Logger.Info("the user info temp file exists : " + customerInfoBackupFile);
                // All lines are read before the try block, so a read failure is not caught here
                // and propagates to CreateRegistry, which then returns false.
                string[] lines = File.ReadAllLines(customerInfoBackupFile);
                try
                {
                    foreach (string line in lines)
                    {
                        // Only the first two space-separated words are used. A value containing a
                        // space is cut at that space, and a line with no space throws when the
                        // value is indexed.
                        string[] words = line.Split(' ');
                        string keyName = words[0];
                        string value = words[1];

                        switch (keyName)
                        {
                            case "RegisteredEmail":
                                {
                                    RegistryManager.Instance.RegisteredEmail = value;
                                    Logger.Info("email : " + value);
                                    break;
                                }
                            case "Token":
                                {
                                    RegistryManager.Instance.Token = value;
                                    Logger.Info("token restored");
                                    break;
                                }
                            case "IsPremium":
                                {
                                    // Convert.ToBoolean accepts True or False in any letter case;
                                    // any other text throws and ends the loop.
                                    RegistryManager.Instance.IsPremium = Convert.ToBoolean(value);
                                    Logger.Info("ispremium : " + value);
                                    break;
                                }
                        }
                    }
                    // The file is deleted only after every line is processed. On an error, the
                    // file stays, and values from earlier lines remain assigned.
                    File.Delete(customerInfoBackupFile);
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so CreateRegistry continues with the
                    // remaining keys.
                    Logger.Info(string.Format("Error Occured, Err: {0}", ex.ToString()));
                }

            }
            else
            {
                Logger.Info("the user info file does not exist : " + customerInfoBackupFile);
            }

        }
    }
}
