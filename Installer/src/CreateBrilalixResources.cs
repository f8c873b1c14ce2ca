using System;
using System.IO;
using System.Windows.Forms;
using BrilaLix.hyperDroid.InstallerUtils;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.Installer
{
    /// <summary>
    /// Class to create Desktop and Start Menu Shortcuts and delete obsolete BrilaLix App Shortcuts
    /// </summary>
    class CreateBrilalixResources
    {
        private const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;
        private const int CSIDL_COMMON_STARTMENU = 0x0016;

        /// <summary>
        /// Creates the desktop and start menu shortcuts for Game Manager
        /// </summary>
        /// <param name="gameManagerDir"></param>
        internal void CreateGameManagerShortcutsAndIcons(string gameManagerDir)
        {
            try
            {
                // get the path for the BrilaLix application icon
                string iconFileName = Path.Combine(gameManagerDir, "BrilaLix.ico");
                // get the path for the BrilaLix application
                string exeFileName = Path.Combine(gameManagerDir, "BrilaLix.exe");

                // get the full path for the shortcut. The file will be added to the all users desktop.
                string desktopShortcutFileName = Oem.Instance.DesktopShortcutFileName;

                string commonDesktopPath = InstallerUtils.InstallerUtils.GetFolderPath(
                    CSIDL_COMMON_DESKTOPDIRECTORY);

                string generatedShortcutPath = Path.Combine(commonDesktopPath, desktopShortcutFileName);
                if (InstallerUtils.InstallerUtils.CreateShorcut(exeFileName, generatedShortcutPath,
                         iconFileName))
                {
                    InstallerUtils.InstallerUtils.CreateStartMenuShortcut(
                        generatedShortcutPath);
                }
            }
            catch (Exception e)
            {
                Logger.Error("got exception in creating gamemanager shortcuts, ignoring the errors err:{0}",
                    e.ToString());
            }
        }

        /// <summary>
        /// Creates the desktop and start menu shortcuts
        /// </summary>
        /// <param name="installDir">The BrilaLix installation directory.</param>
        internal void CreateResources(string installDir, string dataDir)
        {
            Logger.Info("CreateResources start");

            #region DeleteDesktopShortcuts

            System.ComponentModel.BindingList<string> shortcutsTobeDeleted = Oem.Instance.DeleteDesktopShortcutFileNames;
            if (shortcutsTobeDeleted.Count > 0)
            {
                foreach (String fileName in shortcutsTobeDeleted)
                {
                    Logger.Info("Deleting shortcut: " + fileName);
                    InstallerUtils.InstallerUtils.DeleteStartLauncherShortcut(fileName);
                    InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(fileName);
                }
            }


            // Delete HD-Start shortcut from Start Menu
            try
            {
                Logger.Info("Deleting HD-StartLauncer shortcut from Start Menu");
                InstallerUtils.InstallerUtils.DeleteStartMenuShortcut("Start BrilaLix.lnk");
                InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(@"Programs\BrilaLix\Start BrilaLix.lnk");
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete hd start launcher shortcut...Err : " + e.ToString());
            }

            #endregion


            #region CreateNonGmShortcuts etc
            // get the non-gm shortcut and create the desktop and start menu shortcuts
            Logger.Info("Creating shortcuts for non GM installation");
            string desktopShortcutFileName = Oem.Instance.DesktopShortcutFileName;
            if (!string.IsNullOrEmpty(desktopShortcutFileName))
            {
                // get the common desktop and put our generated shortcut on it
                // this will ensure that it is created for all users
                string commonDesktopPath = InstallerUtils.InstallerUtils.GetFolderPath(
                    CSIDL_COMMON_DESKTOPDIRECTORY);

                string generatedShortcutPath = Path.Combine(commonDesktopPath, desktopShortcutFileName);

                // set the icon for the shortcut.
                string logoIconFile = installDir + "\\ProductLogo.ico";

                // get the path for the BrilaLix application
                string exeFileName = Path.Combine(installDir, Strings.EMUALTOR_NAME + "HD-RunApp.exe");

                // create the desktop shortcut
                if (InstallerUtils.InstallerUtils.CreateShorcut(exeFileName, generatedShortcutPath,
                         logoIconFile))
                {
                    Logger.Info("the desktop shortcut created successfully, Now trying to create the start menu shortcut");
                    InstallerUtils.InstallerUtils.CreateStartMenuShortcut(
                        generatedShortcutPath);
                }
            }
            #endregion
        }
    }
}
