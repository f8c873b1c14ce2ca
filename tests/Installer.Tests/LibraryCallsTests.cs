/*
 * Runs the library's entry points in-process against a copy of the installed payload in a unique
 * temp root. The constructor copies the payload, generates the Android VM settings, opens the log
 * and points the RegistryManager singleton at the copy. Each test then drives one call, such as
 * quitting processes, updating memory, installing a service, collecting diagnostics, importing
 * registry files, moving folders or posting stats, and checks the files, registry or processes it
 * leaves behind. Dispose kills every process started under the root, then removes the registry
 * keys and the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// The library's calls that other programs of the product make, run in this process against
    /// an installed copy of the payload, with the stand-in tools of out/tools on PATH.
    /// </summary>
    public class LibraryCallsTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps the payload copy, log and launched processes of one
        /// test apart from any other.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid().ToString("N"));
        private string InstallDir { get { return Path.Combine(mRoot, "ProgramFiles"); } }
        private string DataDir { get { return Path.Combine(mRoot, "ProgramData"); } }

        public LibraryCallsTests()
        {
            // Prepends out/tools with the POSIX ':' separator, so programs the library starts by
            // name resolve there before any system copy.
            Environment.SetEnvironmentVariable("PATH", VmConfigTests.RepoFile("out/tools") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(mRoot);
            InstallerRun.CopyTree(VmConfigTests.RepoFile("out/ProgramFiles"), InstallDir);
            VmConfigTests.MakeAndroidBstk(InstallDir, DataDir, false);
            Logger.InitLogAtPath(Path.Combine(mRoot, "Installer.log"), "Test", false);
            // The registry paths are stored with a trailing backslash, matching the form the
            // installer itself writes. ReInit comes last so it reads the values just set.
            RegistryManager.Instance.InstallDir = InstallDir + "\\";
            RegistryManager.Instance.DataDir = DataDir + "\\";
            RegistryManager.Instance.VmList = new[] { "Android" };
            RegistryManager.Instance.ReInit(null);
        }

        public void Dispose()
        {
            // pkill -f matches whole command lines, so it ends every process started from a path
            // under the temp root. It runs before the directory delete, which could otherwise fail
            // on files still held by those processes.
            Process.Start("pkill", "-f \"" + mRoot + "\"").WaitForExit();
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLix", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + Strings.BstLogRotatorServiceName, false);
            Directory.Delete(mRoot, true);
        }

        [Fact]
        public void QuitStopsTheAppPlayerAndTheComServerOfTheInstallDir()
        {
            string comServer = Path.Combine(InstallDir, "BrilaLixBstkSVC.exe");
            string otherComServer = Path.Combine(mRoot, "Other", "BrilaLixBstkSVC.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(otherComServer));
            // Two identical COM server copies, one inside and one outside the install dir, let the
            // test show that KillComServer picks processes by install path rather than by
            // executable name.
            File.Copy(Path.Combine(InstallDir, "amd64", "BstkSVC.exe"), comServer, true);
            File.Copy(comServer, otherComServer);
            // Copied files lose the execute bit here, so chmod is needed before Process.Start can
            // run them.
            Process.Start("chmod", "+x \"" + comServer + "\" \"" + otherComServer + "\"").WaitForExit();
            Process.Start(new ProcessStartInfo(comServer) { UseShellExecute = false });
            Process.Start(new ProcessStartInfo(otherComServer) { UseShellExecute = false });
            InstallerUtils.LaunchAppplayer();
            string appPlayer = Path.Combine(InstallDir, "BrilaLix.exe");
            // Both the app player started by LaunchAppplayer and the install dir's COM server must
            // be running before the quit calls are tested.
            Assert.True(InstallerRun.IsRunning(appPlayer) && InstallerRun.IsRunning(comServer));

            // DumpProcessList writes each process's path and owner to the log; the test expects
            // the COM server's path and the current user name after a backslash.
            InstallerUtils.DumpProcessList();
            string log = File.ReadAllText(Path.Combine(mRoot, "Installer.log"));
            Assert.Contains("Path:        " + comServer, log);
            Assert.Contains("\\" + Environment.UserName, log);

            InstallerUtils.KillComServer();
            Assert.False(InstallerRun.IsRunning(comServer));
            // The COM server outside the install dir and the app player must survive
            // KillComServer.
            Assert.True(InstallerRun.IsRunning(otherComServer) && InstallerRun.IsRunning(appPlayer));

            InstallerUtils.QuitBrilalixHard();
            Assert.False(InstallerRun.IsRunning(appPlayer));
        }

        [Fact]
        public void UninstallerDataManagerAndLogRotatorServiceRunFromTheInstallDir()
        {
            // Setting Memory on the in-memory VM key is enough; UpdateMemory carries it into the
            // RAMSize attribute of Android.bstk.
            RegistryManager.Instance.mVmKeys["Android"].Memory = 1536;
            InstallerUtils.UpdateMemory();
            XNamespace ns = "http://www.innotek.de/VirtualBox-settings";
            Assert.Equal("1536", XDocument.Load(Path.Combine(DataDir, "Android", "Android.bstk")).Descendants(ns + "Memory").Single().Attribute("RAMSize").Value);

            // InstallLogRotatorService returns false when given the data dir and true for the
            // install dir, after which the service's ImagePath names HD-LogRotatorService.exe in
            // that dir.
            Assert.False(InstallerUtils.InstallLogRotatorService(DataDir));
            Assert.True(InstallerUtils.InstallLogRotatorService(InstallDir));
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Strings.BstLogRotatorServiceName))
            {
                Assert.Equal(Path.Combine(InstallDir, "HD-LogRotatorService.exe"), service.GetValue("ImagePath"));
            }

            // UninstallPreviousVersion reports success and deletes the product's key under
            // HKLM\Software.
            Assert.True(InstallerUtils.UninstallPreviousVersion());
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\BrilaLix"));
        }

        [Fact]
        public void CollectGuestAndHostInfoZipsTheRegistryListingsBstkAndLog()
        {
            var props = new InstallerProperties { LogFilePath = Path.Combine(mRoot, "Installer.log") };

            // The "error" argument becomes the suffix of each listing in the zip, for example
            // InstallDirList_error.txt; the log, though, is stored as engineinstaller.log.
            string zip = InstallationalStats.CollectGuestAndHostInfo(props, "error", true);

            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // Reads one zip entry as text; GetEntry returns null for a missing name, so a
                // missing listing fails the test with an exception.
                Func<string, string> entry = name => new StreamReader(archive.GetEntry(name).Open()).ReadToEnd();
                Assert.Contains("\"InstallDir\"", entry("HKLMBrilaLix_error.txt"));
                Assert.Contains("BrilaLix.exe", entry("InstallDirList_error.txt"));
                Assert.Contains("Android.bstk", entry("DataDirList_error.txt"));
                Assert.Contains("<VirtualBox", entry("Android_error.bstk"));
                Assert.Contains("CreateZipFile start", entry("engineinstaller.log"));
            }
        }

        [Fact]
        public void ImportRegistriesRestoresAnExportedKeyWithItsValueKinds()
        {
            string regFile = Path.Combine(mRoot, "Imported.reg");
            // One value of each kind (string, DWord, MultiString, ExpandString) is written and
            // exported, then the key is deleted so ImportRegistries has to rebuild it from the
            // file alone.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\BrilaLix\Imported"))
            {
                key.SetValue("Answer", "forty-two");
                key.SetValue("Count", 42);
                key.SetValue("Names", new[] { "Android", "Android_1" });
                key.SetValue("Path", @"%ProgramData%\BrilaLix", RegistryValueKind.ExpandString);
                key.Flush();
            }
            // RunCmd returns reg.exe's exit code, and 0 means the export was written.
            Assert.Equal(0, Utils.RunCmd("reg.exe", @"EXPORT HKLM\Software\BrilaLix\Imported """ + regFile + "\""));
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLix\Imported");

            InstallerUtils.ImportRegistries(regFile);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\BrilaLix\Imported"))
            {
                Assert.Equal("forty-two", key.GetValue("Answer"));
                // The integer 42 must come back as a DWord, not as a string.
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Count"));
                Assert.Equal(42, key.GetValue("Count"));
                Assert.Equal(new[] { "Android", "Android_1" }, key.GetValue("Names"));
                Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Path"));
                // DoNotExpandEnvironmentNames returns the raw %ProgramData% text, proving the
                // value kept its ExpandString form.
                Assert.Equal(@"%ProgramData%\BrilaLix", key.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            }
        }

        [Fact]
        public void CopyDirMovesFoldersNestedAtAnyDepth()
        {
            string src = Path.Combine(mRoot, "Src"), dst = Path.Combine(mRoot, "Dst");
            Directory.CreateDirectory(Path.Combine(src, "a", "b"));
            File.WriteAllText(Path.Combine(src, "a", "b", "deep.txt"), "deep");

            // With the last argument true, CopyDir moves: the nested file reaches the destination
            // and the source folder no longer exists.
            Assert.True(InstallerUtils.CopyDir(src, dst, true));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(dst, "a", "b", "deep.txt")));
            Assert.False(Directory.Exists(src));
        }

        [Fact]
        public void SystemInfoStatsArePostedToTheRegistryHost()
        {
            // A random port from 18000 to 19999 makes a clash with another listener less likely.
            int port = 18000 + new Random().Next(2000);
            RegistryManager.Instance.Host = "http://127.0.0.1:" + port;
            var props = new InstallerProperties { GlRenderMode = 1, GlMode = 1, GlVendor = "Mesa", GlRenderer = "llvmpipe", GlVersion = "3.3" };
            // No listener is up yet, so this first post fails and IsSystemInfoStatsSent must stay
            // false.
            InstallerUtils.PrepareAndSendSystemInfoStats(props);
            Assert.False(props.IsSystemInfoStatsSent);

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // GetContext blocks on a worker thread for the single request; it returns the path
                // and body joined by '?' so one string holds all posted fields.
                Task<string> received = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.Close();
                    return context.Request.Url.AbsolutePath + "?" + body;
                });

                InstallerUtils.PrepareAndSendSystemInfoStats(props);

                Assert.True(received.Wait(30000));
                Assert.Contains("GlRenderer=llvmpipe", received.Result);
                Assert.Contains("BrilaLixVersion=2.53.68.8724", received.Result);
                // Expected width is the primary screen width less 57, rounded down to a multiple
                // of 16, and height is width/16*9; for a 1920 screen, 1863/16*16 = 1856 and
                // 1856/16*9 = 1044.
                int width = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width - 57) / 16 * 16;
                Assert.Contains("BrilaLixResolution=" + width + "x" + width / 16 * 9, received.Result);
                Assert.True(props.IsSystemInfoStatsSent);
            }
        }
    }
}
