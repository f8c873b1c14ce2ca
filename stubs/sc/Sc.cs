/*
 * Stand-in for Windows' sc.exe (Service Control Manager command line), "create" and "delete" only,
 * over the service table Windows keeps in HKLM\SYSTEM\CurrentControlSet\Services\<name>.
 * The exit code is the Win32 error code, 0 on success.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

static class Sc
{
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    static readonly Dictionary<string, int> Types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "kernel", 1 }, { "own", 16 }
    };
    static readonly Dictionary<string, int> Starts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "auto", 2 }, { "demand", 3 }
    };

    static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0].Equals("create", StringComparison.OrdinalIgnoreCase))
        {
            return Create(args);
        }
        if (args.Length == 2 && args[0].Equals("delete", StringComparison.OrdinalIgnoreCase))
        {
            return Delete(args[1]);
        }
        Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the\n        Service Control Manager and services.\nUSAGE:\n        sc.exe create [service name] binPath= <path> [type= kernel|own] [start= demand|auto] [DisplayName= <name>]\n        sc.exe delete [service name]");
        return 1639;
    }

    static int Create(string[] args)
    {
        string name = args[1], binPath = null, display = name;
        int type = 16, start = 3;
        for (int i = 2; i < args.Length; i += 2)
        {
            string opt = args[i].ToLowerInvariant(), val = i + 1 < args.Length ? args[i + 1] : null;
            // Only kernel and own for type=, and auto and demand for start=, are taken; other
            // values the real sc.exe accepts, such as share or disabled, fail here with 87.
            if (val == null || (opt == "type=" && !Types.ContainsKey(val)) || (opt == "start=" && !Starts.ContainsKey(val)))
            {
                return Fail("CreateService", 87, "The parameter is incorrect.");
            }
            switch (opt)
            {
                case "binpath=": binPath = val; break;
                case "displayname=": display = val; break;
                case "type=": type = Types[val]; break;
                case "start=": start = Starts[val]; break;
                default: return Fail("CreateService", 87, "The parameter is incorrect.");
            }
        }
        if (string.IsNullOrEmpty(binPath))
        {
            return Fail("CreateService", 87, "The parameter is incorrect.");
        }
        using (RegistryKey services = Registry.LocalMachine.CreateSubKey(ServicesKey))
        {
            using (RegistryKey old = services.OpenSubKey(name))
            {
                if (old != null)
                {
                    return Convert.ToInt32(old.GetValue("DeleteFlag", 0)) == 1
                        ? Fail("CreateService", 1072, "The specified service has been marked for deletion.")
                        : Fail("CreateService", 1073, "The specified service already exists.");
                }
            }
            using (RegistryKey key = services.CreateSubKey(name))
            {
                key.SetValue("Type", type, RegistryValueKind.DWord);
                key.SetValue("Start", start, RegistryValueKind.DWord);
                key.SetValue("ErrorControl", 1, RegistryValueKind.DWord);
                key.SetValue("ImagePath", type == 1 ? @"\??\" + binPath : binPath, RegistryValueKind.ExpandString);
                key.SetValue("DisplayName", display, RegistryValueKind.String);
            }
        }
        Console.WriteLine("[SC] CreateService SUCCESS");
        return 0;
    }

    static int Delete(string name)
    {
        using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey, true))
        {
            using (RegistryKey old = services == null ? null : services.OpenSubKey(name))
            {
                if (old == null)
                {
                    return Fail("OpenService", 1060, "The specified service does not exist as an installed service.");
                }
                if (Convert.ToInt32(old.GetValue("DeleteFlag", 0)) == 1)
                {
                    return Fail("DeleteService", 1072, "The specified service has been marked for deletion.");
                }
            }
            // The key is removed at once; the real Service Control Manager marks the service for
            // deletion and removes it only when it is stopped and no handle to it is open, and
            // this stub never sets DeleteFlag.
            services.DeleteSubKeyTree(name);
        }
        Console.WriteLine("[SC] DeleteService SUCCESS");
        return 0;
    }

    static int Fail(string call, int code, string message)
    {
        Console.WriteLine("[SC] {0} FAILED {1}:\n\n{2}\n", call, code, message);
        return code;
    }
}
