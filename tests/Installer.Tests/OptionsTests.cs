/*
 * Runs the full installer through InstallerRun with different command lines and files and checks
 * the registry values, shortcuts and processes that result. Positional arguments give the title
 * and the two server ports, followed by switches; a test may also write an Oem.cfg into the data
 * dir or remove the GL probes before running. Exit codes are compared through & 0xFF because the
 * child's exit status comes back as its low byte only.
 */
using System.IO;
using BrilaLix.hyperDroid.InstallerUtils;
using Xunit;

namespace Installer.Tests
{
    public class OptionsTests
    {
        private const string Config = @"Software\BrilaLix\Guests\Android\Config";

        [Fact]
        public void TitlePortsAndCampaignLandInRegistryAndTheAppPlayerStarts()
        {
            using (var run = new InstallerRun())
            {
                // Arguments are title, frontend port, agent port, then switches; "/in:" carries
                // the campaign name, stored without its prefix.
                Assert.Equal(0, run.Run("MyTitle", "4600", "5600", "/in:spring"));

                Assert.Equal("MyTitle", run.Hklm(Config, "Title"));
                Assert.Equal("4600", run.Hklm(Config, "FrontendServerPort"));
                Assert.Equal("5600", run.Hklm(Config, "AgentServerPort"));
                Assert.Equal("spring", run.Hklm(@"Software\BrilaLix", "CampaignName"));
                Assert.True(InstallerRun.IsRunning(Path.Combine(run.InstallDir, "BrilaLix.exe")));
            }
        }

        [Fact]
        public void SilentInstallStartsNoAppPlayer()
        {
            using (var run = new InstallerRun())
            {
                // "/s" installs silently, so no app player is started afterwards.
                Assert.Equal(0, run.Run("MyTitle", "4600", "5600", "/s"));

                Assert.False(InstallerRun.IsRunning(Path.Combine(run.InstallDir, "BrilaLix.exe")));
            }
            using (var run = new InstallerRun())
            {
                // With only "/s", no ports are given and the frontend port falls back to 4591.
                Assert.Equal(0, run.Run("/s"));

                Assert.Equal("4591", run.Hklm(Config, "FrontendServerPort"));
                Assert.False(InstallerRun.IsRunning(Path.Combine(run.InstallDir, "BrilaLix.exe")));
            }
        }

        [Fact]
        public void InstallLeavesShortcutsAndApkHandler()
        {
            using (var run = new InstallerRun())
            {
                Assert.Equal(0, run.Run("MyTitle", "4600", "5600", "/s"));

                string runApp = Path.Combine(run.InstallDir, "BrilaLixHD-RunApp.exe");
                // The .lnk files are read as plain text; each must contain the RunApp executable's
                // full path.
                Assert.Contains(runApp, File.ReadAllText(Path.Combine(run.Home, "Public", "Desktop", "BrilaLix.lnk")));
                Assert.Contains(runApp, File.ReadAllText(Path.Combine(run.Home, "Public", "Start Menu", "BrilaLix.lnk")));
                Assert.Contains("BrilaLixHD-ApkHandler.exe", run.Value("ClassesRoot", @"BrilaLix.Apk\Shell\open\command", ""));
            }
        }

        [Fact]
        public void ClientStartedInstallSkipsTheGlCheck()
        {
            using (var run = new InstallerRun())
            {
                run.RemoveGlProbes();

                // With the GL probes gone a plain run fails, as FailingChecksStopTheInstall shows;
                // "/c" must still exit with 0.
                Assert.Equal(0, run.Run("MyTitle", "4600", "5600", "/s", "/c"));
            }
        }

        [Fact]
        public void OemSettingsTurnOffUninstallEntryAndAgentAutorun()
        {
            using (var run = new InstallerRun())
            {
                // Oem.cfg holds key=value lines; both flags set to false drop the uninstall entry
                // and the Agent autorun value while the install itself still completes.
                File.WriteAllText(Path.Combine(run.DataDir, "Oem.cfg"), "IsCreateControlPanelUninstallEntry=false\nIsKeepAgentAlive=false\n");

                Assert.Equal(0, run.Run("MyTitle", "4600", "5600", "/s"));

                Assert.Null(run.Hklm(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix"));
                Assert.Null(run.Value("CurrentUser", @"Software\Microsoft\Windows\CurrentVersion\Run", "BrilaLix Agent"));
                Assert.NotNull(run.Hklm(@"Software\BrilaLix", "Version"));
            }
            using (var run = new InstallerRun())
            {
                File.WriteAllText(Path.Combine(run.DataDir, "Oem.cfg"), "IsInstallationForBGP=true\n");
                string engine = Path.Combine(run.Root, "Engine"), data = Path.Combine(run.Root, "Data");

                // With IsInstallationForBGP, the fourth and fifth arguments are the engine and
                // data dirs, saved in the registry with a trailing backslash.
                Assert.Equal(0, run.Run("MyTitle", "4600", "5600", engine, data, "/s"));

                Assert.Equal(engine + "\\", run.Hklm(@"Software\BrilaLix", "InstallDir"));
                Assert.Equal(data + "\\", run.Hklm(@"Software\BrilaLix", "DataDir"));
                Assert.True(File.Exists(Path.Combine(data, "Android", "Android.bstk")));
            }
        }

        [Fact]
        public void FailingChecksStopTheInstall()
        {
            using (var run = new InstallerRun())
            {
                run.RemoveGlProbes();
                // A failed GL check exits before any product key is written.
                Assert.Equal((int)ErrorCodes.HD_INST_ERR_CODE_UNSUPPORTED_GL & 0xFF, run.Run());
                Assert.Null(run.Hklm(@"Software\BrilaLix"));
            }
            using (var run = new InstallerRun())
            {
                // A DeleteFlag on the driver's service key makes the install stop before the
                // Version value is set.
                run.SetHklm(@"SYSTEM\CurrentControlSet\Services\BrilaLixDrv", "DeleteFlag", 1);
                Assert.Equal((int)InstallerCodes.Installer_ServiceStillHasDeleteFlag & 0xFF, run.Run());
                Assert.Null(run.Hklm(@"Software\BrilaLix", "Version"));
            }
        }
    }
}
