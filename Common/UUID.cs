/*
 * Gets a user GUID that survives reinstalls, from a backup file under
 * LocalApplicationData\BrilaLix. The method reuses the file's GUID when the file can be read and
 * parsed. Otherwise it makes a new GUID and tries to store it.
 */
using System;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The user GUID that survives reinstalls: kept in LocalApplicationData\BrilaLix\UserGuid.bak,
    /// outside the install folders.
    /// </summary>
    public static class UUID
    {
        public static void GetGuidAndMakeBackup(out string guid, out bool isNew)
        {
            string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaLix");
            string backupFile = Path.Combine(backupDir, "UserGuid.bak");
            Guid kept;
            try
            {
                // Trim drops a trailing newline. Text that does not parse falls through to a new
                // GUID, which then overwrites the file.
                if (File.Exists(backupFile) && Guid.TryParse(File.ReadAllText(backupFile).Trim(), out kept))
                {
                    guid = kept.ToString();
                    isNew = false;
                    Logger.Info("Using the GUID kept in {0}", backupFile);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A read error is only logged and handled like a missing file.
                Logger.Error("Could not read {0}: {1}", backupFile, ex.Message);
            }

            guid = Guid.NewGuid().ToString();
            isNew = true;
            try
            {
                Directory.CreateDirectory(backupDir);
                // When this write fails, the new GUID is still returned with isNew true, so the
                // next call will make another GUID.
                File.WriteAllText(backupFile, guid);
                Logger.Info("Made a new GUID, kept in {0}", backupFile);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not keep the new GUID in {0}: {1}", backupFile, ex.Message);
            }
        }
    }
}
