/*
 * Runs the built installer once, with no arguments, from a fresh InstallerRun copy, then checks
 * what it leaves: values in the subprocess's Mono file registry (HKLM and HKCU), two generated
 * configuration files, the service executable, the netsh record and the log.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Installer.Tests
{
    public class FreshInstallTests
    {
        [Fact]
        public void FreshInstallRegistersTheFilesBesideTheInstaller()
        {
            using (var run = new InstallerRun())
            {
                // The 0 compared here is the exit code after RunFrom masks it to its low 8 bits.
                Assert.Equal(0, run.Run());

                // Hklm reads the values.xml files in this run's own registry folder; the directory
                // values are expected to end in a backslash.
                Assert.Equal(run.InstallDir + "\\", run.Hklm(@"Software\BrilaLix", "InstallDir"));
                Assert.Equal(run.DataDir + "\\", run.Hklm(@"Software\BrilaLix", "DataDir"));
                Assert.Equal("2.53.68.8724", run.Hklm(@"Software\BrilaLix", "Version"));
                Assert.Equal("Android", run.Hklm(@"Software\BrilaLix\Config", "VmList"));
                string guid = run.Hklm(@"Software\BrilaLix", "UserGuid");
                Assert.Contains("GUID=" + guid, run.Hklm(@"Software\BrilaLix\Guests\Android\Config", "BootParameters"));
                Assert.Equal("4591", run.Hklm(@"Software\BrilaLix\Guests\Android\Config", "FrontendServerPort"));
                Assert.Equal("960", run.Hklm(@"Software\BrilaLix\Guests\Android\FrameBuffer\0", "GuestHeight"));
                // The kernel driver's ImagePath carries the \??\ prefix, as the sc stub writes it
                // for type= kernel.
                Assert.Equal(@"\??\" + Path.Combine(run.InstallDir, "BstkDrv.sys"), run.Hklm(@"SYSTEM\CurrentControlSet\Services\BrilaLixDrv", "ImagePath"));
                Assert.NotNull(run.Hklm(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix", "UninstallString"));
                Assert.NotNull(run.Value("CurrentUser", @"Software\Microsoft\Windows\CurrentVersion\Run", "BrilaLix Agent"));

                foreach (string file in new[] { @"Manager/BstkGlobal.xml", @"Android/Android.bstk" })
                {
                    string text = File.ReadAllText(Path.Combine(run.DataDir, file));
                    Assert.DoesNotContain("@@", text);
                    // LoadXml throws on text that is not well-formed XML, which fails the test.
                    new XmlDocument().LoadXml(text);
                }
                Assert.True(File.Exists(Path.Combine(run.InstallDir, "BrilaLixBstkSVC.exe")));
                string netsh = File.ReadAllText(Path.Combine(run.Registry, "netsh.txt"));
                Assert.Contains("name=BrilaLix Service", netsh);
                Assert.Contains("url=http://*:5591/", netsh);
                Assert.Contains("Installation successfully completed", run.Log);
            }
        }
    }
}
