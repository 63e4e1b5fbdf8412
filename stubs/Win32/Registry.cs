// Stands in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), the members the module calls,
// over the <Registry> part of machine.xml. Paths are case-insensitive; writes stay in memory for the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using HostStubs.Provider;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(RegistryTree.Hive("HKEY_LOCAL_MACHINE"), "HKEY_LOCAL_MACHINE", false);
        public static readonly RegistryKey CurrentUser = new RegistryKey(RegistryTree.Hive("HKEY_CURRENT_USER"), "HKEY_CURRENT_USER", false);

        /// <summary>null when the key does not exist; defaultValue when the value does not.</summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            string[] parts = (keyName ?? "").Split(new[] { '\\' }, 2);
            RegistryKey hive;
            // .NET accepts only full hive names; this stub also takes HKLM and HKCU, and rejects
            // other hives such as HKEY_USERS.
            switch (parts[0].ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": case "HKLM": hive = LocalMachine; break;
                case "HKEY_CURRENT_USER": case "HKCU": hive = CurrentUser; break;
                default: throw new ArgumentException("Invalid registry key name: " + keyName, nameof(keyName));
            }
            using (RegistryKey key = parts.Length > 1 ? hive.OpenSubKey(parts[1]) : hive)
                return key == null ? null : key.GetValue(valueName, defaultValue);
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly RegistryNode node;
        private readonly bool writable;

        internal RegistryKey(RegistryNode node, string name, bool writable)
        {
            this.node = node; Name = name; this.writable = writable;
        }

        public string Name { get; }
        public int SubKeyCount { get { lock (RegistryTree.Sync) return node.Children.Count; } }
        public int ValueCount { get { lock (RegistryTree.Sync) return node.Values.Count; } }

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        /// <summary>null when the subkey does not exist.</summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            lock (RegistryTree.Sync)
            {
                RegistryNode n = node;
                string path = Name;
                // A null name is read as empty and gives a new key on this same node, whereas .NET
                // throws ArgumentNullException.
                foreach (string part in (name ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    RegistryNode child = n.Children.FirstOrDefault(c => c.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
                    if (child == null) return null;
                    n = child;
                    path += "\\" + child.Name;
                }
                return new RegistryKey(n, path, writable);
            }
        }

        public string[] GetSubKeyNames() { lock (RegistryTree.Sync) return node.Children.Select(c => c.Name).ToArray(); }

        public object GetValue(string name) => GetValue(name, null);

        public object GetValue(string name, object defaultValue)
        {
            lock (RegistryTree.Sync)
            {
                // ExpandString data comes back as stored, with no expansion of %NAME% environment
                // references, which .NET performs by default.
                if (!node.Values.TryGetValue(name ?? "", out object v)) return defaultValue;
                return v is Array a ? a.Clone() : v;
            }
        }

        /// <summary>Strings are stored as REG_SZ, int as REG_DWORD, long as REG_QWORD, string[] as REG_MULTI_SZ.</summary>
        public void SetValue(string name, object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (!writable) throw new UnauthorizedAccessException("Cannot write to the registry key " + Name + ".");
            // A long is kept as a QWORD and any other object, arrays included, becomes a string;
            // .NET stores a long as a string and throws ArgumentException for arrays other than
            // byte[] and string[].
            if (!(value is string || value is int || value is long || value is string[] || value is byte[]))
                value = value.ToString();
            lock (RegistryTree.Sync) node.Values[name ?? ""] = value;
        }

        public void DeleteValue(string name) => DeleteValue(name, true);

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            if (!writable) throw new UnauthorizedAccessException("Cannot write to the registry key " + Name + ".");
            bool removed;
            lock (RegistryTree.Sync) removed = node.Values.Remove(name ?? "");
            if (!removed && throwOnMissingValue) throw new ArgumentException("No value named " + name + " exists.", nameof(name));
        }

        /// <summary>
        /// Both do nothing, so a closed key stays usable, unlike .NET, where a disposed key throws
        /// ObjectDisposedException.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
        public override string ToString() => Name;
    }
}

namespace HostStubs.Provider
{
    internal sealed class RegistryNode
    {
        public string Name;
        public readonly List<RegistryNode> Children = new List<RegistryNode>();
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public RegistryNode Child(string name, bool create)
        {
            RegistryNode c = Children.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (c == null && create) Children.Add(c = new RegistryNode { Name = name });
            return c;
        }
    }

    /// <summary>The registry tree, built from machine.xml: &lt;Key path="HKEY_LOCAL_MACHINE\..."&gt;&lt;Value name=".." type="DWord"&gt;1&lt;/Value&gt;&lt;/Key&gt;.
    /// Types: String, ExpandString, DWord, QWord, MultiString (child &lt;V&gt; elements), Binary (hex).</summary>
    internal static class RegistryTree
    {
        public static readonly object Sync = new object();
        private static readonly Lazy<RegistryNode> root = new Lazy<RegistryNode>(Load);

        public static RegistryNode Hive(string name) => root.Value.Child(name, true);

        private static RegistryNode Load()
        {
            var top = new RegistryNode { Name = "" };
            foreach (XElement key in MachineFile.Load().Root.Elements("Registry").Elements("Key"))
            {
                string path = (string)key.Attribute("path");
                if (path.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase)) path = "HKEY_LOCAL_MACHINE" + path.Substring(4);
                RegistryNode n = top;
                foreach (string part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) n = n.Child(part, true);
                foreach (XElement v in key.Elements("Value"))
                    n.Values[(string)v.Attribute("name") ?? ""] = Parse((string)v.Attribute("type") ?? "String", v);
            }
            return top;
        }

        private static object Parse(string type, XElement v)
        {
            switch (type.ToLowerInvariant())
            {
                case "dword": return unchecked((int)Convert.ToUInt32(v.Value.Trim(), v.Value.Trim().StartsWith("0x") ? 16 : 10));
                case "qword": return Convert.ToInt64(v.Value.Trim());
                case "multistring": return v.Elements("V").Select(x => x.Value).ToArray();
                case "binary": return Enumerable.Range(0, v.Value.Trim().Length / 2).Select(i => Convert.ToByte(v.Value.Trim().Substring(2 * i, 2), 16)).ToArray();
                default: return v.Value;
            }
        }
    }
}
