/*
 * Gathers install diagnostics into a temporary folder and can pack them into a zip.
 * CollectGuestAndHostInfo exports two registry trees with reg.exe, writes cmd "dir" listings of
 * the install, data and per-VM folders, and copies VM .bstk files, BstkCore.log, Manager folders
 * and the installer log. Each step has its own try/catch, so one failure is logged and the later
 * steps still run. When uploadZip is set, CreateZip zips the folder, moves the archive to
 * InstallFailData.zip in the temp path and deletes the folder. DeleteFile is the shared helper
 * that clears old output first.
 */
using System;
using System.Threading;
using BrilaLix.hyperDroid.Common;
using System.IO;
using Microsoft.Win32;
namespace BrilaLix.hyperDroid.InstallerUtils
{
    public class InstallationalStats
    {
        /// <summary>
        /// Passes null for installerProperties and forwards to the four-argument overload, which
        /// does the work on a new thread.
        /// </summary>
        public static void SentInstallEventAsync(string type, string status, string vmName)
        {
            SentInstallEventAsync(type, status, null, vmName);
        }

        public static void SentInstallEventAsync(string type, string status, InstallerProperties installerProperties, string vmName)
        {
            // Each call starts its own thread, and that thread is never joined. Threads made this
            // way are foreground threads by default, so the process does not exit until
            // SendInstallEvent returns.
            Thread SendInstallEventThread = new Thread(() =>
            {
                Logger.Info("Starting sendInstallevent in separate Thread");
                SendInstallEvent(type, status, installerProperties, vmName);
            }
                );

            SendInstallEventThread.Start();
        }

        /// <summary>
        /// Synchronous counterpart of SentInstallEventAsync; passes null for installerProperties.
        /// </summary>
        public static void SendInstallEvent(string type, string status, string vmName)
        {
            SendInstallEvent(type, status, null, vmName);
        }

        public static void SendInstallEvent(string type, string status, InstallerProperties installerProperties, string vmName)
        {
        }

        public static void ReportFailure(int retCode, InstallerProperties installerProperties, string vmName)
        {
        }

