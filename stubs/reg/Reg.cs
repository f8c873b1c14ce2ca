/*
 * Stand-in for Windows' reg.exe, EXPORT and IMPORT of HKLM keys only: EXPORT writes the key and
 * all its subkeys to a .reg file ("Windows Registry Editor Version 5.00", UTF-16LE with BOM, CRLF);
 * IMPORT reads such a file back (UTF-16LE with BOM or plain text), creating its keys and values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0].Equals("IMPORT", StringComparison.OrdinalIgnoreCase))
        {
            return Import(args[1]);
        }
        // Real reg.exe also takes /y after the file name; with it there are four arguments, which
        // this stub refuses as invalid syntax, and it overwrites an existing file without asking.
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

    static int Import(string file)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(file);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Console.Error.WriteLine("ERROR: Error opening the file. There may be a disk or file system error.");
            return 1;
        }
        if (lines.Length == 0 || lines[0].Trim() != "Windows Registry Editor Version 5.00")
        {
            Console.Error.WriteLine("ERROR: The specified file is not a registry script. You can only import registry files.");
            return 1;
        }
        string prefix = Registry.LocalMachine.Name + "\\";
        RegistryKey key = null;
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            while (line.EndsWith("\\") && i + 1 < lines.Length)
            {
                line = line.Substring(0, line.Length - 1) + lines[++i].Trim();
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                Close(key);
                string name = line.Substring(1, line.Length - 2);
                // A [-key] line, which real reg.exe reads as a key to delete, fails this check and
                // ends the import with exit 1, as do keys of other hives that reg.exe would
                // import.
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("ERROR: Error accessing the registry.");
                    return 1;
                }
                key = Registry.LocalMachine.CreateSubKey(name.Substring(prefix.Length));
            }
            else if (key != null && (line.StartsWith("@=") || line.StartsWith("\"")))
            {
                int at = 0;
                string valueName = line[0] == '@' ? "" : Unquote(line, ref at);
                SetValue(key, valueName, line.Substring(line.IndexOf('=', at) + 1));
            }
        }
        Close(key);
        Console.WriteLine("The operation completed successfully.");
        return 0;
    }

    static void SetValue(RegistryKey key, string name, string data)
    {
        int at = 0;
        if (data.StartsWith("\""))
        {
            key.SetValue(name, Unquote(data, ref at), RegistryValueKind.String);
        }
        else if (data.StartsWith("dword:"))
        {
            key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber)), RegistryValueKind.DWord);
        }
        else
        {
            // A "name"=- line, which real reg.exe reads as a value to delete, has no colon here,
            // so Substring throws and the import ends with an unhandled exception.
            string kind = data.Substring(0, data.IndexOf(':'));
            byte[] bytes = data.Substring(kind.Length + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b.Trim(), NumberStyles.HexNumber)).ToArray();
            string text = Encoding.Unicode.GetString(bytes);
            switch (kind)
            {
                case "hex(2)":
                    key.SetValue(name, text.TrimEnd('\0'), RegistryValueKind.ExpandString);
                    break;
                case "hex(7)":
                    key.SetValue(name, text.Length <= 1 ? new string[0] : text.TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
                    break;
                case "hex(b)":
                    key.SetValue(name, BitConverter.ToInt64(bytes, 0), RegistryValueKind.QWord);
                    break;
                default:
                    // Any hex(n) kind not handled above, such as hex(1) or hex(4), is stored as
                    // REG_BINARY here, while real reg.exe keeps the value type that n names.
                    key.SetValue(name, bytes, RegistryValueKind.Binary);
                    break;
            }
        }
    }

    /// <summary>Mono writes a key's values to disk some seconds after they are set; flush them before this process ends.</summary>
    static void Close(RegistryKey key)
    {
        if (key != null)
        {
            key.Flush();
            key.Close();
        }
    }

    /// <summary>The quoted string that starts at line[at] without its escapes; at is moved past its closing quote.</summary>
    static string Unquote(string line, ref int at)
    {
        StringBuilder sb = new StringBuilder();
        for (at++; at < line.Length && line[at] != '"'; at++)
        {
            sb.Append(line[at] == '\\' ? line[++at] : line[at]);
        }
        at++;
        return sb.ToString();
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
