/*
 * Moves virtual machine data from a backup data directory into a fresh data directory during an
 * upgrade. HandleUpgrade first brings over the global manager XML, either by copying and rewriting
 * it or by generating it. It then takes one of two paths. The plain path copies each VM folder's
 * files, apart from three skipped images. The merge path carries the Data/SDCard disk entries from
 * old .bstk files into new ones, copies the disk images and rebuilds the default VM's snapshot
 * chain. Every .bstk or manager file is re-saved as UTF-16, deserialized with XmlSerializer,
 * edited in memory and serialized back as UTF-16. HandleUpgrade sets the three member fields that
 * the helpers read, so it must run before any of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;
using System.Xml.Serialization;
using System.Text;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Installer
{
    class UpgradeWithLatestBstkFileStructure
    {
        /// <summary>
        /// Assigned inside HandleUpgrade's try and read by helpers for BackupDataDir, DataDir and
        /// InstallDir; it stays null until then.
        /// </summary>
        InstallerProperties mInstallerProperties;
        /// <summary>
        /// The "Android" folder under the new DataDir. ChangeSnapshotsFileName resolves both the
        /// source and destination of every snapshot copy against this folder, whatever VM directory
        /// its caller passes.
        /// </summary>
        public string mNewDefaultVmDir;
        public string mOldDefaultVmDir;

        /// <summary>
        /// Returns true when every step finishes and false on any exception, which is logged and
        /// never rethrown. A failure partway leaves whatever files were already copied or rewritten
        /// in the new directory.
        /// </summary>
        internal bool HandleUpgrade(InstallerProperties installerProperties)
        {
            // Both default-VM folders are set before the try, so the helpers can use them
            // whichever branch runs below.
            mNewDefaultVmDir = Path.Combine(installerProperties.DataDir, "Android");
            mOldDefaultVmDir = Path.Combine(installerProperties.BackupDataDir, "Android");
            try
            {
                Logger.Info("In UpgradeWithLatestBstkFileStructure");
                mInstallerProperties = installerProperties;

                // The manager file is handled before either branch, so an exception here skips all
                // VM copying and the method returns false.
                CopyVBoxManagerFile(installerProperties.BackupDataDir, installerProperties.DataDir);
                string backupOldSnapshotPath = Path.Combine(installerProperties.BackupDataDir, Path.Combine("Android", "Snapshots"));
                string backupOldDataVdiPath = Path.Combine(installerProperties.BackupDataDir, Path.Combine("Android", "Data_0.vdi"));
                // Example: if the backup holds Android\Data_0.vdi and has no Android\Snapshots
                // folder, the files are copied straight across. Any other combination, such as a
                // Snapshots folder being present or Data_0.vdi being absent, takes the merge path
                // below.
                if (!Directory.Exists(backupOldSnapshotPath) && File.Exists(backupOldDataVdiPath))
                {

                    // Each VM name doubles as a folder name under both BackupDataDir and DataDir.
                    string[] vmList = RegistryManager.Instance.VmList;
                    foreach (string vm in vmList)
                    {
                        string backupOldVmPath = Path.Combine(mInstallerProperties.BackupDataDir, vm);
                        string newVmPath = Path.Combine(mInstallerProperties.DataDir, vm);
                        // Copies every top-level file except fastboot.vdi, Root.vdi and
                        // Prebundled.vdi, overwriting files of the same name in the new folder.
                        CopyAllFilesForUpgradeWithoutFd(backupOldVmPath, newVmPath, vm);
                    }
                }
                else
                {
                    string oldVmPath = Path.Combine(installerProperties.BackupDataDir, "Android");
                    string newvmPath = Path.Combine(installerProperties.DataDir, "Android");
                    // The default-VM steps inside work on the mOldDefaultVmDir and
                    // mNewDefaultVmDir fields.
                    HandleUpgradeWithoutFd(oldVmPath, newvmPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception when handling upgrade ex:{0}", ex.ToString());
                // IsDiskFull decides from the exception alone. Free space is logged only for the
                // drive that holds DataDir.
                if (InstallerUtils.InstallerUtils.IsDiskFull(ex))
                {
                    DriveInfo driveInfo = new DriveInfo(installerProperties.DataDir);
                    Logger.Info("SpaceAvailable is {0} in path {1}", driveInfo.AvailableFreeSpace, installerProperties.DataDir);
                    InstallerUtils.InstallerUtils.sDiskFullFlag = true;
                }
                Logger.Info("copying brilalix users file if it exists in local app data to be debugged in full logs");
                // Has its own try, so a failed log copy is only logged and the method still
                // returns false.
                try
                {
                    if (File.Exists(Path.Combine(RegistryManager.Instance.DataDir, Path.Combine("Logs", "BrilaLixUsers.log"))))
                    {
                        // The copy goes to a subfolder of LocalApplicationData, with the registry
                        // Version in the file name. It overwrites an earlier copy of the same
                        // version, and File.Copy throws, caught below, if that subfolder does not
                        // exist.
                        File.Copy(Path.Combine(RegistryManager.Instance.DataDir, Path.Combine("Logs", "BrilaLixUsers.log")), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Format("BrilaLix\\BrilaLixUsers_{0}.log",RegistryManager.Instance.Version)), true);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Got exception while copying bsusers file... Err : " + e.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// The order matters. The default VM's new .bstk is merged first because
        /// RemoveAllMediaRegistryEntryFromAllVm later copies attachments out of it. Snapshot files
        /// must be copied in before MakingNewBstkTreeStructure copies them out under new names. The
        /// Snapshots folder is deleted only at the very end.
        /// </summary>
        private void HandleUpgradeWithoutFd(string oldVmPath, string newvmPath)
        {
            string[] vmList = RegistryManager.Instance.VmList;

            // Both the old and the new Android.bstk must already exist, since each is opened and
            // deserialized.
            CopyDataSdCardInfoFromOldBstkFile(mOldDefaultVmDir, mNewDefaultVmDir);
            foreach (string vm in vmList)
            {
                // The default VM needs only its two disk images here; its .bstk was merged in the
                // previous step.
                if (vm == "Android")
                {
                    CopyDataAndSdCard(mInstallerProperties.BackupDataDir, mInstallerProperties.DataDir, vm);
                }
                else
                {
                    // Keeps an existing new .bstk for the instance and copies the backup one only
                    // when none exists.
                    CopyInstancesDataFromOld(mInstallerProperties.BackupDataDir, mInstallerProperties.DataDir, vm);
                    // Must follow the copy above because it rewrites the instance .bstk that was
                    // just placed.
                    RemoveAllMediaRegistryEntryFromAllVm(mInstallerProperties.DataDir, vm);

                }
            }
            // A missing backup Snapshots folder is skipped silently, and the new folder is then
            // not created.
            CopySnapshotFiles(Path.Combine(mOldDefaultVmDir, "Snapshots"), Path.Combine(mNewDefaultVmDir, "Snapshots"));
            // Copies each non-"_fd" snapshot chain of Data.vdi and SDCard.vdi to new numbered file
            // names in the new Android folder.
            MakingNewBstkTreeStructure(mNewDefaultVmDir, "Android");
            RemoveFdAttachments(mNewDefaultVmDir, "Android");
            // Runs last, after every snapshot file has been copied out under its new name.
            RemoveAllFiles(Path.Combine(mNewDefaultVmDir, "Snapshots"));
        }

        /// <summary>
        /// Copies only top-level files. The skip test matches "fastboot", "Prebundled" or "Root"
        /// case-sensitively anywhere in the full path, not just the file name. GetFiles runs before
        /// dstDir is created, so a missing srcDir throws before anything is made. Errors on single
        /// files are logged and the loop moves on.
        /// </summary>
        private void CopyBstkFileTreeFromOld(string srcDir, string dstDir)
        {
            string[] filePaths = Directory.GetFiles(srcDir);
            if (!Directory.Exists(dstDir))
            {
                Directory.CreateDirectory(dstDir);
            }
            foreach (string filePath in filePaths)
            {
                if (filePath.Contains("fastboot") || filePath.Contains("Prebundled") || filePath.Contains("Root"))
                {
                    continue;
                }
                string dstPath = Path.Combine(dstDir, Path.GetFileName(filePath));
                Logger.Info("Copy: " + filePath + " -> " + dstPath);
                try
                {
                    if (File.Exists(dstPath))
                    {
                        File.Delete(dstPath);
                    }
                    File.Copy(filePath, dstPath);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception when copying " + filePath);
                    Logger.Error(e.Message);
                }
            }
        }

        /// <summary>
        /// Hands the two sparsefs files in the backup Android folder to
        /// Utils.UpgradeAndroidUserData, with Data.vdi and SDCard.vdi in the new Android folder as
        /// targets. A false result is logged and turned into an exception for the caller.
        /// </summary>
        private void ConvertSparseFsToVdiIfExists(string backupDataDir, string newDataDir)
        {
            string vmDir = Path.Combine(backupDataDir, "Android");
            string newvmDir = Path.Combine(newDataDir, "Android");
            Logger.Info("the vmdir is {0} and newvmDir is {1}",vmDir,newvmDir);
            string bstkLocPath = Path.Combine(newvmDir, "Data.vdi");
            string bstkSdLocPath = Path.Combine(newvmDir, "SDCard.vdi");
            // Copying sparsefs to vdi file
            string sparseDataPath = Path.Combine(vmDir, "Data.sparsefs");
            string sparseSdcardPath = Path.Combine(vmDir, "SDCard.sparsefs");
            {
                if (!Utils.UpgradeAndroidUserData(sparseDataPath, sparseSdcardPath, bstkLocPath, bstkSdLocPath, false))
                {
                    Logger.Error("Error in converting sparsefs to vdi");
                    throw new Exception("could not convert sparsefs to vdi");
                }
            }
        }

        /// <summary>
        /// If the backup has no manager file, a new one is generated instead. Otherwise the backup
        /// copy overwrites the new one, and .bstk references for every non-default VM are renamed
        /// in its text.
        /// </summary>
        private void CopyVBoxManagerFile(string backupDataDir, string dataDir)
        {
            Logger.Info("In CopyVBoxManagerFile");
            // The Manager subfolder must already exist under dataDir, or File.Copy throws.
            string newVmManagerFile = Path.Combine(dataDir, @"Manager\BstkGlobal.xml");
            string oldVmManagerFile = Path.Combine(backupDataDir, @"Manager\BstkGlobal.xml");

            if (!File.Exists(oldVmManagerFile))
            {
                CreateVBoxManagerFile(backupDataDir, dataDir);
                return;
            }

            Logger.Info("Copying BstkGlobal.xml file from {0} to {1}", oldVmManagerFile, newVmManagerFile);
            File.Copy(oldVmManagerFile, newVmManagerFile, true);

            // ReadAllText picks the encoding from the byte order mark, so both UTF-8 and UTF-16
            // files read correctly.
            string fileContents = File.ReadAllText(newVmManagerFile);

            string[] vmList = RegistryManager.Instance.VmList;

            foreach (string vm in vmList)
            {
                // The default VM keeps the name Android.bstk, so its references are left as they
                // are.
                if (!vm.Equals("Android", StringComparison.OrdinalIgnoreCase))
                {
                    string oldVmBstkFile = Path.Combine(vm, "Android.bstk");
                    string newVmBstkFile = Path.Combine(vm, vm + ".bstk");
                    // Example: VM "Android_1" has every "Android_1\Android.bstk" replaced by
                    // "Android_1\Android_1.bstk". This is plain text replacement, so it also hits
                    // that substring inside longer paths.
                    fileContents = fileContents.Replace(oldVmBstkFile, newVmBstkFile);
                }
            }

            using (StreamWriter sr = new StreamWriter(newVmManagerFile, false, Encoding.Unicode))
            {
                sr.Write(fileContents);
                sr.Flush();
            }
        }

        /// <summary>
        /// Only the new file is written back, though reading also re-saves the old file as UTF-16
        /// in place. Each Data.vdi or SDCard.vdi registry entry in the new file is replaced by the
        /// whole old entry with the same Location, including its Uuid and child disks. Entries with
        /// no old match are kept as they are.
        /// </summary>
        private void CopyDataSdCardInfoFromOldBstkFile(string oldVmPath, string newvmPath)
        {
            string newAndroidBstkFile = Path.Combine(newvmPath, "Android.bstk");
            string oldAndroidBstkFile = Path.Combine(oldVmPath, "Android.bstk");

            InstallerUtils.VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObject(newAndroidBstkFile);
            InstallerUtils.VirtualBox vBoxConfigOld = GetVirtualBoxSerialisedObject(oldAndroidBstkFile);

            List<HardDisk> hardDisksReg = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
            List<HardDisk> hardDisksRegOld = vBoxConfigOld.Machine.MediaRegistry.HardDisks.HardDisk;

            for (int i = 0; i < hardDisksReg.Count; i++)
            {
                if ((hardDisksReg[i].Location == "Data.vdi") || (hardDisksReg[i].Location == "SDCard.vdi"))
                {
                    for (int j = 0; j < hardDisksRegOld.Count; j++)
                    {
                        if (hardDisksRegOld[j].Location == hardDisksReg[i].Location)
                        {
                            // Swapping in the old object carries over its entire nested snapshot
                            // tree, not just its attributes.
                            hardDisksReg[i] = hardDisksRegOld[j];
                            break;
                        }
                    }
                }
            }

            List<StorageController> storageControllers = vBoxConfigNew.Machine.StorageControllers.StorageController;
            List<StorageController> storageControllersOld = vBoxConfigOld.Machine.StorageControllers.StorageController;

            // Both files must have at least two storage controllers, or indexing [1] throws.
            List<AttachedDevice> attachedDevices = storageControllers[1].AttachedDevice;
            for (int i = 0; i < attachedDevices.Count; i++)
            {
                // Ports are compared as strings. Only devices on ports "1" and "2" take the old
                // device with the same port; others stay as in the new file.
                if (attachedDevices[i].Port == "1" || attachedDevices[i].Port == "2")
                {
                    List<AttachedDevice> attachedDevicesOld = storageControllersOld[1].AttachedDevice;
                    for (int j = 0; j < attachedDevicesOld.Count; j++)
                    {
                        if (attachedDevicesOld[j].Port == attachedDevices[i].Port)
                        {
                            attachedDevices[i] = attachedDevicesOld[j];
                            break;
                        }
                    }
                }
            }
            WriteStreamToFile(newAndroidBstkFile, vBoxConfigNew);
        }

        /// <summary>
        /// Creates the instance folder if needed and throws when neither the new nor the backup
        /// vm.bstk exists. The backup copy is looked up only by the vm.bstk name, not as
        /// Android.bstk.
        /// </summary>
        private void CopyInstancesDataFromOld(string backupDataDir, string newDataDir, string vm)
        {
            string newvmPath = Path.Combine(newDataDir, vm);
            string oldVmPath = Path.Combine(backupDataDir, vm);
            if (!Directory.Exists(newvmPath))
            {
                Directory.CreateDirectory(newvmPath);
            }
            string newVmBstkFile = Path.Combine(newvmPath, vm + ".bstk");
            if (!File.Exists(newVmBstkFile))
            {
                string oldVmBstkFile = Path.Combine(oldVmPath, vm + ".bstk");
                if (!File.Exists(oldVmBstkFile))
                {
                    throw new Exception("original bstk file not exist " + oldVmBstkFile);
                }
                File.Copy(oldVmBstkFile, newVmBstkFile);
            }
            CopyDataAndSdCard(backupDataDir, newDataDir, vm);
        }

        /// <summary>
        /// Copies only Data.vdi and SDCard.vdi, matched by exact case-sensitive name, from the top
        /// of the backup VM folder. An existing target is deleted first. If the backup lacks them,
        /// nothing happens and no error is raised. A missing backup folder makes GetFiles throw.
        /// </summary>
        private static void CopyDataAndSdCard(string backupDataDir, string newDataDir, string vm)
        {
            string newVmPath = Path.Combine(newDataDir, vm);
            string oldVmPath = Path.Combine(backupDataDir, vm);

            string[] vmFiles = Directory.GetFiles(oldVmPath);
            foreach (string diskFile in vmFiles)
            {
                string fileName = Path.GetFileName(diskFile);
                if (fileName == "Data.vdi" || fileName == "SDCard.vdi")
                {
                    if (File.Exists(Path.Combine(newVmPath, fileName)))
                    {
                        File.Delete(Path.Combine(newVmPath, fileName));
                    }

                    File.Copy(diskFile, Path.Combine(newVmPath, fileName));
                }
            }
        }

        /// <summary>
        /// Rebuilds one instance .bstk from the default VM's new .bstk, and only the instance file
        /// is written. The instance's whole media registry is emptied. Its first device on
        /// controller 0 is swapped for the default's first device there. Devices on ports "0" and
        /// "3" of controller 1 are swapped for the default's devices on the same ports.
        /// </summary>
        private void RemoveAllMediaRegistryEntryFromAllVm(string newDataDir, string vm)
        {
            string newInstanceBstkFile = Path.Combine(newDataDir, Path.Combine(vm, vm + ".bstk"));
            string newDefaultbstkFile = Path.Combine(newDataDir, Path.Combine("Android", "Android.bstk"));

            InstallerUtils.VirtualBox vBoxConfigandroidBstk = GetVirtualBoxSerialisedObject(newDefaultbstkFile);
            InstallerUtils.VirtualBox vBoxConfigClonedDefaultInstance = GetVirtualBoxSerialisedObject(newInstanceBstkFile);

            List<HardDisk> hardDisksReg = vBoxConfigClonedDefaultInstance.Machine.MediaRegistry.HardDisks.HardDisk;
            hardDisksReg.Clear();
            List<StorageController> storageController = vBoxConfigandroidBstk.Machine.StorageControllers.StorageController;
            List<StorageController> storageControllerInstance = vBoxConfigClonedDefaultInstance.Machine.StorageControllers.StorageController;
            // Both files need at least two controllers, and controller 0 must have at least one
            // device in each, or the indexing below throws.
            List<AttachedDevice> attachedDevices = storageController[0].AttachedDevice;
            List<AttachedDevice> attachedDevicesinstance = storageControllerInstance[0].AttachedDevice;
            attachedDevicesinstance.RemoveAt(0);
            // The default's device is appended, so it ends up last in the list rather than in the
            // removed slot.
            attachedDevicesinstance.Add(attachedDevices[0]);

            attachedDevices = storageController[1].AttachedDevice;
            attachedDevicesinstance = storageControllerInstance[1].AttachedDevice;

            // Example: instance devices on ports 0, 1 and 3, with default devices on ports 0 and
            // 3, end in the order port 1, then the default's port 0, then the default's port 3.
            // Count stays constant during each pass, so the inner loop always ends.
            for (int i = 0; i < attachedDevices.Count; i++)
            {
                if (attachedDevices[i].Port.Equals("0") || attachedDevices[i].Port.Equals("3"))
                {
                    for (int j = 0; j < attachedDevicesinstance.Count; j++)
                    {
                        if (attachedDevicesinstance[j].Port.Equals("0") || attachedDevicesinstance[j].Port.Equals("3"))
                        {
                            if (attachedDevices[i].Port == attachedDevicesinstance[j].Port)
                            {
                                attachedDevicesinstance.RemoveAt(j);
                                attachedDevicesinstance.Add(attachedDevices[i]);
                            }
                        }
                    }
                }
            }
            WriteStreamToFile(newInstanceBstkFile, vBoxConfigClonedDefaultInstance);
        }

        /// <summary>
        /// For the Data.vdi and SDCard.vdi entries, each child whose Location lacks "_fd" gets its
        /// file copied to "&lt;name&gt;_0" with the same extension. Its children are then renamed
        /// recursively from id 1. File paths are resolved against mNewDefaultVmDir, not newDir. The
        /// method always returns 0, and failures surface only as exceptions.
        /// </summary>
        public int MakingNewBstkTreeStructure(string newDir, string vmName)
        {
            Logger.Info("In MakingNewBstkTreeStructure");
            string newVmBstkFile = Path.Combine(newDir, vmName + ".bstk");
            InstallerUtils.VirtualBox vBoxConfig = GetVirtualBoxSerialisedObject(newVmBstkFile);
            List<HardDisk> hardDisksReg = vBoxConfig.Machine.MediaRegistry.HardDisks.HardDisk;
            for (int i = 0; i < hardDisksReg.Count; i++)
            {
                if (hardDisksReg[i].Location == "Data.vdi" || hardDisksReg[i].Location == "SDCard.vdi")
                {
                    for (int j = 0; j < hardDisksReg[i].HardDisk1.Count; j++)
                    {
                        if (!hardDisksReg[i].HardDisk1[j].Location.Contains("_fd"))
                        {
                            HardDisk hardDisk1 = hardDisksReg[i].HardDisk1[j];
                            // Example: parent Location "Data.vdi" with defaultSnapshotCreated
                            // false and id 0 copies the child's file to Data_0.vdi in the new
                            // Android folder.
                            ChangeSnapshotsFileName(ref hardDisk1, false, hardDisksReg[i].Location, 0);
                            // Writing the copy back into the list keeps the new Location whether
                            // HardDisk is a class or a struct.
                            hardDisksReg[i].HardDisk1[j] = hardDisk1;
                            List<HardDisk> updatedHardDisks = hardDisksReg[i].HardDisk1[j].HardDisk1;
                            Logger.Info("Starting to Rename Files And Location For ClonedInstance ");
                            // Children start at id 1, with the "_0" infix flag set.
                            RenameFilesAndLocationForClonedInstance(ref updatedHardDisks, 1, true, hardDisksReg[i].Location);
                            hardDisksReg[i].HardDisk1[j].HardDisk1 = updatedHardDisks;
                        }
                    }
                }
            }
            string newAndroidBstkFile = Path.Combine(newDir, vmName + ".bstk");
            WriteStreamToFile(newAndroidBstkFile, vBoxConfig);
            return 0;


        }

        /// <summary>
        /// Works depth-first. The first pass recurses into the children of every entry whose
        /// Location contains "Snapshots", with id + 1. The second pass handles this level. An entry
        /// whose Location contains fileName goes through ChangeFileName, and a Snapshots entry is
        /// copied under a numbered name. An empty list does nothing.
        /// </summary>
        private void RenameFilesAndLocationForClonedInstance(ref List<HardDisk> hardDiskInternalList, int id,
                                                            bool defaultSnapshotCreated,
                                                            string fileName)
        {
            Logger.Info("In RenameFilesAndLocationForClonedInstance ");
            if (hardDiskInternalList.Count != 0)
            {
                for (int i = 0; i < hardDiskInternalList.Count; i++)
                {
                    if (hardDiskInternalList[i].Location.Contains("Snapshots"))
                    {
                        List<HardDisk> harddiskInternal;
                        harddiskInternal = hardDiskInternalList[i].HardDisk1;
                        RenameFilesAndLocationForClonedInstance(ref  harddiskInternal, id + 1, true, fileName);

                    }
                }
                for (int i = 0; i < hardDiskInternalList.Count; i++)
                {
                    // The fileName test comes first, so an entry matching both it and "Snapshots"
                    // is only renamed.
                    if (hardDiskInternalList[i].Location.Contains(fileName))
                    {
                        HardDisk hardDisk = hardDiskInternalList[i];
                        ChangeFileName(ref hardDisk);
                    }
                    else if (hardDiskInternalList[i].Location.Contains("Snapshots"))
                    {
                        HardDisk hardDisk = hardDiskInternalList[i];
                        // Example: fileName "Data.vdi" at id 2 with the flag set gives
                        // Data_0_2.vdi.
                        ChangeSnapshotsFileName(ref hardDisk, defaultSnapshotCreated, fileName, id);
                    }

                }
            }
        }

        /// <summary>
        /// Moves the file to the path built by GetNewFileName and then updates Location. Any
        /// exception is logged and swallowed, and Location then keeps its old value.
        /// </summary>
        private void ChangeFileName(ref HardDisk hardDisk)
        {
            try
            {
                string vmPath;
                string fileName;
                GetNewFileName(hardDisk, out vmPath, out fileName);
                File.Move(hardDisk.Location, Path.Combine(vmPath, fileName));
                hardDisk.Location = Path.Combine(vmPath, fileName);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in changing name " + ex.ToString());
            }

        }

        private void GetNewFileName(HardDisk hardDisk, out string vmPath, out string newfileName)
        {
            newfileName = vmPath = "";
        }

        /// <summary>
        /// The source path is Location combined with mNewDefaultVmDir. For a relative Location such
        /// as "Snapshots\x.vdi", that is the folder CopySnapshotFiles filled; an absolute Location
        /// is used as is. The file is copied, not moved, so the original stays.
        /// </summary>
        private void ChangeSnapshotsFileName(ref HardDisk hardDisk, bool defaultSnapshotCreated, string fileName, int id)
        {
            string oldFilepath = Path.Combine(mNewDefaultVmDir, hardDisk.Location);
            string newfilePath;
            if (!defaultSnapshotCreated)
            {
                // Example: fileName "SDCard.vdi", id 1, flag false gives SDCard_1.vdi.
                newfilePath = Path.Combine(mNewDefaultVmDir,
                                         Path.GetFileNameWithoutExtension(fileName) + "_" + id +
                                         Path.GetExtension(fileName));
            }
            else
            {
                newfilePath = Path.Combine(mNewDefaultVmDir,
                                         Path.GetFileNameWithoutExtension(fileName) + "_0" + "_" + id +
                                         Path.GetExtension(fileName));
            }
            // Location changes before the copy, so if File.Copy throws the object already points
            // at the new path. File.Copy does not overwrite, so an existing target throws, and the
            // exception reaches HandleUpgrade, which returns false.
            hardDisk.Location = newfilePath;
            File.Copy(oldFilepath, newfilePath);

        }

        /// <summary>
        /// Under Data.vdi and SDCard.vdi, each child whose Location contains "_fd" is removed. Its
        /// own children are first re-parented onto the top-level disk with the external tool,
        /// renamed and appended directly under that top-level entry. The updated tree is written
        /// back to the same .bstk.
        /// </summary>
        public void RemoveFdAttachments(string newDir, string vmName)
        {
            Logger.Info("In Removing factory disk");
            string newVmBstkFile = Path.Combine(newDir, vmName + ".bstk");
            InstallerUtils.VirtualBox vBoxConfig = GetVirtualBoxSerialisedObject(newVmBstkFile);
            List<HardDisk> hardDisksReg = vBoxConfig.Machine.MediaRegistry.HardDisks.HardDisk;
            for (int i = 0; i < hardDisksReg.Count; i++)
            {
                if (hardDisksReg[i].Location == "Data.vdi" || hardDisksReg[i].Location == "SDCard.vdi")
                {
                    for (int j = 0; j < hardDisksReg[i].HardDisk1.Count; j++)
                    {
                        if (hardDisksReg[i].HardDisk1[j].Location.Contains("_fd"))
                        {
                            List<HardDisk> hardDisks = hardDisksReg[i].HardDisk1[j].HardDisk1;
                            for (int k = 0; k < hardDisks.Count; k++)
                            {
                                // Needs mInstallerProperties, so HandleUpgrade must have run
                                // first.
                                string path = Path.Combine(mInstallerProperties.InstallDir, "BstkVMMgr.exe");
                                string parameter = @"internalcommands sethdparentuuid " + hardDisks[k].Location + " " +
                                                   hardDisksReg[i].Uuid;
                                Utils.RunCmd(path, parameter, null);
                                //fd attachmnet removed
                                HardDisk hardDisk = hardDisks[k];
                                ChangeFileName(ref hardDisk);
                                // Appended to the list the j loop is walking, so the moved
                                // children are visited later in this same loop.
                                hardDisksReg[i].HardDisk1.Add(hardDisk);
                            }
                            // Runs after all its children are re-parented and appended, so nothing
                            // is lost from the tree.
                            hardDisksReg[i].HardDisk1.Remove(hardDisksReg[i].HardDisk1[j]);

                        }
                    }
                }
            }
            string newAndroidBstkFile = Path.Combine(newDir, vmName + ".bstk");
            WriteStreamToFile(newAndroidBstkFile, vBoxConfig);

        }

        /// <summary>
        /// Copies top-level files only and overwrites existing ones. A missing source folder is
        /// logged and skipped without error.
        /// </summary>
        private static void CopySnapshotFiles(string srcPath, string destPath)
        {
            Logger.Info("Copying Snapshots files from src: {0} to dst: {1}", srcPath, destPath);
            if (Directory.Exists(srcPath))
            {
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }
                string[] snapshotFiles = Directory.GetFiles(srcPath);
                foreach (string diskFile in snapshotFiles)
                {
                    Logger.Info("Copying file: " + diskFile);
                    File.Copy(diskFile, Path.Combine(destPath, Path.GetFileName(diskFile)), true);
                }
            }
        }

        /// <summary>
        /// The target folder is created only for non-default VMs, so for "Android" it must already
        /// exist or File.Copy throws. The skipped names are exact and case-sensitive.
        /// </summary>
        private static void CopyAllFilesForUpgradeWithoutFd(string srcPath, string destPath, string vmName)
        {
            Logger.Info("Copying All Files For Upgrade Without Factory Disk ");
            if (!Directory.Exists(destPath) && vmName != "Android")
            {
                Directory.CreateDirectory(destPath);
            }
            string[] vmFiles = Directory.GetFiles(srcPath);
            foreach (string diskFile in vmFiles)
            {
                string fileName = Path.GetFileName(diskFile);
                if (fileName == "fastboot.vdi" || fileName == "Root.vdi" || fileName == "Prebundled.vdi")
                {
                    continue;
                }
                if (File.Exists(Path.Combine(destPath, fileName)))
                {
                    File.Delete(Path.Combine(destPath, fileName));
                }

                File.Copy(diskFile, Path.Combine(destPath, Path.GetFileName(diskFile)), true);

            }
        }

        /// <summary>
        /// Directory.Delete here is non-recursive, so any subfolder left under path makes it throw.
        /// </summary>
        private static void RemoveAllFiles(string path)
        {
            // Removing existing snapshot path files if exists( not move as upgrade will create it again)
            if (Directory.Exists(path))
            {
                string[] diskFiles = Directory.GetFiles(path);
                foreach (string diskFile in diskFiles)
                {
                    File.Delete(diskFile);
                }
                Directory.Delete(path);
            }
        }

        /// <summary>
        /// Installs the template manager file through BrilalixServices, throwing if that fails,
        /// then adds one machine entry per non-default VM. Each entry takes the Uuid from the
        /// backup .bstk, preferring "vm\vm.bstk" and falling back to "vm\Android.bstk". Its Src
        /// always points at "vm\vm.bstk" under the new dataDir.
        /// </summary>
        private void CreateVBoxManagerFile(string backupDataDir, string dataDir)
        {
            Logger.Info("In CreateVBoxManagerFile");
            string newVmManagerFile = Path.Combine(dataDir, @"Manager\BstkGlobal.xml");

            BrilalixServices brilalixServices = new BrilalixServices(mInstallerProperties);
            if (!brilalixServices.InstallVirtualBoxConfig(dataDir))
            {
                throw new Exception("Could not copy bstkglobal.xml.in into bstkglobal.xml file while upgrading...bstkglobal path : " + newVmManagerFile);
            }

            VirtualBox vmManagerXmlConfig = GetVBoxManagerSerializedObject(newVmManagerFile);
            List<MachineEntry> machineEntriesNew = vmManagerXmlConfig.Global.MachineRegistry.MachineEntry;

            string[] vmList = RegistryManager.Instance.VmList;

            foreach (string vm in vmList)
            {
                Logger.Info("Making vm entry in Manager file for vm name : " + vm);
                if (!vm.Equals("Android", StringComparison.InvariantCultureIgnoreCase))
                {
                    string oldBstk = Path.Combine(vm, "Android.bstk");
                    string newBstk = Path.Combine(vm, vm + ".bstk");

                    string oldVmBstkFile = Path.Combine(backupDataDir, newBstk);
                    if (!File.Exists(oldVmBstkFile))
                    {
                        oldVmBstkFile = Path.Combine(backupDataDir, oldBstk);
                    }
                    Logger.Info("Old bstk file path : " + oldVmBstkFile);
                    InstallerUtils.VirtualBox oldvBoxConfig = GetVirtualBoxSerialisedObject(oldVmBstkFile);
                    MachineEntry oldMachineEntry = new MachineEntry();
                    oldMachineEntry.Uuid = oldvBoxConfig.Machine.Uuid;
                    oldMachineEntry.Src = Path.Combine(dataDir, newBstk);

                    // Entries are added to the template's list, so an entry already in the
                    // template is not replaced but added to.
                    vmManagerXmlConfig.Global.MachineRegistry.MachineEntry.Add(oldMachineEntry);

                }
            }
            
            WriteToVMManagerFile(newVmManagerFile, vmManagerXmlConfig);
        }

        /// <summary>
        /// Rewrites the file in place with the same text as UTF-16 with a byte order mark.
        /// ReadAllText first detects the current encoding from any byte order mark.
        /// </summary>
        private void SaveFileInUnicode(string filePath)
        {
            string fileContents = File.ReadAllText(filePath);

            using (StreamWriter sr = new StreamWriter(filePath, false, Encoding.Unicode))
            {
                sr.Write(fileContents);
                sr.Flush();
                sr.Close();
            }
        }


        /// <summary>
        /// Reading also rewrites the file, backup files included. If the re-save fails, this is
        /// logged and the file is read as it is. A missing file still makes OpenRead throw. The
        /// result is the per-VM .bstk model, not the manager-file model.
        /// </summary>
        public InstallerUtils.VirtualBox GetVirtualBoxSerialisedObject(string filePath)
        {
            // Save the files in unicode encoding before we read
            try
            {
                SaveFileInUnicode(filePath);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to save file in unicode encoding... Err : " + e.ToString());
            }

            FileStream fileStreamRead = File.OpenRead(filePath);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(InstallerUtils.VirtualBox));
            InstallerUtils.VirtualBox vBoxConfig = (InstallerUtils.VirtualBox)xmlSerializer.Deserialize(fileStreamRead);
            fileStreamRead.Close();
            return vBoxConfig;

        }

        /// <summary>
        /// Same steps as GetVirtualBoxSerialisedObject, but it deserializes into the manager-file
        /// VirtualBox class below, whose root holds Global rather than Machine.
        /// </summary>
        public VirtualBox GetVBoxManagerSerializedObject(string filePath)
        {
            // Save the file in unicode encoding before we read
            try
            {
                SaveFileInUnicode(filePath);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to save file in unicode encoding... Err : " + e.ToString());
            }

            FileStream fileStreamRead = File.OpenRead(filePath);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(VirtualBox));
            VirtualBox vmManagerXmlConfig = (VirtualBox)xmlSerializer.Deserialize(fileStreamRead);
            fileStreamRead.Close();
            return vmManagerXmlConfig;

        }

        /// <summary>
        /// Serializes to a string first, so a serialization error throws before the existing file
        /// is deleted. The StringWriter makes the XML declaration read utf-16, which matches the
        /// Encoding.Unicode writer.
        /// </summary>
        public void WriteStreamToFile(string newAndroidBstkFile, InstallerUtils.VirtualBox vBoxConfigNew)
        {
            StringWriter outStreamWrite = new StringWriter();
            XmlSerializer xmlSerializerWrite = new XmlSerializer(vBoxConfigNew.GetType());
            xmlSerializerWrite.Serialize(outStreamWrite, vBoxConfigNew);
            if (File.Exists(newAndroidBstkFile))
            {
                File.Delete(newAndroidBstkFile);
            }

            using (StreamWriter sr = new StreamWriter(newAndroidBstkFile, false, Encoding.Unicode))
            {
                sr.Write(outStreamWrite.ToString());
                sr.Flush();
            }

        }

        /// <summary>
        /// Same delete-and-write steps as WriteStreamToFile, for the manager-file model.
        /// </summary>
        private void WriteToVMManagerFile(string newBstkGlobalFile, VirtualBox vmManagerXmlConfig)
        {
            StringWriter outStreamWrite = new StringWriter();
            XmlSerializer xmlSerializerWrite = new XmlSerializer(vmManagerXmlConfig.GetType());
            xmlSerializerWrite.Serialize(outStreamWrite, vmManagerXmlConfig);
            if (File.Exists(newBstkGlobalFile))
            {
                File.Delete(newBstkGlobalFile);
            }
            using (StreamWriter sr = new StreamWriter(newBstkGlobalFile, false, Encoding.Unicode))
            {
                sr.Write(outStreamWrite.ToString());
                sr.Flush();
            }
        }
    }

    /// <summary>
    /// Root model for the global manager XML. The element name and namespace must match the file's
    /// root, or Deserialize throws. Version and the other attributes are carried through a
    /// read-and-write round trip.
    /// </summary>
    [XmlRoot(ElementName = "VirtualBox", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class VirtualBox
    {
        [XmlElement(ElementName = "Global", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public Global Global { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }
    }
}
