/*
 * Collects firmware versions reported per device and joins them into one string. Each
 * AddDeviceVersion call splits a response into a four-character version and an identifier, maps
 * the identifier's prefix to a device key, and stores the version under that key. BuildString then
 * emits key:version pairs separated by semicolons. SetDefaultDeviceKey must be called first for
 * responses without a known prefix to be kept.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace OBRELIA.Obdario.NetManager.Mekm
{
    internal class DeviceVersionStringFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly string DevicekeyIpv6 = "IP-V6";
        public static readonly string DevicekeyIpWlan = "IP-WL";
        public static readonly string DevicekeyIp3G = "IP-3G";
        public static readonly string DevicekeyAccBt = "ACC-BT";
        public static readonly string DevicekeyAccWl = "ACC-WL";

        private static readonly string DeviceVersionpartDelimiter = ":";
        private static readonly string VersionVersionDelimiter = ";";

        /// <summary>
        /// Fallback key for responses whose identifier matches no known prefix; while null, such
        /// responses are only logged and dropped.
        /// </summary>
        private string _defaultDeviceKey;
        private readonly Dictionary<string, string> _deviceVersions = new Dictionary<string, string>();

        public void SetDefaultDeviceKey(string defaultDeviceKey)
        {
            _defaultDeviceKey = defaultDeviceKey;
        }

        /// <summary>
        /// For example, "0102IPWL" gives version "0102" and identifier "IPWL", which maps to key
        /// "IP-WL". A response shorter than four characters makes Substring throw.
        /// </summary>
        public void AddDeviceVersion(string accVerResponse)
        {
            var firmwareVersion = accVerResponse.Substring(0, 4);
            var identifier = accVerResponse.Substring(4);

            string deviceKey = null;
            if (identifier.StartsWith("IPV6"))
            {
                deviceKey = DevicekeyIpv6;
            }
            else if (identifier.StartsWith("IPWL"))
            {
                deviceKey = DevicekeyIpWlan;
            }
            else if (identifier.StartsWith("IP3G"))
            {
                deviceKey = DevicekeyIp3G;
            }
            else if (identifier.StartsWith("BT"))
            {
                deviceKey = DevicekeyAccBt;
            }
            else if (identifier.StartsWith("WL"))
            {
                deviceKey = DevicekeyAccWl;
            }
            else if (_defaultDeviceKey != null)
            {
                Log.Info("Legacy version without device identifier, using default");
                deviceKey = _defaultDeviceKey;
            }
            else
            {
                Log.Warn("Could not parse device version: " + accVerResponse);
            }

            if (deviceKey != null)
            {   
                // Dictionary.Add throws ArgumentException if a key is added twice, for example two
                // responses both starting their identifier with "BT".
                _deviceVersions.Add(deviceKey, firmwareVersion);
            }
        }

        /// <summary>
        /// With IP-WL at 0102 and ACC-BT at 0304 stored, this yields "IP-WL:0102;ACC-BT:0304"; with
        /// nothing stored, it yields an empty string.
        /// </summary>
        public string BuildString()
        {
            var parts = new List<string>();
            foreach (var pair in _deviceVersions)
            {
                parts.Add(pair.Key + DeviceVersionpartDelimiter + pair.Value);
            }
            return String.Join(VersionVersionDelimiter, parts.ToArray());
        }
    }
}
