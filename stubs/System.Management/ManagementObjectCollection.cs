// Part of the WMI stand-in: see ManagementObjectSearcher.cs.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// The instances a query returned, enumerated as ManagementObject.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            _instances = instances;
        }

        public int Count => _instances.Count;

        public IEnumerator GetEnumerator() => _instances.GetEnumerator();
    }
}
