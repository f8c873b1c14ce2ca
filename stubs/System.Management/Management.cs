/*
 * Stand-in for the .NET Framework's System.Management assembly (WMI queries), which Mono on Linux
 * does not implement. It parses WQL "SELECT <*|props> FROM <class> [WHERE <prop> = '<value>']" and
 * answers Win32_Process from /proc, Win32_ComputerSystem from /proc/meminfo and
 * Win32_VideoController from /sys/class/drm; any other class has no instances.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class WqlObjectQuery
    {
        internal readonly string Text;

        public WqlObjectQuery(string query)
        {
            Text = query;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Accepts only one equality test after WHERE. Real WQL also allows AND, OR, LIKE and other
        /// operators, and this stub rejects any query that uses them as invalid.
        /// </summary>
        static readonly Regex Wql = new Regex(@"^\s*select\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+from\s+(?<cls>\w+)" +
            @"(\s+where\s+(?<prop>\w+)\s*=\s*('(?<val>(\\.|[^'\\])*)'|""(?<val>(\\.|[^""\\])*)""|(?<val>[^\s'""]+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(WqlObjectQuery query) : this(query.Text)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(query ?? "");
            if (!m.Success)
            {
                // An unparsable query gives ArgumentException here, while System.Management raises
                // ManagementException when the results are read.
                throw new ArgumentException("Invalid query: " + query);
            }
            IEnumerable<ManagementObject> all = Machine.Instances(m.Groups["cls"].Value);
            if (m.Groups["prop"].Success)
            {
                string prop = m.Groups["prop"].Value, val = Regex.Replace(m.Groups["val"].Value, @"\\(.)", "$1");
                all = all.Where(o => o.props.ContainsKey(prop)
                    && string.Equals(Convert.ToString(o.props[prop], CultureInfo.InvariantCulture), val, StringComparison.OrdinalIgnoreCase));
            }
            List<ManagementObject> list = all.ToList();
            if (m.Groups["props"].Value != "*")
            {
                string[] names = m.Groups["props"].Value.Split(',').Select(s => s.Trim()).ToArray();
                foreach (ManagementObject o in list)
                {
                    foreach (string key in o.props.Keys.ToList())
                    {
                        if (!names.Contains(key, StringComparer.OrdinalIgnoreCase))
                        {
                            o.props.Remove(key);
                        }
                    }
                }
            }
            return new ManagementObjectCollection(list);
        }

        /// <summary>The searcher holds no resources between calls.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
            items = new List<ManagementObject>();
        }
    }

    public class ManagementObject
    {
        internal readonly SortedDictionary<string, object> props = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal int Uid = -1;

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!props.TryGetValue(propertyName, out value))
            {
                // A missing property gives ArgumentException in this stub, where System.Management
                // throws ManagementException ("Not found").
                throw new ArgumentException("Not found", propertyName);
            }
            return value;
        }

        /// <summary>Only Win32_Process.GetOwner: args[0] = user, args[1] = domain; returns 0.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // Any method other than GetOwner, or GetOwner on an object not built from a process,
            // throws ArgumentException here; System.Management throws ManagementException. The
            // domain returned is always the machine name. A uid with no /etc/passwd entry comes
            // back as its number.
            if (!string.Equals(methodName, "GetOwner", StringComparison.OrdinalIgnoreCase) || Uid < 0)
            {
                throw new ArgumentException("Method not found", methodName);
            }
            string user = Uid.ToString(CultureInfo.InvariantCulture);
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] f = line.Split(':');
                if (f.Length > 2 && f[2] == user)
                {
                    user = f[0];
                    break;
                }
            }
            args[0] = user;
            args[1] = Environment.MachineName;
            return 0u;
        }
    }

    /// <summary>The WMI classes answered from this machine.</summary>
    static class Machine
    {
        [DllImport("libc")]
        static extern long sysconf(int name);

        [DllImport("libc")]
        static extern long readlink(string path, byte[] buf, long size);

        internal static IEnumerable<ManagementObject> Instances(string cls)
        {
            switch (cls.ToLowerInvariant())
            {
                case "win32_process":
                    return Directory.GetDirectories("/proc").Select(d => Process(d)).Where(o => o != null).ToList();
                case "win32_computersystem":
                    ManagementObject cs = new ManagementObject();
                    string total = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                    cs.props["TotalPhysicalMemory"] = ulong.Parse(total.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                    return new[] { cs };
                case "win32_videocontroller":
                    return VideoControllers();
            }
            // An unknown class yields an empty result here, where System.Management throws
            // ManagementException ("Invalid class") once the result is enumerated.
            return new ManagementObject[0];
        }

        static IEnumerable<ManagementObject> VideoControllers()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            if (!Directory.Exists("/sys/class/drm"))
            {
                return list;
            }
            foreach (string card in Directory.GetFileSystemEntries("/sys/class/drm").Where(d => Regex.IsMatch(Path.GetFileName(d), @"^card\d+$")).OrderBy(d => d))
            {
                // The adapter's driver and PCI id, e.g. "i915 (8086:3E92)"; the card name where the device says nothing.
                string uevent = Path.Combine(card, "device/uevent");
                Dictionary<string, string> ev = (File.Exists(uevent) ? File.ReadAllLines(uevent) : new string[0])
                    .Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                string name = Path.GetFileName(card);
                if (ev.ContainsKey("DRIVER"))
                {
                    name = ev["DRIVER"] + (ev.ContainsKey("PCI_ID") ? " (" + ev["PCI_ID"] + ")" : "");
                }
                ManagementObject o = new ManagementObject();
                o.props["Name"] = name;
                list.Add(o);
            }
            return list;
        }

        /// <summary>One Win32_Process from /proc/&lt;pid&gt;; null when it is not a process or has vanished.</summary>
        static ManagementObject Process(string dir)
        {
            uint pid;
            if (!uint.TryParse(Path.GetFileName(dir), out pid))
            {
                return null;
            }
            try
            {
                string stat = File.ReadAllText(dir + "/stat");
                string[] st = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                string[] status = File.ReadAllLines(dir + "/status");
                string[] argv = File.ReadAllText(dir + "/cmdline").Split('\0');
                argv = argv.Take(argv.Length - 1).ToArray();
                string exe = ReadLink(dir + "/exe"), cwd = ReadLink(dir + "/cwd"), run = null;
                // A script run by an interpreter, or a Mono program, is named by the file it runs.
                foreach (string arg in argv.Skip(1).Where(a => a.Length > 0 && !a.StartsWith("-")))
                {
                    string full = arg.StartsWith("/") ? arg : cwd == null ? null : Path.Combine(cwd, arg);
                    if (full != null && File.Exists(full))
                    {
                        run = IsProgram(full) ? Path.GetFullPath(full) : null;
                        break;
                    }
                }
                ManagementObject o = new ManagementObject();
                o.Uid = int.Parse(Field(status, "Uid:"));
                o.props["Name"] = run != null ? Path.GetFileName(run) : exe != null ? Path.GetFileName(exe)
                    : stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1);
                o.props["ExecutablePath"] = run ?? exe;
                o.props["CommandLine"] = argv.Length == 0 ? null
                    : string.Join(" ", argv.Select(a => a.Length == 0 || a.Contains(" ") ? "\"" + a + "\"" : a));
                o.props["ProcessId"] = pid;
                o.props["SessionId"] = uint.Parse(st[3]);
                o.props["ThreadCount"] = uint.Parse(st[17]);
                string[] fds = null;
                try
                {
                    fds = Directory.GetFileSystemEntries(dir + "/fd");
                }
                catch (UnauthorizedAccessException)
                {
                }
                o.props["HandleCount"] = fds == null ? (object)null : (uint)fds.Length;
                o.props["WorkingSetSize"] = ulong.Parse(Field(status, "VmRSS:") ?? "0") * 1024;
                o.props["PeakWorkingSetSize"] = uint.Parse(Field(status, "VmHWM:") ?? "0");
                ulong tick = 10000000UL / (ulong)sysconf(2);
                o.props["UserModeTime"] = ulong.Parse(st[11]) * tick;
                o.props["KernelModeTime"] = ulong.Parse(st[12]) * tick;
                return o;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>The first number after the label in /proc/&lt;pid&gt;/status; null when absent.</summary>
        static string Field(string[] status, string label)
        {
            string line = status.FirstOrDefault(l => l.StartsWith(label));
            return line == null ? null : line.Substring(label.Length).Trim().Split('\t', ' ')[0];
        }

        /// <summary>True for a script ("#!") or a Windows/.NET program ("MZ").</summary>
        static bool IsProgram(string path)
        {
            try
            {
                byte[] head = new byte[2];
                using (FileStream fs = File.OpenRead(path))
                {
                    return fs.Read(head, 0, 2) == 2 && ((head[0] == '#' && head[1] == '!') || (head[0] == 'M' && head[1] == 'Z'));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string ReadLink(string path)
        {
            byte[] buf = new byte[4096];
            long n = readlink(path, buf, buf.Length);
            return n <= 0 ? null : Encoding.UTF8.GetString(buf, 0, (int)n);
        }
    }
}
