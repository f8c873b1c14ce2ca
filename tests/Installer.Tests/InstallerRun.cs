using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Installer.Tests
{
    /// <summary>
    /// A copy of the built installer (out/) with its payload in a temporary folder, run as a
    /// subprocess the way the start command runs it, with its own HKLM, HOME and TMPDIR.
    /// </summary>
    internal sealed class InstallerRun : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));
        public string Dir { get { return Path.Combine(Root, "build"); } }
        public string Registry { get { return Path.Combine(Root, "registry"); } }
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Temp { get { return Path.Combine(Root, "tmp"); } }
        public string InstallDir { get { return Path.Combine(Dir, "ProgramFiles"); } }
        public string DataDir { get { return Path.Combine(Dir, "ProgramData"); } }

        public InstallerRun()
        {
            Directory.CreateDirectory(Root);
            CopyTree(VmConfigTests.RepoFile("out"), Dir);
            foreach (string key in new[] { @"LocalMachine/software/microsoft/windows/currentversion/uninstall", @"LocalMachine/software/classes/installer/products", @"ClassesRoot/installer/products" })
            {
                Directory.CreateDirectory(Path.Combine(Registry, key));
            }
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
        }

        internal static void CopyTree(string src, string dst)
        {
            using (Process cp = Process.Start(new ProcessStartInfo("cp", "-a \"" + src + "\" \"" + dst + "\"") { UseShellExecute = false }))
            {
                cp.WaitForExit();
            }
            if (Directory.Exists(Path.Combine(dst, "registry")))
            {
                Directory.Delete(Path.Combine(dst, "registry"), true);
            }
        }

        /// <summary>
        /// Another copy of the built installer, in Root/name.
        /// </summary>
        public string AddBuild(string name)
        {
            CopyTree(VmConfigTests.RepoFile("out"), Path.Combine(Root, name));
            return Path.Combine(Root, name);
        }

        public int Run(params string[] args)
        {
            return RunFrom(Dir, args);
        }

        /// <summary>
        /// Runs the installer of the build folder with the arguments; returns its exit code as
        /// Linux keeps it (low 8 bits).
        /// </summary>
        public int RunFrom(string build, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(build, "Installer.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = build,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Temp;
            info.EnvironmentVariables["PATH"] = Path.Combine(build, "tools") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
            {
                Assert(process.WaitForExit(180000), "the installer did not finish");
                return process.ExitCode & 0xFF;
            }
        }

        public string Log
        {
            get { return string.Concat(Directory.GetFiles(Dir, "Installer_*.log").Select(File.ReadAllText)); }
        }

        /// <summary>
        /// A value of the subprocess's HKLM (hive "LocalMachine") or HKCU ("CurrentUser"), read from
        /// the files Mono keeps them in; null where the key or value is missing.
        /// </summary>
        public string Value(string hive, string keyPath, string name)
        {
            string dir = hive == "CurrentUser" ? Path.Combine(Home, ".mono", "registry", hive) : Path.Combine(Registry, hive);
            foreach (string part in keyPath.Split('\\'))
            {
                dir = Directory.Exists(dir) ? Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase)) : null;
                if (dir == null)
                {
                    return null;
                }
            }
            string values = Path.Combine(dir, "values.xml");
            if (!File.Exists(values))
            {
                return name == null ? "" : null;
            }
            XElement value = XDocument.Load(values).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return name == null ? "" : value == null ? null : string.Join("|", value.Elements("string").Select(s => s.Value).DefaultIfEmpty(value.Value));
        }

        /// <summary>
        /// Whether a process runs the file (a stand-in script) at this path, waiting a little for
        /// one just started.
        /// </summary>
        public static bool IsRunning(string path)
        {
            for (int i = 0; i < 20; i++)
            {
                using (Process pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f \"" + path + "\"") { UseShellExecute = false }))
                {
                    pgrep.WaitForExit();
                    if (pgrep.ExitCode == 0)
                    {
                        return true;
                    }
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        public void RemoveGlProbes()
        {
            File.Delete(Path.Combine(InstallDir, "amd64", "HD-GLCheck.exe"));
            File.Delete(Path.Combine(InstallDir, "x86", "HD-GLCheck.exe"));
        }

        /// <summary>
        /// Sets a value (an int is a DWORD) of the subprocess's HKLM while it does not run, in the
        /// file Mono keeps the key's values in.
        /// </summary>
        public void SetHklm(string keyPath, string name, object value)
        {
            string dir = Path.Combine(Registry, "LocalMachine", keyPath.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));
            string file = Path.Combine(dir, "values.xml");
            Directory.CreateDirectory(dir);
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            values.Save(file);
        }

        public string Hklm(string keyPath, string name = null)
        {
            return Value("LocalMachine", keyPath, name);
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new TimeoutException(message);
            }
        }

        public void Dispose()
        {
            Process.Start("pkill", "-f \"" + Root + "\"").WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
