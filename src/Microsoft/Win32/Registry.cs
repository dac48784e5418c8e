using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32
{
    /// <summary>
    /// Stands in for the Windows registry. Keys and their values are kept in one text file in the
    /// user's config folder (~/.config/PhysLogger/registry on Linux), read once and written again
    /// after each change. Names are compared without regard to case, as in the registry.
    /// </summary>
    public class Registry
    {
        public static RegistryKey CurrentUser { get; } = new RegistryKey("HKEY_CURRENT_USER");

        internal static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PhysLogger", "registry");

        // key path -> (value name -> value); a key without values has an empty map.
        private static Dictionary<string, Dictionary<string, object>> store;
        internal static readonly object StoreLock = new object();

        /// <summary>
        /// keyName is the full path starting with the root, e.g. "HKEY_CURRENT_USER\\Software\\X".
        /// Gives defaultValue when the key or the value is not stored.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            lock (StoreLock)
            {
                if (Store.TryGetValue(keyName, out var values) && values.TryGetValue(valueName ?? "", out var v)) return v;
                return defaultValue;
            }
        }

        internal static Dictionary<string, Dictionary<string, object>> Store
        {
            get
            {
                if (store == null) store = Load();
                return store;
            }
        }

        // A line is: key path, value name, kind (s for a string, i for an int), value; a key
        // without values is a line holding only its path. The fields are escaped, so tabs and
        // line breaks in a value survive.
        private static Dictionary<string, Dictionary<string, object>> Load()
        {
            var s = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(StorePath)) return s;
            foreach (string line in File.ReadAllLines(StorePath))
            {
                if (line.Length == 0) continue;
                string[] f = line.Split('\t');
                string key = Uri.UnescapeDataString(f[0]);
                if (!s.TryGetValue(key, out var values))
                    s[key] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (f.Length < 4) continue;
                string value = Uri.UnescapeDataString(f[3]);
                values[Uri.UnescapeDataString(f[1])] = f[2] == "i" ? int.Parse(value) : value;
            }
            return s;
        }

        internal static void Save()
        {
            var lines = new List<string>();
            foreach (var k in store)
            {
                if (k.Value.Count == 0) lines.Add(Uri.EscapeDataString(k.Key));
                foreach (var v in k.Value)
                    lines.Add(Uri.EscapeDataString(k.Key) + "\t" + Uri.EscapeDataString(v.Key) + "\t"
                        + (v.Value is int ? "i" : "s") + "\t" + Uri.EscapeDataString(v.Value.ToString()));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllLines(StorePath, lines);
        }
    }

    public class RegistryKey
    {
        /// <summary>
        /// Full path of the key, starting with its root, e.g. "HKEY_CURRENT_USER\\Software\\PhysLogger".
        /// </summary>
        public string Name { get; }

        internal RegistryKey(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Null when the subkey has not been created.
        /// </summary>
        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            lock (Registry.StoreLock)
            {
                string path = Name + "\\" + name;
                return Registry.Store.ContainsKey(path) ? new RegistryKey(path) : null;
            }
        }

        /// <summary>
        /// Creates the subkey, or opens it when it is already there.
        /// </summary>
        public RegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            lock (Registry.StoreLock)
            {
                string path = Name + "\\" + name;
                if (!Registry.Store.ContainsKey(path))
                {
                    Registry.Store[path] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    Registry.Save();
                }
                return new RegistryKey(path);
            }
        }

        /// <summary>
        /// Null when the value is not stored.
        /// </summary>
        public object GetValue(string name)
        {
            return Registry.GetValue(Name, name, null);
        }

        /// <summary>
        /// Ints are kept as ints; any other value is kept as its string.
        /// </summary>
        public void SetValue(string name, object value)
        {
            lock (Registry.StoreLock)
            {
                if (!Registry.Store.TryGetValue(Name, out var values))
                    Registry.Store[Name] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                values[name ?? ""] = value is int ? value : value.ToString();
                Registry.Save();
            }
        }
    }
}
