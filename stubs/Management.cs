// Stand-in de WMI (assembly System.Management) hors Windows : seuls les membres qu'appellent
// SysInfo.cs et Diag.cs. Les requêtes "SELECT <propriétés|*> FROM <classe>" sont servies par le
// dépôt texte nommé par STUB_WMI_REPO : chaque ligne "[espace\de\noms:Classe]" ouvre une instance,
// suivie de lignes "Propriété=valeur" (valeur vide = null) ; '#' en commentaire.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope, query;
        public ManagementObjectSearcher(string scope, string query) { this.scope = scope; this.query = query; }

        public ManagementObjectCollection Get()
        {
            Match q = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!q.Success) throw new Exception("Invalid query");
            string wanted = scope + ":" + q.Groups[2].Value;
            bool knownScope = false;
            var rows = new List<ManagementObject>();
            string path = Environment.GetEnvironmentVariable("STUB_WMI_REPO");
            Dictionary<string, string> row = null;
            foreach (string raw in path != null && File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string cls = line.Substring(1, line.Length - 2);
                    knownScope |= cls.StartsWith(scope + ":", StringComparison.OrdinalIgnoreCase);
                    row = null;
                    if (!string.Equals(cls, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                    row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    rows.Add(new ManagementObject(row, q.Groups[1].Value));
                }
                else if (row != null && line.Length > 0 && line[0] != '#' && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    string v = line.Substring(eq + 1).Trim();
                    row[line.Substring(0, eq).Trim()] = v.Length == 0 ? null : v;
                }
            }
            if (!knownScope) throw new Exception("Invalid namespace");
            // A class that exists but has no instances throws "Invalid class" in this stub,
            // whereas real WMI returns an empty collection; errors here are a plain Exception
            // rather than ManagementException.
            if (rows.Count == 0) throw new Exception("Invalid class");
            return new ManagementObjectCollection(rows);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, string> row;
        readonly string select;
        internal ManagementObject(Dictionary<string, string> row, string select) { this.row = row; this.select = select; }

        // Les propriétés choisies par la requête, dans son ordre ; une propriété sans valeur vaut null.
        public IEnumerable Properties
        {
            get
            {
                var props = new List<PropertyData>();
                foreach (string n in select.Trim() == "*" ? (IEnumerable<string>)row.Keys : select.Split(','))
                {
                    string v;
                    // Every value is a string or null in this stub, whereas real WMI gives values
                    // typed by their CIM type, such as UInt32 or UInt64.
                    props.Add(new PropertyData(n.Trim(), row.TryGetValue(n.Trim(), out v) ? v : null));
                }
                return props;
            }
        }

        public void Dispose() { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}
