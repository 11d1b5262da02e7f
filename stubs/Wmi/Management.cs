// Stand-in for WMI (System.Management) used by the desktop app off Windows: answers the WQL
// queries ObneVia sends (SELECT ... FROM <class> [WHERE <prop> = '...' | LIKE '...']) from a JSON
// file describing the attached printers, {"<WMI class>": [{"<property>": value, ...}, ...]}.
// The file is $OBNEVIA_WMI_JSON, or printers.json in the program's folder (copied there with this assembly).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties) => _properties = properties;

        /// <summary>
        /// A property name the row does not have gives null in this stub, whereas System.Management
        /// throws ManagementException (Not found).
        /// </summary>
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items) => _items = items;

        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|LIKE)\s*'((?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString) => _query = queryString;

        public ManagementObjectCollection Get()
        {
            var m = Wql.Match(_query);
            // Only a single FROM class with at most one = or LIKE condition parses; WMI would also
            // run AND, OR and other operators, which this stub rejects with NotSupportedException.
            if (!m.Success)
                throw new NotSupportedException("Consulta WQL não suportada: " + _query);

            string path = Environment.GetEnvironmentVariable("OBNEVIA_WMI_JSON");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printers.json");
            var classes = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));

            var rows = classes.FirstOrDefault(c => c.Key.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Value as ArrayList ?? new ArrayList();
            var result = rows.Cast<Dictionary<string, object>>()
                .Select(r => new Dictionary<string, object>(r, StringComparer.OrdinalIgnoreCase));
            if (m.Groups[2].Success)
            {
                // WQL compara texto sem diferenciar maiúsculas; em LIKE, % e _ são curingas
                string value = Regex.Replace(m.Groups[4].Value, @"\\(.)", "$1");
                string pattern = m.Groups[3].Value == "="
                    ? "^" + Regex.Escape(value) + "$"
                    : "^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$";
                result = result.Where(r => r.TryGetValue(m.Groups[2].Value, out var v) && v != null
                    && Regex.IsMatch(v.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline));
            }
            return new ManagementObjectCollection(result.Select(r => new ManagementObject(r)).ToList());
        }

        public void Dispose() { }
    }
}
