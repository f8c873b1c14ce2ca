/*
 * Stand-in for Windows' reg.exe, the EXPORT of an HKLM key only: writes the key and all its
 * subkeys to a .reg file ("Windows Registry Editor Version 5.00", UTF-16LE with BOM, CRLF).
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        if (args.Length != 3 || !args[0].Equals("EXPORT", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("ERROR: Invalid syntax.\r\nType \"REG EXPORT /?\" for usage.");
            return 1;
        }
        string path = args[1].TrimEnd('\\');
        int slash = path.IndexOf('\\');
        string hive = slash < 0 ? path : path.Substring(0, slash), sub = slash < 0 ? "" : path.Substring(slash + 1);
        if (!hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase) && !hive.Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("ERROR: Invalid key name.\r\nType \"REG EXPORT /?\" for usage.");
            return 1;
        }
        using (RegistryKey key = sub.Length == 0 ? Registry.LocalMachine : Registry.LocalMachine.OpenSubKey(sub))
        {
            if (key == null)
            {
                Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                return 1;
            }
            StringBuilder sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
            Export(key, Registry.LocalMachine.Name + (sub.Length == 0 ? "" : "\\" + sub), sb);
            File.WriteAllText(args[2], sb.ToString(), new UnicodeEncoding(false, true));
        }
        Console.WriteLine("The operation completed successfully.");
        return 0;
    }

    static void Export(RegistryKey key, string name, StringBuilder sb)
    {
        sb.Append('[').Append(name).Append("]\r\n");
        foreach (string value in key.GetValueNames())
        {
            string prefix = value.Length == 0 ? "@=" : Quote(value) + "=";
            object data = key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            switch (key.GetValueKind(value))
            {
                case RegistryValueKind.DWord:
                    sb.Append(prefix).AppendFormat("dword:{0:x8}\r\n", unchecked((uint)(int)data));
                    break;
                case RegistryValueKind.QWord:
                    sb.Append(Hex(prefix + "hex(b):", BitConverter.GetBytes((long)data)));
                    break;
                case RegistryValueKind.ExpandString:
                    sb.Append(Hex(prefix + "hex(2):", Encoding.Unicode.GetBytes((string)data + "\0")));
                    break;
                case RegistryValueKind.MultiString:
                    sb.Append(Hex(prefix + "hex(7):", Encoding.Unicode.GetBytes(string.Concat(((string[])data).Select(s => s + "\0")) + "\0")));
                    break;
                case RegistryValueKind.Binary:
                    sb.Append(Hex(prefix + "hex:", (byte[])data));
                    break;
                default:
                    sb.Append(prefix).Append(Quote(Convert.ToString(data))).Append("\r\n");
                    break;
            }
        }
        sb.Append("\r\n");
        foreach (string subName in key.GetSubKeyNames().OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            using (RegistryKey subKey = key.OpenSubKey(subName))
            {
                Export(subKey, name + "\\" + subName, sb);
            }
        }
    }

    static string Quote(string s)
    {
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>Comma-separated hex bytes, lines broken with ",\" after 80 columns and continued indented by two spaces.</summary>
    static string Hex(string head, byte[] bytes)
    {
        StringBuilder sb = new StringBuilder(head);
        int column = head.Length;
        for (int i = 0; i < bytes.Length; i++)
        {
            string item = bytes[i].ToString("x2") + (i < bytes.Length - 1 ? "," : "");
            if (column + item.Length > 79 && i < bytes.Length - 1)
            {
                sb.Append("\\\r\n  ");
                column = 2;
            }
            sb.Append(item);
            column += item.Length;
        }
        return sb.Append("\r\n").ToString();
    }
}
