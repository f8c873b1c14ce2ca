/*
 * Holds static helpers for the installer and emulator. Every command runner funnels into a private
 * Run that captures stdout, logs output and returns the exit code. Several helpers read per-VM and
 * install settings from RegistryManager.Instance. Most helpers catch their own errors and return
 * false, 0, a fallback or default value, leaving details only in the log, so callers often cannot
 * tell a failure from a real result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Helpers the installer shares with the emulator: running tools, OS facts, services,
    /// processes, GL probing, port reservations and the boot-parameter codes.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Seconds StopService waits for the Stopped state.
        /// </summary>
        public const int SERVICE_STOP_TIMEOUT_SECONDS = 30;
        /// <summary>
        /// Milliseconds KillProcessesByName waits for each killed process to exit.
        /// </summary>
        private const int PROC_KILL_TIMEOUT = 10000;
        private const int DEFAULT_WIDTH = 960;
        private const int DEFAULT_HEIGHT = 540;
        private const int FALLBACK_VM_MEMORY_MB = 1024;
        /// <summary>
        /// The key into mVmKeys for the window size in GetWindowWidthAndHeight.
        /// </summary>
        private const string DEFAULT_VM = "Android";

        /// <summary>
        /// Runs a command, logging its output; returns the exit code.
        /// </summary>
        public static int RunCmd(string cmd, string args)
        {
            return RunCmd(cmd, args, null);
        }

        /// <summary>
        /// Runs a command, logging its output and also writing it to outputFile when one is given.
        /// </summary>
        public static int RunCmd(string cmd, string args, string outputFile)
        {
            return Run(cmd, args, true, outputFile, false);
        }

        public static int RunCmdNoLog(string cmd, string args)
        {
            return Run(cmd, args, false, null, false);
        }

        /// <summary>
        /// Runs a command without logging its output; its stdout goes to outFile.
        /// </summary>
        public static int RunCmdNoLog(string cmd, string args, string outFile, bool append)
        {
            return Run(cmd, args, false, outFile, append);
        }

        /// <summary>
        /// The file is written only after the child exits and holds stdout alone; stderr never
        /// reaches it.
        /// </summary>
        private static int Run(string cmd, string args, bool log, string outFile, bool append)
        {
            string output;
            int exitCode = Run(cmd, args, log, out output);
            if (outFile != null)
            {
                if (append)
                {
                    File.AppendAllText(outFile, output);
                }
                else
                {
                    File.WriteAllText(outFile, output);
                }
            }
            return exitCode;
        }

        /// <summary>
        /// Stderr is read asynchronously through the event while stdout is read on this thread, so
        /// a child that fills its stderr pipe cannot block while this method waits on stdout.
        /// </summary>
        private static int Run(string cmd, string args, bool log, out string output)
        {
            Logger.Info("Running: {0} {1}", cmd, args);
            StringBuilder stdout = new StringBuilder();
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = cmd;
                // Mono splits the arguments as a POSIX shell does, where a backslash escapes the
                // next character: doubled, the backslashes of Windows paths arrive as written.
                proc.StartInfo.Arguments = Type.GetType("Mono.Runtime") != null ? args.Replace("\\", "\\\\") : args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.ErrorDataReceived += (sender, e) =>
                {
                    if (log && !string.IsNullOrEmpty(e.Data))
                    {
                        Logger.Info("ERR: " + e.Data);
                    }
                };
                proc.Start();
                // Must come after Start; the handler above then logs stderr lines as they arrive.
                proc.BeginErrorReadLine();
                string line;
                // ReadLine returns null only when the child closes stdout, normally at exit.
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    stdout.AppendLine(line);
                    // Blank lines are kept in the captured output but not logged.
                    if (log && line.Trim() != "")
                    {
                        Logger.Info("OUT: " + line);
                    }
                }
                // The parameterless WaitForExit also waits for the asynchronous stderr reads to
                // finish, so no ERR line is logged after this point.
                proc.WaitForExit();
                output = stdout.ToString();
                Logger.Info("{0} exited with {1}", Path.GetFileName(cmd), proc.ExitCode);
                // ExitCode is read before the using block disposes the Process.
                return proc.ExitCode;
            }
        }

        public static bool IsOs64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static bool IsOSWinXP()
        {
            OperatingSystem os = Environment.OSVersion;
            // Major version 5 covers the whole NT 5.x family, not only XP.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
        }

        /// <summary>
        /// Short OS name ("XP", "Vista", "7", "8", "8.1", "10"), service pack number and
        /// architecture; false with empty strings where the OS is not Windows NT.
        /// </summary>
        public static bool GetOSInfo(out string osName, out string servicePack, out string osArch)
        {
            osName = servicePack = osArch = string.Empty;
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
            {
                Logger.Error("Not a Windows NT platform: {0}", os.VersionString);
                return false;
            }
            Version v = os.Version;
            if (v.Major == 5)
            {
                osName = "XP";
            }
            else if (v.Major == 6)
            {
                string[] names = { "Vista", "7", "8", "8.1" };
                // The minor version indexes the names: 6.1 gives "7" and 6.3 gives "8.1". Any
                // minor above 3 also gives "8.1".
                osName = v.Minor < names.Length ? names[v.Minor] : "8.1";
            }
            else if (v.Major >= 10)
            {
                osName = "10";
            }
            else
            {
                // Major versions below 5 fall back to the full version string.
                osName = v.ToString();
            }
            // MajorRevision is the upper 16 bits of Revision, so an unset Revision of -1 gives -1,
            // which Max turns into "0".
            servicePack = Math.Max(0, (int)v.MajorRevision).ToString();
            osArch = IsOs64Bit() ? "64-bit" : "32-bit";
            return true;
        }

        public static void CopyRecursive(string srcDir, string dstDir)
        {
            // CreateDirectory does nothing when the folder exists, so empty source folders are
            // recreated too. Files are overwritten, and subfolders are copied depth-first.
            Directory.CreateDirectory(dstDir);
            foreach (string file in Directory.GetFiles(srcDir))
            {
                File.Copy(file, Path.Combine(dstDir, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(srcDir))
            {
                CopyRecursive(dir, Path.Combine(dstDir, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Adds the Name=Value lines of a settings file to values (later lines win); blank lines,
        /// lines without a name and # comments are skipped.
        /// </summary>
        internal static void ReadNameValueLines(string file, IDictionary<string, string> values)
        {
            foreach (string rawLine in File.ReadAllLines(file, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                // eq > 0 skips lines with no '=' or nothing before it. Only the first '=' splits,
                // so "Port = 80=1" gives key "Port" and value "80=1"; assigning through the
                // indexer lets later lines win.
                int eq = line.IndexOf('=');
                if (!line.StartsWith("#") && eq > 0)
                {
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public static bool IsDirectoryEmpty(string path)
        {
            // Any stops at the first entry, so large folders are not listed in full; a missing
            // folder throws.
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Runs the GL probe HD-GLCheck.exe in glCheckDir; it prints vendor, renderer and version
        /// and exits 0 when GL is supported (render mode 1), otherwise the mode is -1.
        /// </summary>
        public static bool CheckSupportedGlRenderMode(out int glRenderMode, out string glRenderer,
            out string glVersion, out string glVendor, string glCheckDir)
        {
            // These defaults are what callers get when the probe is missing or throws.
            glRenderMode = -1;
            glRenderer = glVersion = glVendor = string.Empty;
            string probe = Path.Combine(glCheckDir, "HD-GLCheck.exe");
            if (!File.Exists(probe))
            {
                Logger.Error("GL probe not found: {0}", probe);
                return false;
            }
            try
            {
                string output;
                int exitCode = Run(probe, string.Empty, true, out output);
                // Splitting on '\n' and trimming drops any '\r'. Blank lines are removed, so
                // "NVIDIA\n\nGeForce\n4.6" gives vendor "NVIDIA", renderer "GeForce", version
                // "4.6".
                string[] lines = output.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
                glVendor = lines.Length > 0 ? lines[0] : string.Empty;
                glRenderer = lines.Length > 1 ? lines[1] : string.Empty;
                glVersion = lines.Length > 2 ? lines[2] : string.Empty;
                glRenderMode = exitCode == 0 ? 1 : -1;
                Logger.Info("GL check in {0}: exit {1}, vendor {2}, renderer {3}, version {4}",
                    glCheckDir, exitCode, glVendor, glRenderer, glVersion);
                return exitCode == 0;
            }
            catch (Exception ex)
            {
                Logger.Error("GL check failed: {0}", ex.ToString());
                return false;
            }
        }

        public static bool CheckSupportedGlRenderMode(string glCheckDir)
        {
            int mode;
            string renderer, version, vendor;
            // The same probe, with the GL details thrown away.
            return CheckSupportedGlRenderMode(out mode, out renderer, out version, out vendor, glCheckDir);
        }

        public static void StopService(string serviceName)
        {
            Logger.Info("Stopping service {0}", serviceName);
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // A service already in StopPending is not sent another Stop; it is only waited
                    // on.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        if (sc.Status != ServiceControllerStatus.StopPending)
                        {
                            sc.Stop();
                        }
                        // A timeout, a missing service or any other failure ends in the catch
                        // below, so the caller never sees an exception.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_STOP_TIMEOUT_SECONDS));
                    }
                    Logger.Info("Service {0} stopped", serviceName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not stop service {0}: {1}", serviceName, ex.Message);
            }
        }

        /// <summary>
        /// Memory for the Android VM in MB, tiered by the physical memory WMI reports; VMs after
        /// the first get the lowest tier.
        /// </summary>
        public static int GetAndroidVMMemory(bool isInstallingFirstTime)
        {
            long totalMB;
            try
            {
                // WMI reports bytes as a string; for example, 6442450944 bytes is 6144 MB, which
                // falls in the 1536 MB tier.
                totalMB = long.Parse(Profile.GetSysInfo("Select TotalPhysicalMemory from Win32_ComputerSystem")) / (1024 * 1024);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read physical memory, using {0} MB: {1}", FALLBACK_VM_MEMORY_MB, ex.Message);
                // The fallback is 1024 MB even for later VMs, which would otherwise get 600 MB.
                return FALLBACK_VM_MEMORY_MB;
            }
            int memory;
            // isInstallingFirstTime is checked in the first branch, so a later VM gets 600 MB
            // whatever the machine has.
            if (totalMB < 2048 || !isInstallingFirstTime)
            {
                memory = 600;
            }
            else if (totalMB < 4096)
            {
                memory = 1024;
            }
            else if (totalMB < 8192)
            {
                memory = 1536;
            }
            else
            {
                memory = 2048;
            }
            Logger.Info("Physical memory {0} MB, Android VM memory {1} MB", totalMB, memory);
            return memory;
        }

        /// <summary>
        /// Converts the old sparsefs data and sdcard images that exist into the new .vdi files
        /// with the installed BstkVMMgr.exe; false when a conversion fails.
        /// </summary>
        public static bool UpgradeAndroidUserData(string sparseDataPath, string sparseSdcardPath,
            string dataVdiPath, string sdcardVdiPath, bool deleteSourceOnSuccess)
        {
            string vmMgr = Path.Combine(RegistryManager.Instance.InstallDir, "BstkVMMgr.exe");
            string[,] pairs = { { sparseDataPath, dataVdiPath }, { sparseSdcardPath, sdcardVdiPath } };
            for (int i = 0; i < pairs.GetLength(0); i++)
            {
                string src = pairs[i, 0], dst = pairs[i, 1];
                // A missing source counts as success; when neither source exists, the method
                // returns true without running anything.
                if (!File.Exists(src))
                {
                    Logger.Info("No {0} to convert", src);
                    continue;
                }
                try
                {
                    if (File.Exists(dst))
                    {
                        // The old target is deleted before the conversion, so it is gone even if
                        // the conversion then fails.
                        File.Delete(dst);
                    }
                    if (RunCmd(vmMgr, string.Format("convertfromraw \"{0}\" \"{1}\" --format VDI", src, dst)) != 0)
                    {
                        // Returns at once: the second pair is not attempted, and the first pair's
                        // source may already be deleted.
                        return false;
                    }
                    if (deleteSourceOnSuccess)
                    {
                        File.Delete(src);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Converting {0} failed: {1}", src, ex.ToString());
                    return false;
                }
            }
            return true;
        }

        public static void StopFrontend(string vmName)
        {
            Logger.Info("Stopping frontend of '{0}'", vmName);
            // The name has no ".exe", because KillProcessesByName adds it; the process killed is
            // "BrilaLixHD-Player.exe".
            KillProcessesByName(new string[] { Strings.EMUALTOR_NAME + "HD-Player" });
        }

        /// <summary>
        /// Kills every process whose image is one of the names (without ".exe"), found through WMI.
        /// </summary>
        public static void KillProcessesByName(string[] names)
        {
            foreach (string name in names)
            {
                try
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(new WqlObjectQuery(
                        "SELECT * FROM Win32_Process WHERE Name = '" + name + ".exe'"));
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // WMI gives ProcessId as an unsigned value, converted here to the int that
                        // GetProcessById takes.
                        using (Process p = Process.GetProcessById((int)Convert.ToUInt32(obj["ProcessId"])))
                        {
                            Logger.Info("Killing {0} PID {1}", name, p.Id);
                            p.Kill();
                            // A process that outlives the wait is only logged; the loop moves on.
                            if (!p.WaitForExit(PROC_KILL_TIMEOUT))
                            {
                                Logger.Info("Timeout waiting for {0} to die", name);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The catch wraps a whole name, so an error stops the remaining processes of
                    // that name but not the other names.
                    Logger.Error("Could not kill {0}: {1}", name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Reserves http://*:port/ for the frontend and agent ports of every VM.
        /// </summary>
        public static bool ReserveHTTPPorts()
        {
            try
            {
                foreach (string vm in RegistryManager.Instance.VmList)
                {
                    // A VM without an entry in mVmKeys throws, which ends in the catch and returns
                    // false.
                    int[] ports = { RegistryManager.Instance.mVmKeys[vm].FrontendServerPort,
                        RegistryManager.Instance.mVmKeys[vm].AgentServerPort };
                    foreach (int port in ports)
                    {
                        string url = string.Format("http://*:{0}/", port);
                        // Its exit code is ignored; removing any earlier reservation first lets
                        // the add below start clean.
                        RunCmd("netsh.exe", "http delete urlacl url=" + url);
                        if (RunCmd("netsh.exe", "http add urlacl url=" + url + " user=Everyone") != 0)
                        {
                            Logger.Error("Could not reserve {0} for {1}", url, vm);
                            // Stops at the first failure; reservations already added stay in
                            // place.
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Reserving HTTP ports failed: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// True when another holder already owns the named mutex; the caller keeps the mutex.
        /// </summary>
        public static bool IsAlreadyRunning(string name, out Mutex mutex)
        {
            bool createdNew;
            try
            {
                // With initiallyOwned true, this thread owns the mutex only when it was newly
                // created; an existing mutex is returned without ownership.
                mutex = new Mutex(true, name, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                // The name exists but cannot be opened, which is also treated as already running,
                // with no mutex handed back.
                mutex = null;
                return true;
            }
            return !createdNew;
        }

        public static bool IsAdministrator()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The Android VM's window size from the registry, or 960x540 where it is not set.
        /// </summary>
        public static void GetWindowWidthAndHeight(out int width, out int height)
        {
            // The zeros make any failed lookup fall through to the defaults below.
            width = height = 0;
            try
            {
                width = RegistryManager.Instance.mVmKeys[DEFAULT_VM].WindowWidth;
                height = RegistryManager.Instance.mVmKeys[DEFAULT_VM].WindowHeight;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read the window size: {0}", ex.Message);
            }
            // Either dimension alone triggers the fallback: 1280x0 becomes 960x540.
            if (width <= 0 || height <= 0)
            {
                width = DEFAULT_WIDTH;
                height = DEFAULT_HEIGHT;
            }
        }

        /// <summary>
        /// The guest matches the window; a size that is not positive falls back to the registry's.
        /// </summary>
        public static void GetGuestWidthAndHeight(int windowWidth, int windowHeight, out int guestWidth, out int guestHeight)
        {
            if (windowWidth > 0 && windowHeight > 0)
            {
                guestWidth = windowWidth;
                guestHeight = windowHeight;
            }
            else
            {
                GetWindowWidthAndHeight(out guestWidth, out guestHeight);
            }
        }

        public static int GetVideoControllersNum()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    // Count runs the WMI query.
                    int count = searcher.Get().Count;
                    Logger.Info("Video controllers: {0}", count);
                    return count;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not count video controllers: {0}", ex.Message);
                // A failure returns 0, which callers cannot tell apart from a machine with no
                // video controller.
                return 0;
            }
        }

        public static string GetUserGUID()
        {
            return RegistryManager.Instance.UserGuid;
        }

        /// <summary>
        /// Country from lang's region (else the current region); on upgrade the codes a previous
        /// install backed up.
        /// </summary>
        public static void GetCodesAndCountryInfo(out string caCode, out string pcode, out string country,
            out string caSelector, out string noDroidG, string lang, string upgradeParam, string extraParam)
        {
            caCode = pcode = caSelector = noDroidG = country = string.Empty;
            // A null lang becomes "", which gives one empty part and so the current region.
            // "en-US" gives "US", "zh-Hans-CN" gives "CN", while "en" or "zh-Hans" fall back to
            // the current region.
            string[] parts = (lang ?? string.Empty).Split('-');
            string region = parts[parts.Length - 1];
            if (parts.Length > 1 && region.Length == 2)
            {
                country = region.ToUpperInvariant();
            }
            else
            {
                try
                {
                    country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not get the current region: {0}", ex.Message);
                }
            }
            // Only the exact string "upgrade" reads the backed-up codes; otherwise they stay
            // empty.
            if (upgradeParam == "upgrade")
            {
                BSData.ReadCaCodePCodeNCaSelector(out caCode, out pcode, out caSelector);
            }
            Logger.Info("country {0}, caCode {1}, pcode {2}, caSelector {3}, extra '{4}'", country, caCode, pcode, caSelector, extraParam);
        }

        public static void DeregisterComComponents(string installDir)
        {
            string exe = Path.Combine(installDir, Strings.EMUALTOR_NAME + "HD-UnRegRegCom.exe");
            Logger.Info("Deregistering COM components with {0}", exe);
            // The exit code is ignored, so a failure shows only in the log.
            RunCmd(exe, "-unreg");
        }
    }
}
