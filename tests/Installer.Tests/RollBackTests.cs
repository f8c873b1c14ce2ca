/*
 * Forces an install to fail or to roll back on request and checks that nothing new is left behind:
 * no product or driver registry keys, no install or data dirs, and on an upgrade the older
 * version's registry and user data back in place without ".old" backups.
 */
using System.IO;
using BrilaLix.hyperDroid.InstallerUtils;
using Xunit;

namespace Installer.Tests
{
    public class RollBackTests
    {
        private const string Driver = @"SYSTEM\CurrentControlSet\Services\BrilaLixDrv";

        [Fact]
        public void FreshInstallFailingInDeploymentIsRolledBack()
        {
            using (var run = new InstallerRun())
            {
                // Deleting the VM settings template makes the VM config step fail after earlier
                // steps have already run, so the rollback has real work to undo.
                File.Delete(Path.Combine(run.DataDir, "Android", "Android.bstk.in"));

                Assert.Equal((int)InstallerCodes.Installer_VmPlusConfigCreationFail & 0xFF, run.Run("T", "4591", "5591", "/s"));

                Assert.Null(run.Hklm(@"Software\BrilaLix"));
                Assert.Null(run.Hklm(Driver));
                Assert.False(Directory.Exists(run.InstallDir) || Directory.Exists(run.DataDir));
            }
        }

        [Fact]
        public void FailedUpgradeIsRestoredToTheOlderVersion()
        {
            using (var run = new InstallerRun())
            {
                Assert.Equal(0, run.Run("T", "4591", "5591", "/s"));
                // Recording an older version makes the next build's run take the upgrade path.
                run.SetHklm(@"Software\BrilaLix", "Version", "2.52.0.0");
                File.WriteAllText(Path.Combine(run.DataDir, "Android", "Data.vdi"), "user data");
                string next = run.AddBuild("next");
                File.Delete(Path.Combine(next, "ProgramData", "Android", "Android.bstk.in"));

                Assert.Equal((int)InstallerCodes.Installer_VmPlusConfigCreationFail & 0xFF, run.RunFrom(next, "T", "4591", "5591", "/s"));

                Assert.Equal("2.52.0.0", run.Hklm(@"Software\BrilaLix", "Version"));
                Assert.Null(run.Hklm(@"Software\BrilaLix.old"));
                Assert.Equal("user data", File.ReadAllText(Path.Combine(run.DataDir, "Android", "Data.vdi")));
                // The template present before the upgrade must be back, showing the data dir was
                // restored from its backup.
                Assert.True(File.Exists(Path.Combine(run.DataDir, "Android", "Android.bstk.in")));
                Assert.False(Directory.Exists(run.DataDir + ".old") || Directory.Exists(run.InstallDir + ".old"));
            }
        }

        [Fact]
        public void DummyRollBackUndoesASuccessfulInstall()
        {
            using (var run = new InstallerRun())
            {
                // "/d" completes the install and then rolls it back, exiting with the rolled-back
                // code.
                Assert.Equal((int)InstallerCodes.Installer_RolledBackOnRequest & 0xFF, run.Run("T", "4591", "5591", "/d"));

                Assert.Null(run.Hklm(@"Software\BrilaLix"));
                Assert.Null(run.Hklm(Driver));
                Assert.False(Directory.Exists(run.InstallDir) || Directory.Exists(run.DataDir));
            }
        }
    }
}
