// A stand-in for Windows' reg.exe, for machines that have none (Linux with Mono).
// It knows only two commands, and writes Mono's registry (/etc/mono/registry for HKLM,
// ~/.mono/registry for HKCU), which is what Microsoft.Win32.Registry reads under Mono:
//   reg add    KEY /v NAME [/t REG_SZ|REG_DWORD] /d DATA [/f] [/reg:32|/reg:64]
//   reg delete KEY [/v NAME] /f [/reg:32|/reg:64]
// KEY starts with HKLM, HKEY_LOCAL_MACHINE, HKCU or HKEY_CURRENT_USER.
// REG_DWORD data is decimal or 0x hex. /f is accepted (nothing is ever asked).
using System;
using System.Globalization;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        try
        {
            if (args.Length < 2) throw new ArgumentException("Invalid syntax.\nUsage: reg add KEY /v NAME [/t REG_SZ|REG_DWORD] /d DATA [/f]\n       reg delete KEY [/v NAME] /f");
            string command = args[0].ToLowerInvariant();
            string key = args[1], name = null, type = "REG_SZ", data = null;
            var view = RegistryView.Default;
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "/v": name = Value(args, ref i); break;
                    case "/t": type = Value(args, ref i).ToUpperInvariant(); break;
                    case "/d": data = Value(args, ref i); break;
                    // /f is accepted and ignored. Here add overwrites and delete removes without
                    // asking, whereas reg.exe asks for confirmation when /f is left out.
                    case "/f": break;
                    case "/reg:32": view = RegistryView.Registry32; break;
                    case "/reg:64": view = RegistryView.Registry64; break;
                    default: throw new ArgumentException("Invalid syntax: " + args[i]);
                }
            }

            int slash = key.IndexOf('\\');
            string root = slash < 0 ? key : key.Substring(0, slash);
            string path = slash < 0 ? "" : key.Substring(slash + 1).Trim('\\');
            RegistryHive hive;
            switch (root.ToUpperInvariant())
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKCU": case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                default: throw new ArgumentException("Invalid key name: " + key);
            }

            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                if (command == "add")
                {
                    // Unlike reg.exe, add here needs both /v and /d, while reg.exe can also create
                    // a bare key or set an empty value. Only REG_SZ and REG_DWORD are written
                    // here; any other type reg.exe knows is refused.
                    if (name == null || data == null) throw new ArgumentException("Invalid syntax: add needs /v NAME and /d DATA.");
                    object value = type == "REG_SZ" ? data : type == "REG_DWORD" ? (object)ParseDword(data)
                        : throw new ArgumentException("Unsupported type: " + type + " (only REG_SZ and REG_DWORD).");
                    using (var k = baseKey.CreateSubKey(path))
                        k.SetValue(name, value, type == "REG_SZ" ? RegistryValueKind.String : RegistryValueKind.DWord);
                }
                else if (command == "delete")
                {
                    if (path.Length == 0) throw new ArgumentException("Invalid key name: " + key);
                    if (name == null)
                    {
                        using (var k = baseKey.OpenSubKey(path))
                            if (k == null) throw new ArgumentException("The system was unable to find the specified registry key or value.");
                        baseKey.DeleteSubKeyTree(path);
                    }
                    else
                    {
                        using (var k = baseKey.OpenSubKey(path, true))
                        {
                            if (k == null || k.GetValue(name) == null) throw new ArgumentException("The system was unable to find the specified registry key or value.");
                            k.DeleteValue(name);
                        }
                    }
                }
                else throw new ArgumentException("Invalid operation: " + args[0] + " (only add and delete are supported).");
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("ERROR: " + e.Message);
            return 1;
        }
    }

    static string Value(string[] args, ref int i)
    {
        if (i + 1 >= args.Length) throw new ArgumentException("Invalid syntax: " + args[i] + " needs a value.");
        return args[++i];
    }

    static int ParseDword(string data)
    {
        uint v;
        bool ok = data.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.TryParse(data.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
            : uint.TryParse(data, NumberStyles.None, CultureInfo.InvariantCulture, out v);
        if (!ok) throw new ArgumentException("Invalid REG_DWORD data: " + data);
        return unchecked((int)v);
    }
}
