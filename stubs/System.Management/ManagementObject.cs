// Part of the WMI stand-in: see ManagementObjectSearcher.cs.
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// One instance of a WMI class. The indexer gives null where the instance has no such property.
    /// </summary>
    public class ManagementObject
    {
        internal ManagementObject(string className)
        {
            ClassName = className;
        }

        internal string ClassName { get; }

        internal Dictionary<string, object> Properties { get; } =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object? this[string propertyName] =>
            Properties.TryGetValue(propertyName, out var value) ? value : null;
    }
}
