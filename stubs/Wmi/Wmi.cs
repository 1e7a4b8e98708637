// Stand-in for System.Management (WMI). Answers WQL "select ... from Class [where a = b [and c = d]]" and
// "associators of {relpath} where AssocClass = X" from the JSON file named by STUB_WMI_DATA: an array of
// instances, each an object with "__CLASS", "__RELPATH" and its properties. A property name may carry the CIM
// type the code casts to ("Index:uint32", "Size:uint64", "MbrType:uint16"); strings, booleans, string arrays and
// null are plain JSON. An association is an instance of its class with "Antecedent" and "Dependent" relpaths.
// The scope (namespace) is not looked at: class names are unique in the data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions { }

    public class ManagementScope
    {
        /// <summary>
        /// The path and options are ignored here, unlike System.Management, which keeps them and
        /// connects to that namespace; every query in this stub reads the one JSON data file.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options) { }
    }

    public class ManagementPath
    {
        public string RelativePath { get; internal set; }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;
        internal PropertyDataCollection(Dictionary<string, object> values) { this.values = values; }
        /// <summary>A property the instance does not carry reads as null.</summary>
        public PropertyData this[string name] => new PropertyData { Value = values.TryGetValue(name, out object v) ? v : null };
    }

    public class ManagementObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public ManagementPath Path { get; } = new ManagementPath();
        public PropertyDataCollection Properties => new PropertyDataCollection(Values);
        /// <summary>
        /// A property the instance does not carry gives null here, while System.Management throws a
        /// ManagementException for an unknown property name.
        /// </summary>
        public object this[string name] => Properties[name].Value;
        public override string ToString() => Path.RelativePath;
        /// <summary>
        /// The body is empty, unlike System.Management, where Dispose releases the underlying WMI
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator<ManagementObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }
        /// <summary>
        /// The scope argument is dropped, unlike System.Management, where it selects the namespace
        /// the query runs in.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> all = Load();
            Match m = Regex.Match(query, @"^\s*associators\s+of\s+\{(.+)\}\s+where\s+AssocClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string of = m.Groups[1].Value;
                var ends = all.Where(a => Is(a, m.Groups[2].Value)).SelectMany(a =>
                    Same(a["Antecedent"], of) ? new[] { a["Dependent"] } : Same(a["Dependent"], of) ? new[] { a["Antecedent"] } : new object[0]);
                return new ManagementObjectCollection(ends.SelectMany(e => all.Where(o => Same(o.Path.RelativePath, e))).ToList());
            }
            m = Regex.Match(query, @"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query: " + query);
            var found = all.Where(o => Is(o, m.Groups[1].Value));
            if (m.Groups[2].Success)
                foreach (string cond in Regex.Split(m.Groups[2].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match c = Regex.Match(cond, @"^\s*(\w+)\s*=\s*'?(.*?)'?\s*$");
                    if (!c.Success)
                        throw new ManagementException("Invalid query: " + query);
                    found = found.Where(o => Same(o[c.Groups[1].Value], c.Groups[2].Value)).ToList();
                }
            return new ManagementObjectCollection(found.ToList());
        }

        public void Dispose() { }

        private static bool Is(ManagementObject o, string cls) => Same(o["__CLASS"], cls);

        private static bool Same(object a, object b) => a != null && string.Equals(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);

        private static List<ManagementObject> Load()
        {
            string file = Environment.GetEnvironmentVariable("STUB_WMI_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new ManagementException("Invalid namespace (no WMI data: STUB_WMI_DATA)");
            var list = new List<ManagementObject>();
            foreach (JObject item in JArray.Parse(File.ReadAllText(file)))
            {
                var o = new ManagementObject();
                foreach (JProperty p in item.Properties())
                {
                    string[] nt = p.Name.Split(':');
                    o.Values[nt[0]] = Typed(p.Value, nt.Length > 1 ? nt[1].ToLowerInvariant() : null);
                }
                o.Path.RelativePath = Convert.ToString(o["__RELPATH"]);
                list.Add(o);
            }
            return list;
        }

        private static object Typed(JToken v, string type)
        {
            if (v.Type == JTokenType.Null)
                return null;
            switch (type)
            {
                case "uint16": return v.Value<ushort>();
                case "uint32": return v.Value<uint>();
                case "uint64": return v.Value<ulong>();
            }
            if (v is JArray a)
                return a.Select(x => x.ToString()).ToArray();
            return v.Type == JTokenType.Integer ? (object)v.Value<int>() : ((JValue)v).Value;
        }
    }
}
