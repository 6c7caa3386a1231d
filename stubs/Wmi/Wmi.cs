// Stand-in for WMI (System.Management), whose Mono build throws NotImplementedException.
// It holds only the members that the two Utils.cs files call, and answers the two classes they
// ask for from this machine: Win32_Processor from /proc/cpuinfo and Win32_PhysicalMedia from
// /sys/block. Built as its own assembly (WmiStandIn) and referenced off Windows only.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> m_values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            m_values = values;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                return new PropertyData(m_values[propertyName]);
            }
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> m_values =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(params KeyValuePair<string, object>[] values)
        {
            foreach (KeyValuePair<string, object> value in values)
                m_values[value.Key] = value.Value;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(m_values); }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The instances of one WMI class, read from this machine. Other classes have none.
        /// </summary>
        internal static ManagementObjectCollection OfClass(string className)
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            if (string.Equals(className, "Win32_Processor", StringComparison.OrdinalIgnoreCase))
                objects.Add(new ManagementObject(Property("ProcessorId", ReadProcessorId())));
            else if (string.Equals(className, "Win32_PhysicalMedia", StringComparison.OrdinalIgnoreCase))
                objects.AddRange(ReadPhysicalMedia());
            return new ManagementObjectCollection(objects);
        }

        private static KeyValuePair<string, object> Property(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        /// <summary>
        /// The identity of the first processor in /proc/cpuinfo: vendor, family, model and stepping
        /// on x86, implementer, architecture, variant, part and revision on Arm.
        /// </summary>
        private static string ReadProcessorId()
        {
            string[] keys = { "vendor_id", "cpu family", "model", "stepping",
                "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
            Dictionary<string, string> first = new Dictionary<string, string>();
            foreach (string line in File.ReadLines("/proc/cpuinfo"))
            {
                if (line.Trim() == "" && first.Count > 0)
                    break;
                int colon = line.IndexOf(':');
                if (colon < 0)
                    continue;
                string key = line.Substring(0, colon).Trim();
                if (keys.Contains(key) && !first.ContainsKey(key))
                    first[key] = line.Substring(colon + 1).Trim();
            }
            return string.Join("-", keys.Where(first.ContainsKey).Select(k => first[k]));
        }

        /// <summary>
        /// One object per disk in /sys/block, without loop, ram and zram devices, in name order.
        /// </summary>
        private static IEnumerable<ManagementObject> ReadPhysicalMedia()
        {
            string[] disks = Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : new string[0];
            int index = 0;
            foreach (string disk in disks.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))
            {
                if (disk.StartsWith("loop") || disk.StartsWith("ram") || disk.StartsWith("zram"))
                    continue;
                string serialFile = "/sys/block/" + disk + "/device/serial";
                string serial = File.Exists(serialFile) ? File.ReadAllText(serialFile).Trim() : null;
                yield return new ManagementObject(
                    Property("Tag", "\\\\.\\PHYSICALDRIVE" + index),
                    Property("SerialNumber", serial));
                index++;
            }
        }
    }

    public class ManagementClass
    {
        private readonly string m_path;

        public ManagementClass(string path)
        {
            m_path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementObjectCollection.OfClass(m_path);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string m_query;

        public ManagementObjectSearcher(string queryString)
        {
            m_query = queryString;
        }

        /// <summary>
        /// Understands the one form that is used: SELECT * FROM class.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string[] words = m_query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            return ManagementObjectCollection.OfClass(from >= 0 && from + 1 < words.Length ? words[from + 1] : "");
        }

        public void Dispose()
        {
        }
    }
}
