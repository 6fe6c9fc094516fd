// Stand-in for WMI (System.Management) on machines without it, such as Mono, whose own
// System.Management throws NotImplementedException. It answers queries from a repository file named
// by the environment variable WMI_REPOSITORY: one block an instance, a [ClassName] line followed by
// Property=Value lines; a value in braces, {16,0,5,...}, is a byte array, every other value a string.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query of the form "SELECT ... FROM Class [WHERE Property &lt;&gt; Value | Property = Value]"
    /// against the repository file, which is read anew at each Get. The selected properties and the
    /// scope are ignored.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            @"\bFROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(<>|=)\s*'?([^']*?)'?\s*)?$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectSearcher(string scope, string query) : this(query)
        {
        }

        public ManagementObjectCollection Get()
        {
            var match = QueryPattern.Match(_query.Trim());
            if (!match.Success)
            {
                throw new ArgumentException($"Query non valida: {_query}");
            }

            var path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("WMI non disponibile: WMI_REPOSITORY non è impostata");
            }

            var className = match.Groups[1].Value;
            var instances = new List<ManagementObject>();
            foreach (var instance in ReadRepository(path))
            {
                if (string.Equals(instance.ClassName, className, StringComparison.OrdinalIgnoreCase)
                    && (!match.Groups[2].Success || Passes(instance, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value)))
                {
                    instances.Add(instance);
                }
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose()
        {
        }

        // As in WQL, an instance without the property passes neither "=" nor "<>".
        private static bool Passes(ManagementObject instance, string property, string op, string value)
        {
            var actual = instance[property]?.ToString();
            if (actual == null)
            {
                return false;
            }
            return string.Equals(actual, value, StringComparison.OrdinalIgnoreCase) == (op == "=");
        }

        private static IEnumerable<ManagementObject> ReadRepository(string path)
        {
            var instances = new List<ManagementObject>();
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    instances.Add(new ManagementObject(line.Substring(1, line.Length - 2).Trim()));
                    continue;
                }

                var separator = line.IndexOf('=');
                if (separator <= 0 || instances.Count == 0)
                {
                    throw new FormatException($"Riga non valida in {path}: {line}");
                }

                var value = line.Substring(separator + 1).Trim();
                instances[instances.Count - 1].Properties[line.Substring(0, separator).Trim()] =
                    value.StartsWith("{") && value.EndsWith("}")
                        ? Array.ConvertAll(value.Substring(1, value.Length - 2).Split(','), b => byte.Parse(b.Trim()))
                        : (object)value;
            }
            return instances;
        }
    }
}
