// Stand-in for System.Management (WMI does not exist under Mono): the two WQL queries BIFConnect
// makes, answered from /proc: Win32_Processor.Name (model name in /proc/cpuinfo) and
// Win32_PhysicalMemory.Capacity (MemTotal in /proc/meminfo). See README "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> m_properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            m_properties = properties;
        }

        public object this[string propertyName]
        {
            get { object v; return m_properties.TryGetValue(propertyName, out v) ? v : null; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public IEnumerator GetEnumerator() { return m_objects.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        private readonly string m_query;

        public ManagementObjectSearcher(string queryString)
        {
            m_query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only a single-property SELECT with no WHERE clause or * is accepted; other WQL
            // throws here even where real WMI would answer it.
            Match m = Regex.Match(m_query, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query: " + m_query);
            string property = m.Groups[1].Value, wmiClass = m.Groups[2].Value;
            List<ManagementObject> objects = new List<ManagementObject>();
            if (wmiClass.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                string[] cpuinfo = File.ReadAllLines("/proc/cpuinfo");
                Func<string, string> field = name => cpuinfo.Where(l => l.StartsWith(name)).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault();
                List<string> models = cpuinfo.Where(l => l.StartsWith("model name")).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).Distinct().ToList();
                if (models.Count == 0 && field("CPU architecture") != null)
                {
                    // ARM kernels name no model: architecture, implementer and part identify it.
                    models.Add(string.Format("ARMv{0} implementer {1} part {2}", field("CPU architecture"), field("CPU implementer"), field("CPU part")));
                }
                foreach (string model in models)
                {
                    objects.Add(Object(property, "Name", model));
                }
            }
            else if (wmiClass.Equals("Win32_PhysicalMemory", StringComparison.OrdinalIgnoreCase))
            {
                string total = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                // One object holding MemTotal, the usable RAM the kernel reports, in bytes; real
                // WMI gives one object per installed module with that module's own size.
                objects.Add(Object(property, "Capacity", ulong.Parse(Regex.Match(total, @"\d+").Value) * 1024UL));
            }
            else
            {
                throw new ManagementException("Invalid class: " + wmiClass);
            }
            return new ManagementObjectCollection(objects);
        }

        private static ManagementObject Object(string selected, string name, object value)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // A selected property other than Name or Capacity is left out, so reading it gives
            // null here, whereas real WMI throws a ManagementException.
            if (selected.Equals(name, StringComparison.OrdinalIgnoreCase)) properties[name] = value;
            return new ManagementObject(properties);
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
