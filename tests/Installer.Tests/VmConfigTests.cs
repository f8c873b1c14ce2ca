/*
 * Generates the Android VM settings file from the payload template and checks that it is
 * well-formed and survives being read into objects and written back. RepoFile and MakeAndroidBstk
 * serve the other test classes too: one locates repository files from the test binaries, the other
 * produces an Android.bstk in any install and data dir pair. Canonical turns an element tree into
 * a string that ignores attribute order and namespace declarations.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BrilaLix.hyperDroid.Installer;
using BrilaLix.hyperDroid.InstallerUtils;
using Xunit;

namespace Installer.Tests
{
    public class VmConfigTests : IDisposable
    {
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "vmconfig-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        internal static string RepoFile(string relative)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the folder holding the solution file; if no
            // ancestor holds it, GetDirectoryName yields null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "BrilaLix.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, relative);
        }

        internal static string MakeAndroidBstk(string installDir, string dataDir, bool isPartialUpgrade)
        {
            Directory.CreateDirectory(Path.Combine(dataDir, "Android"));
            File.Copy(RepoFile("stubs/payload/ProgramData/Android/Android.bstk.in"), Path.Combine(dataDir, "Android", "Android.bstk.in"));
            var props = new InstallerProperties { InstallDir = installDir, DataDir = dataDir, IsPartialUpgrade = isPartialUpgrade };
            // InstallVmConfig must succeed, turning the copied Android.bstk.in into Android.bstk
            // beside it.
            Assert.True(new BrilalixServices(props).InstallVmConfig(installDir, dataDir));
            return Path.Combine(dataDir, "Android", "Android.bstk");
        }

        [Fact]
        public void InstallVmConfigWritesWellFormedBstkWithEscapedPaths()
        {
            // Directory names with &, ', <, > and " check that paths are XML-escaped when put into
            // the template.
            string installDir = Path.Combine(mDir, "Tom & Jerry's <Engine>");
            string dataDir = Path.Combine(mDir, "Data & \"More\"");
            string bstk = MakeAndroidBstk(installDir, dataDir, false);

            // No "@@" may remain, so every placeholder in the template was replaced.
            Assert.DoesNotContain("@@", File.ReadAllText(bstk));
            XNamespace ns = "http://www.innotek.de/VirtualBox-settings";
            XDocument doc = XDocument.Load(bstk);
            Assert.Equal(Path.Combine(installDir, "HD-Plus-Devices.dll"), doc.Descendants(ns + "ExtraDataItem").Single().Attribute("value").Value);
            var folders = doc.Descendants(ns + "SharedFolder").ToDictionary(e => e.Attribute("name").Value, e => e.Attribute("hostPath").Value);
            Assert.Equal(Path.Combine(dataDir, @"UserData\SharedFolder\Android"), folders["BstSharedFolder"]);
            Assert.True(int.Parse(doc.Descendants(ns + "Memory").Single().Attribute("RAMSize").Value) > 0);
        }

        [Fact]
        public void BstkRoundTripThroughSettingsMappingLosesNothing()
        {
            string bstk = MakeAndroidBstk(Path.Combine(mDir, "Engine"), Path.Combine(mDir, "Data"), true);
            var upgrade = new UpgradeWithLatestBstkFileStructure();
            string copy = bstk + ".copy";
            // Reads the bstk into the settings object model and serialises it again to a second
            // file for comparison.
            upgrade.WriteStreamToFile(copy, upgrade.GetVirtualBoxSerialisedObject(bstk));

            Assert.Equal(Canonical(XDocument.Load(bstk).Root), Canonical(XDocument.Load(copy).Root));
        }

        internal static string Canonical(XElement e)
        {
            // Attributes are compared as sorted name=value pairs, so attribute order and namespace
            // declarations do not count; child order still does, and text content is not compared.
            var attributes = e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => a.Name + "=" + a.Value).OrderBy(s => s);
            return "<" + e.Name + " " + string.Join(" ", attributes) + ">" + string.Concat(e.Elements().Select(Canonical)) + "</>";
        }
    }
}
