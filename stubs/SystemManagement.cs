// Stand-in for System.Management (WMI), as far as SerialFtdiDriver.IsFtdi uses it: a WQL query on Win32_PnPEntity.
// The instances are made from the FTDI stand-in's setting (NETMANAGER_FTDI_DEVICES, see Ftd2xx.cs): one
// "USB Serial Port (COMx)" entity of the Ports class, maker "FTDI", per configured FTDI device.
// The query is parsed as "SELECT <* | properties> FROM <class> [WHERE <property> =|<>|LIKE '<text>' [AND ...]]",
// text compared without regard to case as WQL does.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FTD2XX_NET;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The value of a property; a property the object does not have throws ArgumentException.</summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value))
                {
                    throw new ArgumentException("Not found: " + propertyName);
                }
                return value;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private const string PortsClassGuid = "{4D36E978-E325-11CE-BFC1-08002BE10318}";

        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex ConditionPattern = new Regex(
            @"^\s*(?<prop>\w+)\s*(?<op>=|<>|!=|\bLIKE\b)\s*'(?<value>(?:[^']|'')*)'\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>Runs the query. A query this stand-in cannot read throws ArgumentException.</summary>
        public ManagementObjectCollection Get()
        {
            Match query = QueryPattern.Match(_query ?? string.Empty);
            if (!query.Success)
            {
                throw new ArgumentException("Invalid query: " + _query);
            }

            List<Match> conditions = new List<Match>();
            if (query.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(query.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = ConditionPattern.Match(part);
                    if (!condition.Success)
                    {
                        throw new ArgumentException("Invalid query condition: " + part);
                    }
                    conditions.Add(condition);
                }
            }

            string selected = query.Groups["props"].Value.Trim();
            List<ManagementObject> result = new List<ManagementObject>();
            foreach (Dictionary<string, object> instance in Instances(query.Groups["class"].Value))
            {
                if (conditions.TrueForAll(c => Holds(c, instance)))
                {
                    result.Add(new ManagementObject(Select(instance, selected)));
                }
            }
            return new ManagementObjectCollection(result);
        }

        private static IEnumerable<Dictionary<string, object>> Instances(string className)
        {
            if (!string.Equals(className, "Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
            {
                yield break;
            }

            foreach (FTDI.DeviceConfig device in FTDI.ReadDevices())
            {
                string name = "USB Serial Port (" + device.ComName + ")";
                yield return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Name", name },
                    { "Caption", name },
                    { "Description", "USB Serial Port" },
                    { "Manufacturer", "FTDI" },
                    { "ClassGuid", PortsClassGuid },
                    { "PNPClass", "Ports" },
                    { "DeviceID", "FTDIBUS\\VID_0403+PID_6001+" + device.LocationId + "A\\0000" },
                    { "Status", "OK" }
                };
            }
        }

        private static bool Holds(Match condition, Dictionary<string, object> instance)
        {
            object value;
            if (!instance.TryGetValue(condition.Groups["prop"].Value, out value))
            {
                throw new ArgumentException("Invalid property in query: " + condition.Groups["prop"].Value);
            }

            string text = value == null ? null : value.ToString();
            string expected = condition.Groups["value"].Value.Replace("''", "'");
            string op = condition.Groups["op"].Value.ToUpperInvariant();
            if (text == null)
            {
                return false;
            }
            if (op == "LIKE")
            {
                string pattern = "^" + Regex.Escape(expected).Replace("%", ".*").Replace("_", ".") + "$";
                return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            bool equal = string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
            return op == "=" ? equal : !equal;
        }

        private static Dictionary<string, object> Select(Dictionary<string, object> instance, string selected)
        {
            if (selected == "*")
            {
                return instance;
            }

            Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in selected.Split(','))
            {
                object value;
                if (!instance.TryGetValue(name.Trim(), out value))
                {
                    throw new ArgumentException("Invalid property in query: " + name.Trim());
                }
                properties[name.Trim()] = value;
            }
            return properties;
        }
    }
}
