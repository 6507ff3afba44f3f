// Stand-in for the Windows registry API (Microsoft.Win32.Registry / RegistryKey) as the program
// uses it: on Linux the framework's Registry throws PlatformNotSupportedException, and there is no
// registry for the Noxturnal installer to write to. Compiled into the program only off Windows, where
// it shadows the framework type (warning CS0436). Only the members the program calls exist:
// Registry.LocalMachine, RegistryKey.OpenSubKey(name), RegistryKey.GetValue(name) (+ Dispose).
//
// The keys and values an installer would have written are read from a .reg file (the text format
// regedit exports) named by the environment variable LORVITOR_REGISTRY_FILE, e.g.
//
//   Windows Registry Editor Version 5.00
//
//   [HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\Noxturnal_is1]
//   "InstallLocation"="/opt/noxturnal/"
//   "DisplayVersion"="6.3.1.34323"
//
// Supported: [key] lines (HKEY_LOCAL_MACHINE or HKLM; parent keys exist implicitly), "name"="text"
// (with \\ and \" escapes), @="text" (default value), "name"=dword:0000000a. Key and value names are
// case-insensitive, as in the registry. Other lines are skipped. The file is read again on every
// Registry.LocalMachine access; no variable or no file means an empty registry (OpenSubKey -> null).
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.Win32
{
    public static class Registry
    {
        /// <summary>Environment variable holding the path of the .reg file this stand-in reads.</summary>
        public const string FileVariable = "LORVITOR_REGISTRY_FILE";

        public static RegistryKey LocalMachine => new RegistryKey("HKEY_LOCAL_MACHINE", RegistryKey.Load(Environment.GetEnvironmentVariable(FileVariable)));
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string _name;
        private readonly Dictionary<string, Dictionary<string, object>> _keys; // full key name -> values

        internal RegistryKey(string name, Dictionary<string, Dictionary<string, object>> keys)
        {
            _name = name;
            _keys = keys;
        }

        public RegistryKey? OpenSubKey(string name)
        {
            string full = _name + "\\" + name.Trim('\\');
            return _keys.ContainsKey(full) ? new RegistryKey(full, _keys) : null;
        }

        public object? GetValue(string? name)
        {
            return _keys.TryGetValue(_name, out var values) && values.TryGetValue(name ?? "", out var value) ? value : null;
        }

        public void Dispose()
        {
        }

        internal static Dictionary<string, Dictionary<string, object>> Load(string? path)
        {
            var keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase)
            {
                ["HKEY_LOCAL_MACHINE"] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase),
            };
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return keys;
            }

            Dictionary<string, object>? current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    string name = line[1..^1].Trim('\\');
                    if (name.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
                    {
                        name = "HKEY_LOCAL_MACHINE" + name[4..];
                    }
                    current = null;
                    // The key and every parent up to the hive exist.
                    for (string k = name; k.Contains('\\'); k = k[..k.LastIndexOf('\\')])
                    {
                        if (!keys.TryGetValue(k, out var values))
                        {
                            keys[k] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        }
                        current ??= values;
                    }
                    continue;
                }
                if (current == null)
                {
                    continue;
                }

                int i = 0;
                string? valueName = line.StartsWith('@') ? "" : ReadQuoted(line, ref i);
                if (valueName == "" && line.StartsWith('@'))
                {
                    i = 1;
                }
                if (valueName == null || i >= line.Length || line[i] != '=')
                {
                    continue;
                }
                i++;
                if (i < line.Length && line[i] == '"')
                {
                    string? text = ReadQuoted(line, ref i);
                    if (text != null) current[valueName] = text;
                }
                else if (line[i..].StartsWith("dword:", StringComparison.OrdinalIgnoreCase)
                    && uint.TryParse(line[(i + 6)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint dword))
                {
                    current[valueName] = unchecked((int)dword);
                }
            }
            return keys;
        }

        // Reads a "..." string starting at line[i]; leaves i just past the closing quote.
        private static string? ReadQuoted(string line, ref int i)
        {
            if (i >= line.Length || line[i] != '"')
            {
                return null;
            }
            var text = new System.Text.StringBuilder();
            for (i++; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    i++;
                    return text.ToString();
                }
                if (c == '\\' && i + 1 < line.Length)
                {
                    c = line[++i];
                }
                text.Append(c);
            }
            return null;
        }
    }
}