        /// <summary>
        /// Returns logCollectFilePath (the folder, not the zip) if the folder cannot be created or
        /// an old output file cannot be deleted. Otherwise it returns zipFilePath, whether or not
        /// uploadZip was set and whether or not the zip was actually made. tag is used in output
        /// file names and, when it equals "error" ignoring case, also turns on collection from the
        /// ".old" data folder.
        /// </summary>
        public static string CollectGuestAndHostInfo(InstallerProperties installerProperties, string tag, bool uploadZip)
        {
            Logger.Info("CreateZipFile start for tag : " + tag);
            string tempDirectory = Path.GetTempPath();
            // Base directory of the running app domain; CreateZip looks for HD-zip.exe there.
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string logCollectFilePath = Path.Combine(tempDirectory, "InstallFailData");
            string zipFilePath = Path.Combine(tempDirectory, "InstallFailData.zip");

            //create dir if required
            try
            {
                Logger.Info("Creating zip directory");
                if (!Directory.Exists(logCollectFilePath))
                {
                    Directory.CreateDirectory(logCollectFilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to create zip directory at : " + logCollectFilePath + " ... Err : " + ex.ToString());
                return logCollectFilePath;
            }

            string dirInstallDestinationPath = Path.Combine(logCollectFilePath, "InstallDirList_" + tag + ".txt");
            string dirDataDestinationPath = Path.Combine(logCollectFilePath, "DataDirList_" + tag + ".txt");          
            string dirOldDataDestinationPath = Path.Combine(logCollectFilePath, "OldDataDirList_" + tag + ".txt");
            string hklmDestinationPath = Path.Combine(logCollectFilePath, "HKLMBrilaLix_" + tag + ".txt");
            string hklmGPDestinationPath = Path.Combine(logCollectFilePath, "HKLMBrilaLixGP_" + tag + ".txt");
            string bstkcoreDestinationPath = Path.Combine(logCollectFilePath, "BstkCore_" + tag + ".log");
            string managerDestinationDirPath = Path.Combine(logCollectFilePath, "Manager_" + tag);
            string oldManagerDestinationDirPath = Path.Combine(logCollectFilePath, "OldManager_" + tag);
            string installerLogDestinationDirPath = Path.Combine(logCollectFilePath, "Installer Logs");
            string installerLogDestinationPath = Path.Combine(logCollectFilePath, "engineinstaller.log");

            //delete previously new data files
            try
            {
                // The || chain stops at the first file that exists but cannot be deleted, and the
                // method then returns the folder path. The Manager, OldManager and "Installer
                // Logs" destinations are not cleared here.
                if (!DeleteFile(dirInstallDestinationPath) || !DeleteFile(dirDataDestinationPath) || !DeleteFile(hklmDestinationPath)
                    || !DeleteFile(hklmGPDestinationPath) || !DeleteFile(bstkcoreDestinationPath) || !DeleteFile(installerLogDestinationPath)
                     || !DeleteFile(dirOldDataDestinationPath))
                {
                    return logCollectFilePath;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete previous file... Err : " + ex.ToString());
                return logCollectFilePath;
            }

            //export hklm brilalix registry
            string hklmKey = Strings.RegistryBaseKey;
            try
            {
                Logger.Info("Extracting engine registry to : " + hklmDestinationPath);
                // With the key name "K" and the destination "T.txt", args becomes: EXPORT HKLM\K
                // "T.txt". The quotes keep a temp path that contains spaces as one argument.
                string args = string.Format("EXPORT HKLM\\{0} \"{1}\"", hklmKey, hklmDestinationPath);                
                Utils.RunCmdNoLog("reg.exe", args);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to extract engine registry... Err : " + ex.ToString());
            }
            //export hklm brilalixgp registry
            try
            {
                Logger.Info("Extracting client registry to : " + hklmGPDestinationPath);
                // Same export as above, for the key named Software\BrilaLixGP with
                // Strings.GetDMMTag appended.
                string args = string.Format("EXPORT HKLM\\{0} \"{1}\"", "Software\\BrilaLixGP" + Strings.GetDMMTag, hklmGPDestinationPath); 
                Utils.RunCmdNoLog("reg.exe", args);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to extract client registry... Err : " + ex.ToString());
            }

            //directory listing of installdir
            string installDir;
            try
            {
                Logger.Info("Fetching directory listing of installDir");
                 installDir = null;                
                // OpenSubKey returns null when the key is absent, so the null check below handles
                // a fresh machine and installDir stays null.
                using (RegistryKey installKey = Registry.LocalMachine.OpenSubKey(hklmKey))
                {
                    if (installKey != null)
                    {
                        installDir = (string)installKey.GetValue("InstallDir", null);
                    }
                    else
                    {
                        Logger.Info("InstallDir registry does not exists...maybe fresh install");
                    }
                }
                // The listing is skipped when the registry value is missing or points to a folder
                // that no longer exists, so the InstallDirList file is simply not created.
                if (!String.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                {                   
                    string args = string.Format("/c dir \"{0}\"", installDir);                   
                    Utils.RunCmdNoLog("cmd", args, dirInstallDestinationPath, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to fetch directory listing of InstallDir... Err : " + ex.ToString());
            }

            //directory listing of datadir
            try
            {
                Logger.Info("Fetching directory listing of datadir");
                string dataDir = null;
                string oldDataDir = null;
                // The same base key is opened again, this time to read the DataDir value.
                using (RegistryKey installKey = Registry.LocalMachine.OpenSubKey(hklmKey))
                {
                    if (installKey != null)
                    {
                        dataDir = (string)installKey.GetValue("DataDir", null);
                    }
                    else
                    {
                        Logger.Info("DataDir registry does not exists...maybe fresh install");
                    }
                }
                // Sibling ".old" folder, used only for the "error" tag. Example: DataDir
                // "C:\Data\" is trimmed to "C:\Data" and becomes "C:\Data.old". Trailing slashes
                // are trimmed first so that ".old" is added to the folder name and not placed
                // after a separator.
                if (!string.IsNullOrEmpty(dataDir) && tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                {
                    oldDataDir = dataDir.TrimEnd('\\').TrimEnd('/');
                    oldDataDir = string.Format("{0}.old", oldDataDir);
                }
                    Logger.Error("Data dir path is : " + dataDir + " and old data dir is : " + oldDataDir);

                // Listing of the top level of DataDir. The per-VM and Manager listings below use
                // the same destination file.
                if (!String.IsNullOrEmpty(dataDir) && Directory.Exists(dataDir))
                {                    
                    string args = string.Format("/c dir \"{0}\"", dataDir);
                    Utils.RunCmdNoLog("cmd", args, dirDataDestinationPath, true);
                }

                if (!String.IsNullOrEmpty(oldDataDir) && Directory.Exists(oldDataDir) && tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                {
                    string args = string.Format("/c dir \"{0}\"", oldDataDir);
                    Utils.RunCmdNoLog("cmd", args, dirOldDataDestinationPath, true);
                }

                string[] vmList = null;
                // If the Config key is missing, configKey is null and GetValue throws a
                // NullReferenceException. A value that is not a multi-string makes the cast throw
                // instead. Both are swallowed by the empty catch, so vmList stays null and falls
                // back to the single "Android" entry.
                using (RegistryKey configKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Config", hklmKey)))
                {
                    try
                    {
                        vmList = (string[])configKey.GetValue("VmList");
                    }
                    catch { }

                    if (vmList == null)
                    {
                        vmList = new string[] { "Android" };
                    }
                }

                // For each VM name, the recursive listing goes to the DataDir list, and the .bstk
                // file is copied as <vm>_<tag>.bstk. If DataDir was never read, Path.Combine
                // throws on the null path and the outer catch below ends the whole data-folder
                // section.
                foreach (var vmName in vmList)
                {
                    string androidPath = Path.Combine(dataDir, vmName);
                    if (Directory.Exists(androidPath))
                    {
                        string args = string.Format("/c dir \"{0}\" /s", androidPath);
                        Utils.RunCmdNoLog("cmd", args, dirDataDestinationPath, true);
                    }
                    CopyBstkFile(tag, logCollectFilePath, vmName, androidPath);

                    // Repeats the listing and .bstk copy for the same VM under the ".old" folder.
                    // It only runs for the "error" tag once oldDataDir exists on disk.
                    if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase) && 
                        !string.IsNullOrEmpty(oldDataDir) &&
                        Directory.Exists(oldDataDir))
                    {
                        var oldAndroidPath = Path.Combine(oldDataDir, vmName);
                        if (Directory.Exists(oldAndroidPath))
                        {
                            string args = string.Format("/c dir \"{0}\" /s", oldAndroidPath);
                            Utils.RunCmdNoLog("cmd", args, dirOldDataDestinationPath, true);
                        }
                        if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The "Old" prefix keeps this copy apart from the current one. For the
                            // VM "Android" and the tag "error", the file is OldAndroid_error.bstk.
                            CopyBstkFile(tag, logCollectFilePath, vmName, oldAndroidPath, "Old");
                        }

                        if (vmName.Equals("Android"))
                        {
                            // Only the Android VM's BstkCore.log is collected, and only from the
                            // ".old" folder. Copying with overwrite set to true replaces the file
                            // even if the earlier delete left it in place.
                            var logcorepath = Path.Combine(oldAndroidPath, @"Logs\BstkCore.log");
                            if (File.Exists(logcorepath))
                            {
                                try
                                {
                                    File.Copy(logcorepath, bstkcoreDestinationPath, true);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Info("Failed to copy bstkcore file for tag : " + tag + "... Err : " + ex.ToString());
                                }
                            }
                        }
                    }
                }

                string managerDir = Path.Combine(dataDir, "Manager");
                if (Directory.Exists(managerDir))
                {
                    string args = string.Format("/c dir \"{0}\" /s", managerDir);
                    Utils.RunCmdNoLog("cmd", args, dirDataDestinationPath, true);
                    try
                    {
                        Logger.Info("Copying manager directory path");
                        // Copies the whole Manager folder into Manager_<tag> in the collection
                        // folder, next to its recursive listing.
                        Common.Utils.CopyRecursive(managerDir, managerDestinationDirPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Could not copy manager dir... Err : + " + ex.ToString());
                    }
                }

                // Same listing and copy for Manager inside the ".old" folder, written to
                // OldManager_<tag>.
                if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase) &&
                    !string.IsNullOrEmpty(oldDataDir) &&                 
                    Directory.Exists(oldDataDir))
                {
                    string oldManagerDir = Path.Combine(oldDataDir, "Manager");
                    if (Directory.Exists(oldManagerDir))
                    {
                        string args = string.Format("/c dir \"{0}\" /s", oldManagerDir);
                        Utils.RunCmdNoLog("cmd", args, dirOldDataDestinationPath, true);
                        try
                        {
                            Logger.Info("Copying manager directory path");
                            Common.Utils.CopyRecursive(oldManagerDir, oldManagerDestinationDirPath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Could not copy manager dir... Err : + " + ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to fetch directory listing of DataDir... Err : " + ex.ToString());
            }

            //copy installer log file
            try
            {
                Logger.Info("Copying installer log file");
                // When installerProperties is null, as the shorter overloads pass it, reading
                // LogFilePath throws. That exception is caught and logged, and collection
                // continues. File.Copy is called without overwrite, and it relies on the earlier
                // DeleteFile having removed any older engineinstaller.log.
                File.Copy(installerProperties.LogFilePath, installerLogDestinationPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to copy installer log file path... Err : " + ex.ToString());
            }

                // Without uploadZip, the collected files stay in the InstallFailData folder and no
                // zip is made or changed.
                if (uploadZip)
            {
                // creating zip
                try
                {
                    Logger.Info("Copying installer logs directory from LocalAppData BrilaLix folder");
                    // The per-user LocalAppData BrilaLix folder is copied into "Installer Logs"
                    // only when a zip is being built.
                    string folderPath = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                    string brilalixFolderPath = Path.Combine(folderPath, "BrilaLix");
                    if(Directory.Exists(brilalixFolderPath))
                    {
                        Utils.CopyRecursive(brilalixFolderPath, installerLogDestinationDirPath);
                    }                  
                }
                catch (Exception ex)
                {
                    Logger.Info("Failed in copying installer logs directory... Err : " + ex.ToString());
                }

                // create zip
                try
                {
                    // Run last because CreateZip deletes the collection folder whether or not the
                    // zip succeeds.
                    CreateZip(currentDir, logCollectFilePath, zipFilePath);
                }
                catch (Exception ex)
                {
                    Logger.Error("zip was not successfully created... Err : " + ex.ToString());
                }
            }

            Logger.Info("CreateZipFile end for tag : " + tag);
            return zipFilePath;
        }

        /// <summary>
        /// Copies one VM's .bstk file into the collection folder as
        /// [prefix]&lt;vm&gt;_&lt;tag&gt;.bstk. Android.bstk is preferred whenever it exists, even
        /// for other VM names, and &lt;vm&gt;.bstk is the fallback. Nothing is copied if an
        /// existing destination cannot be deleted, because File.Copy is called without overwrite.
        /// Copy errors are logged and not rethrown.
        /// </summary>
        private static void CopyBstkFile(string tag, string zipDirectory, string vmName, string androidPath, string prefix = null)
        {
            var bstkCoreSource = Path.Combine(androidPath, "Android.bstk");
            var bstkVmSource = Path.Combine(androidPath, vmName + ".bstk");
            var bstkDest = Path.Combine(zipDirectory, vmName + "_" + tag + ".bstk");
            if (!string.IsNullOrEmpty(prefix))
            {
                bstkDest = Path.Combine(zipDirectory, prefix + vmName + "_" + tag + ".bstk");
            }
            if (DeleteFile(bstkDest))
            {
                if (File.Exists(bstkCoreSource))
                {
                    try
                    {
                        File.Copy(bstkCoreSource, bstkDest);
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Failed to copy bstk file for tag : " + tag + "... Err : " + ex.ToString());
                    }
                }
                else if (File.Exists(bstkVmSource))
                {
                    try
                    {
                        File.Copy(bstkVmSource, bstkDest);
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Failed to copy bstk file for tag : " + tag + "... Err : " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Runs HD-zip.exe from currentDir inside sourceDir and moves the resulting archive to
        /// zipFullName. The working-directory change, the restore and the folder delete are all in
        /// this method, and the finally block always restores the directory and removes sourceDir.
        /// </summary>
        private static void CreateZip(string currentDir, string sourceDir, string zipFullName)
        {
            Logger.Info("Creating zip start");
            var previousCurrentDir = Environment.CurrentDirectory;
            // The zip arguments and the later File.Move use relative names, so the process-wide
            // current directory must point at sourceDir. Any other thread that resolves relative
            // paths during this window sees the changed directory.
            Environment.CurrentDirectory = sourceDir;
            Logger.Info("current dir : " + Environment.CurrentDirectory);
            Logger.Info("zip file path : " + sourceDir);
            Logger.Info("zip file name : " + zipFullName);
            try
            {
                var cliPath = Path.Combine(currentDir, "HD-zip.exe");
                // With the current directory set to sourceDir, the command line "-r archive.zip *"
                // names archive.zip inside the collection folder.
                Utils.RunCmd(cliPath, "-r archive.zip *");

                // Any earlier InstallFailData.zip is removed first, because File.Move fails when
                // the target exists.
                if (File.Exists(zipFullName))
                {
                    File.Delete(zipFullName);
                }

                // "archive.zip" resolves against sourceDir. Because zipFullName lies outside
                // sourceDir, the move takes the archive out of the folder before the folder is
                // deleted below.
                File.Move("archive.zip", zipFullName);
                File.SetAttributes(zipFullName, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to create zip... Err : " + ex.ToString());
            }
            finally
            {
                // The directory is restored before the delete, because the folder cannot be
                // removed while it is the process's current directory. Delete errors are ignored,
                // so files left behind are reused or cleared on the next run.
                Environment.CurrentDirectory = previousCurrentDir;
                try
                {
                    Directory.Delete(sourceDir, true);
                }
                catch { }
            }
            Logger.Info("Creating zip end");
        }

        /// <summary>
        /// Returns true when the file is absent or was deleted. It returns false only when the file
        /// exists and deleting it throws. The callers use false to skip work that would otherwise
        /// collide with a stale file.
        /// </summary>
        private static bool DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
    }
}
