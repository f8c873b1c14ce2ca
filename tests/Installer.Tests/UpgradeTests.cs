/*
 * Checks upgrades from one installed build to a newer one, both through the full installer and by
 * calling the bstk merge step directly. InstallOlderVersion installs, marks the recorded version
 * as older and adds a second build so a later RunFrom takes the upgrade path. The direct test
 * builds an old and a new Android.bstk with different disk UUIDs and checks which of them survive
 * the merge, where the disk files and global settings end up, and that the merge fails once the
 * old bstk is gone.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BrilaLix.hyperDroid.Installer;
using BrilaLix.hyperDroid.InstallerUtils;
using Xunit;

namespace Installer.Tests
{
    public class UpgradeTests
    {
        private const string Config = @"Software\BrilaLix\Guests\Android\Config";
        private static readonly XNamespace Ns = "http://www.innotek.de/VirtualBox-settings";

        private static string InstallOlderVersion(InstallerRun run)
        {
            Assert.Equal(0, run.Run("T", "4591", "5591", "/s"));
            // Lowering the recorded version is what lets the added build treat this install as an
            // upgrade instead of refusing it as a repeat.
            run.SetHklm(@"Software\BrilaLix", "Version", "2.52.0.0");
            return run.AddBuild("next");
        }

        [Fact]
        public void UpgradeKeepsTheUserDataAndRemovesTheBackups()
        {
            using (var run = new InstallerRun())
            {
                string next = InstallOlderVersion(run);
                run.SetHklm(@"Software\BrilaLix\Config", "RegisteredEmail", "user@example.com");
                // The user GUID is read before the upgrade so the test can show it is kept, not
                // regenerated.
                string guid = run.Hklm(@"Software\BrilaLix", "UserGuid");
                File.WriteAllText(Path.Combine(run.DataDir, "Android", "Data.vdi"), "user data");

                Assert.Equal(0, run.RunFrom(next, "T", "4591", "5591", "/s"));

                Assert.Equal("2.53.68.8724", run.Hklm(@"Software\BrilaLix", "Version"));
                Assert.Equal(run.DataDir + "\\", run.Hklm(@"Software\BrilaLix", "DataDir"));
                Assert.Equal("user data", File.ReadAllText(Path.Combine(run.DataDir, "Android", "Data.vdi")));
                Assert.Equal("user@example.com", run.Hklm(@"Software\BrilaLix\Config", "RegisteredEmail"));
                Assert.Equal(guid, run.Hklm(@"Software\BrilaLix", "UserGuid"));
                Assert.False(Directory.Exists(run.DataDir + ".old") || Directory.Exists(run.InstallDir + ".old"));
                Assert.Null(run.Hklm(@"Software\BrilaLix.old"));
            }
        }

        [Fact]
        public void SameVersionIsNotInstalledAgain()
        {
            using (var run = new InstallerRun())
            {
                Assert.Equal(0, run.Run("T", "4591", "5591", "/s"));

                // Reinstalling the same build is refused with -17; as an exit status that reads
                // 239, its low byte.
                Assert.Equal(-17 & 0xFF, run.RunFrom(run.AddBuild("again"), "T", "4591", "5591", "/s"));
            }
        }

        [Fact]
        public void PartialUpgradeAttachesTheUpdateImage()
        {
            using (var run = new InstallerRun())
            {
                string next = InstallOlderVersion(run);
                // An Update.vdi in the new build's data dir makes this a partial upgrade that
                // attaches the image instead of replacing the disks.
                File.WriteAllText(Path.Combine(next, "ProgramData", "Android", "Update.vdi"), "update image");

                Assert.Equal(0, run.RunFrom(next, "T", "4591", "5591", "/s"));

                Assert.Contains("UPGRADE=/dev/sde1", run.Hklm(Config, "BootParameters"));
                Assert.EndsWith("Android/Update.vdi", run.Hklm(Config, "BlockDevice4Path"));
                XDocument bstk = XDocument.Load(Path.Combine(run.DataDir, "Android", "Android.bstk"));
                // The HardDisk entry whose location is Update.vdi gives the UUID; the Image that
                // references it must sit on port 5.
                string uuid = bstk.Descendants(Ns + "HardDisk").Single(d => (string)d.Attribute("location") == "Update.vdi").Attribute("uuid").Value;
                Assert.Equal("5", bstk.Descendants(Ns + "Image").Single(i => (string)i.Attribute("uuid") == uuid).Parent.Attribute("port").Value);
            }
        }

        [Fact]
        public void UpgradeMergesTheOldDataAndSdCardDisksIntoTheNewBstk()
        {
            string root = Path.Combine(Path.GetTempPath(), "merge-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                var props = new InstallerProperties { InstallDir = Path.Combine(root, "Engine"), DataDir = Path.Combine(root, "Data"), BackupDataDir = Path.Combine(root, "Data.old") };
                string oldBstk = VmConfigTests.MakeAndroidBstk(props.InstallDir, props.BackupDataDir, false);
                // The old bstk's second and third disk UUIDs are renamed to end in 00aa and 00bb,
                // so the merged file shows which disks came from the old install.
                File.WriteAllText(oldBstk, File.ReadAllText(oldBstk).Replace("9e3f7a210002", "0000000000aa").Replace("9e3f7a210003", "0000000000bb"));
                File.WriteAllText(Path.Combine(props.BackupDataDir, "Android", "Data.vdi"), "old data");
                Directory.CreateDirectory(Path.Combine(props.BackupDataDir, "Manager"));
                File.WriteAllText(Path.Combine(props.BackupDataDir, "Manager", "BstkGlobal.xml"), "<VirtualBox/>");
                string newBstk = VmConfigTests.MakeAndroidBstk(props.InstallDir, props.DataDir, false);
                XDocument template = XDocument.Load(newBstk);
                // Moving the last HardDisk and the last AttachedDevice one place earlier changes
                // the new bstk's order, so the checks below hold only if the merge does not match
                // disks by position.
                foreach (XElement last in new[] { template.Descendants(Ns + "HardDisk").Last(), template.Descendants(Ns + "AttachedDevice").Last() })
                {
                    XElement before = last.ElementsBeforeSelf().Last();
                    last.Remove();
                    before.AddBeforeSelf(last);
                }
                File.WriteAllText(newBstk, template.ToString());
                Directory.CreateDirectory(Path.Combine(props.DataDir, "Manager"));

                Assert.True(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(props));

                XDocument bstk = XDocument.Load(newBstk);
                // Substring(25, 12) picks the last 12-digit group of a braced GUID; for
                // {0b6a1c2e-6f1d-4c55-8d0a-9e3f7a210002} that is 9e3f7a210002.
                var ports = bstk.Descendants(Ns + "StorageController").ElementAt(1).Elements(Ns + "AttachedDevice")
                    .ToDictionary(d => d.Attribute("port").Value, d => d.Element(Ns + "Image").Attribute("uuid").Value.Substring(25, 12));
                // Ports 1 and 2 must hold the old data and SD-card disks, while ports 0 and 3 keep
                // the new bstk's disks.
                Assert.Equal(new[] { "9e3f7a210001", "0000000000aa", "0000000000bb", "9e3f7a210004" }, new[] { ports["0"], ports["1"], ports["2"], ports["3"] });
                Assert.Equal(new[] { "0000000000aa", "0000000000bb", "9e3f7a210001", "9e3f7a210004" },
                    bstk.Descendants(Ns + "HardDisk").Select(d => d.Attribute("uuid").Value.Substring(25, 12)).OrderBy(u => u));
                Assert.Equal("old data", File.ReadAllText(Path.Combine(props.DataDir, "Android", "Data.vdi")));
                // The BOM is trimmed because the copied global settings file may start with one.
                Assert.Equal("<VirtualBox/>", File.ReadAllText(Path.Combine(props.DataDir, "Manager", "BstkGlobal.xml")).Trim('\uFEFF'));

                File.Delete(Path.Combine(props.BackupDataDir, "Manager", "BstkGlobal.xml"));
                // Without an old BstkGlobal.xml, the new one is built from the .in template, which
                // here already lists a HardDisk; exactly one HardDisk must remain after the merge.
                File.WriteAllText(Path.Combine(props.DataDir, "Manager", "BstkGlobal.xml.in"), File.ReadAllText(VmConfigTests.RepoFile("stubs/payload/ProgramData/Manager/BstkGlobal.xml.in"))
                    .Replace("<HardDisks>", @"<HardDisks><HardDisk uuid=""{0b6a1c2e-6f1d-4c55-8d0a-9e3f7a210002}"" location=""@@USER_DEFINED_DIR@@Android\Data.vdi"" format=""VDI"" type=""Normal""/>"));
                Assert.True(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(props));
                Assert.Single(XDocument.Load(Path.Combine(props.DataDir, "Manager", "BstkGlobal.xml")).Descendants(Ns + "HardDisk"));

                File.Delete(oldBstk);
                // With the old bstk gone there is nothing to merge, and HandleUpgrade returns
                // false.
                Assert.False(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(props));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
