// Stand-in for RemoteDevice.DeviceRegistryKey of the desktop RAPI library System.Devices: a key of the
// device's registry. The registry is kept in <device folder>/.registry, one value per line:
// HIVE\sub\key<TAB>name<TAB>kind<TAB>data, kind being string, multi, dword, binary, or key (a key without
// values; empty name and data). Names and data are written with \\, \t, \n, \r and \0 escapes; multi data
// is the items joined by NUL; dword data is decimal; binary data is hex. Key and value names ignore case.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Devices
{
    public partial class RemoteDevice
    {
        public class DeviceRegistryKey : IDisposable
        {
            private static readonly object fileLock = new object();

            private readonly RemoteDevice device;
            private readonly string path;

            internal DeviceRegistryKey(RemoteDevice device, string path)
            {
                this.device = device;
                this.path = path;
            }

            /// <summary>Creates the sub-key (and any missing levels) and returns it.</summary>
            public DeviceRegistryKey CreateSubKey(string subKey)
            {
                string full = Combine(subKey);
                lock (fileLock)
                {
                    List<Entry> entries = Load();
                    if (!entries.Any(e => SameKey(e.Key, full)))
                        entries.Add(new Entry { Key = full, Name = "", Kind = "key", Data = "" });
                    Save(entries);
                }
                return new DeviceRegistryKey(device, full);
            }

            /// <summary>Opens the sub-key, or returns null when it does not exist.</summary>
            public DeviceRegistryKey OpenSubKey(string subKey)
            {
                string full = Combine(subKey);
                lock (fileLock)
                {
                    if (full.IndexOf('\\') < 0 || Load().Any(e => SameKey(e.Key, full) || e.Key.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)))
                        return new DeviceRegistryKey(device, full);
                }
                return null;
            }

            /// <summary>Returns a string, string[], int or byte[] by the kind of the value, or defaultValue when absent.</summary>
            public object GetValue(string name, object defaultValue)
            {
                Entry entry;
                lock (fileLock)
                    entry = Load().FirstOrDefault(e => IsValue(e, name));
                if (entry == null)
                    return defaultValue;
                switch (entry.Kind)
                {
                    case "string":
                        return entry.Data;
                    case "multi":
                        return entry.Data.Length == 0 ? new string[0] : entry.Data.Split('\0');
                    case "dword":
                        return int.Parse(entry.Data, CultureInfo.InvariantCulture);
                    case "binary":
                        return Enumerable.Range(0, entry.Data.Length / 2)
                            .Select(i => Convert.ToByte(entry.Data.Substring(i * 2, 2), 16)).ToArray();
                    default:
                        return defaultValue;
                }
            }

            public string[] GetValueNames()
            {
                lock (fileLock)
                    return Load().Where(e => SameKey(e.Key, path) && e.Kind != "key").Select(e => e.Name).ToArray();
            }

            public void SetValue(string name, string value)
            {
                Store(name, "string", value ?? "");
            }

            public void SetValue(string name, string[] value)
            {
                Store(name, "multi", string.Join("\0", value ?? new string[0]));
            }

            public void SetValue(string name, int value)
            {
                Store(name, "dword", value.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>Stores byte[] as binary, string[] as multi, int and uint as dword, anything else as its string.</summary>
            public void SetValue(string name, object value)
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                if (value is byte[])
                    Store(name, "binary", string.Concat(((byte[])value).Select(b => b.ToString("x2"))));
                else if (value is string[])
                    SetValue(name, (string[])value);
                else if (value is int)
                    SetValue(name, (int)value);
                else if (value is uint)
                    SetValue(name, unchecked((int)(uint)value));
                else
                    SetValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Empty in this stub, because each call here loads and rewrites the registry file
            /// under the lock and keeps nothing open, whereas the library's Dispose closes the
            /// key's registry handle on the device.
            /// </summary>
            public void Dispose()
            {
            }

            private string RegistryFilePath
            {
                get { return Path.Combine(device.DeviceFolder, RegistryFile); }
            }

            private string Combine(string subKey)
            {
                string trimmed = (subKey ?? "").Trim('\\');
                if (trimmed.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0 || trimmed.Contains("\\\\"))
                    throw new ArgumentException("Invalid registry key name: " + subKey);
                return trimmed.Length == 0 ? path : path + "\\" + trimmed;
            }

            private bool IsValue(Entry e, string name)
            {
                return SameKey(e.Key, path) && e.Kind != "key" && string.Equals(e.Name, name ?? "", StringComparison.OrdinalIgnoreCase);
            }

            private static bool SameKey(string a, string b)
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }

            private void Store(string name, string kind, string data)
            {
                lock (fileLock)
                {
                    List<Entry> entries = Load();
                    var entry = new Entry { Key = path, Name = name ?? "", Kind = kind, Data = data };
                    int index = entries.FindIndex(e => IsValue(e, name));
                    if (index >= 0)
                        entries[index] = entry;
                    else
                        entries.Add(entry);
                    Save(entries);
                }
            }

            private List<Entry> Load()
            {
                var entries = new List<Entry>();
                if (!File.Exists(RegistryFilePath))
                    return entries;
                foreach (string line in File.ReadAllLines(RegistryFilePath, Encoding.UTF8))
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length == 4)
                        entries.Add(new Entry { Key = fields[0], Name = Unescape(fields[1]), Kind = fields[2], Data = Unescape(fields[3]) });
                }
                return entries;
            }

            private void Save(List<Entry> entries)
            {
                File.WriteAllLines(RegistryFilePath,
                    entries.Select(e => e.Key + "\t" + Escape(e.Name) + "\t" + e.Kind + "\t" + Escape(e.Data)), new UTF8Encoding(false));
            }

            private static string Escape(string s)
            {
                return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\0", "\\0");
            }

            private static string Unescape(string s)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] != '\\' || i + 1 == s.Length)
                    {
                        sb.Append(s[i]);
                        continue;
                    }
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c == '0' ? '\0' : c);
                }
                return sb.ToString();
            }

            private class Entry
            {
                public string Key;
                public string Name;
                public string Kind;
                public string Data;
            }
        }
    }
}
