/*
 * Keeps, per registered driver, the latest Bluetooth neighborhood view keyed by MAC address, and
 * decides whether a given driver hears a module with the strongest signal. A driver must be
 * registered before its UpdateView calls are stored, and each update replaces that driver's
 * previous view entirely. All access to the shared static map goes through a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using log4net;

namespace OBRELIA.Obdario.NetManager.Driver.Bluetooth
{
    class BluetoothAggregation
    {
        /// <summary>
        /// Registers the driver.
        /// </summary>
        /// <param name="driver">Driver.</param>
        public static void RegisterDriver(ObreliaDriver driver)
        {
            lock (_entries) {
                // Dictionary.Add throws if the same driver is registered twice.
                _entries.Add(driver, new Dictionary<PhysicalAddress, BluetoothNeighborhoodEntry>());
            }
        }

        /// <summary>
        /// Unregisters the driver.
        /// </summary>
        /// <param name="driver">Driver.</param>
        public static void UnregisterDriver(ObreliaDriver driver)
        {
            lock (_entries) {
                _entries.Remove(driver);
            }
        }

        public static void UpdateView(ObreliaDriver driver, IEnumerable<BluetoothNeighborhoodEntry> entries)
        {
            lock (_entries) {
                if (!_entries.ContainsKey(driver)) {
                    Log.Warn("UpdateView for unregistered driver");
                    return;
                }
                _entries[driver].Clear();
                foreach (BluetoothNeighborhoodEntry entry in entries) {
                    // Add throws ArgumentException if one update lists the same MAC twice.
                    _entries[driver].Add(entry.MacAddress, entry);
                }
            }
        }

        public static bool AmINearest(ObreliaDriver reportingDriver, PhysicalAddress macAddress)
        {
            // Int32.MinValue marks "not seen". If no other driver reported the MAC, the result is
            // true, even when the reporter itself never saw it; once another driver reports it, an
            // unseen reporter loses.
            int myStrength = Int32.MinValue;
            int maxStrengthOthers = Int32.MinValue;
            lock (_entries) {
                foreach (KeyValuePair<ObreliaDriver, Dictionary<PhysicalAddress, BluetoothNeighborhoodEntry>> pair in _entries) {
                    ObreliaDriver driver = pair.Key;
                    Dictionary<PhysicalAddress, BluetoothNeighborhoodEntry> driverEntries = pair.Value;

                    if (driverEntries.ContainsKey(macAddress)) {
                        int rssi = driverEntries[macAddress].SignalStrength;
                        if (driver == reportingDriver) {
                            myStrength = rssi;
                        } else {
                            maxStrengthOthers = Math.Max(maxStrengthOthers, rssi);
                        }
                    }
                }
            }

            if (myStrength == Int32.MinValue) {
                Log.Warn("Driver asks for module he hasn't reported signal strength before.");
            }
            // Ties favor the reporter: reporter -60 against others -60 and -75 returns true, while
            // -61 against -60 returns false.
            return myStrength >= maxStrengthOthers;
        }

        #region Private
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static Dictionary<ObreliaDriver, Dictionary<PhysicalAddress, BluetoothNeighborhoodEntry>> _entries = new Dictionary<ObreliaDriver, Dictionary<PhysicalAddress, BluetoothNeighborhoodEntry>>();
        #endregion
    }

    struct BluetoothNeighborhoodEntry
    {
        public PhysicalAddress MacAddress { get; set; }
        public string ClassOfDevice { get; set; }
        public string FriendlyName { get; set; }
        public int SignalStrength { get; set; }
    }
}
