// Stand-in for the host's indoor locator (OBRELIA.Obdario.IndoorLocator.Api / .Events): the service interface the
// library reports drivers and module states to, its event classes, and a plain host service that keeps every report
// and computes a position text from the access point data of a module status event.
using System;
using System.Collections.Generic;

namespace OBRELIA.Obdario.IndoorLocator.Events
{
    /// <summary>A module by its address and database id; equal when both are equal.</summary>
    public sealed class ModuleIdentification : IEquatable<ModuleIdentification>
    {
        public ModuleIdentification(uint moduleAddress, int dbId)
        {
            ModuleAddress = moduleAddress;
            DbID = dbId;
        }

        public uint ModuleAddress { get; }

        public int DbID { get; }

        public bool Equals(ModuleIdentification other)
        {
            return other != null && other.ModuleAddress == ModuleAddress && other.DbID == DbID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ModuleIdentification);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ModuleAddress, DbID);
        }

        public override string ToString()
        {
            return $"{ModuleAddress:X4}@{DbID}";
        }
    }

    public class DriverCreatedEvent
    {
        public DriverCreatedEvent(Guid driverId, string driverTypeName)
        {
            DriverId = driverId;
            DriverTypeName = driverTypeName;
        }

        public Guid DriverId { get; set; }

        public string DriverTypeName { get; set; }
    }

    public class DriverDestroyedEvent
    {
        public DriverDestroyedEvent(Guid driverId)
        {
            DriverId = driverId;
        }

        public Guid DriverId { get; set; }
    }

    public class DriverStartedEvent
    {
        public DriverStartedEvent(Guid driverId, string driverName)
        {
            DriverId = driverId;
            DriverName = driverName;
        }

        public Guid DriverId { get; set; }

        public string DriverName { get; set; }
    }

    public class DriverStoppedEvent
    {
        public DriverStoppedEvent(Guid driverId)
        {
            DriverId = driverId;
        }

        public Guid DriverId { get; set; }
    }

    public class DriverErrorStateEvent
    {
        public DriverErrorStateEvent(Guid driverId, bool isError)
        {
            DriverId = driverId;
            IsError = isError;
        }

        public Guid DriverId { get; set; }

        public bool IsError { get; set; }
    }

    /// <summary>One network a module sees in its Wi-Fi scan.</summary>
    public class WifiScanEntry
    {
        public string AccessPointMacAddress { get; set; }

        public string Ssid { get; set; }

        public int? SignalStrengthInDb { get; set; }
    }

    /// <summary>What a driver learned about a module when it connected.</summary>
    public class ModuleStatusEvent
    {
        public DateTime LastStatusTime { get; set; }

        public Guid DriverId { get; set; }

        public ModuleIdentification ModuleId { get; set; }

        public string RemoteAddress { get; set; }

        public string VehicleName { get; set; }

        public IEnumerable<string> MekmStatusIcons { get; set; }

        public byte Status { get; set; }

        public string DriverName { get; set; }

        /// <summary>The access point the module is connected to.</summary>
        public string WifiAccessPointAddress { get; set; }

        public string[] WifiAccessPoints { get; set; }

        /// <summary>The other networks the module sees.</summary>
        public List<WifiScanEntry> WifiScanEntries { get; set; }
    }
}

namespace OBRELIA.Obdario.IndoorLocator.Api
{
    using OBRELIA.Obdario.IndoorLocator.Events;

    public interface IIndoorLocatorService
    {
        void ReportModuleStatusIconsChanged(uint moduleAddress, int dbId, string[] icons);

        void ReportDriverCreated(DriverCreatedEvent driverCreatedEvent);

        void ReportDriverDestroyedEvent(DriverDestroyedEvent driverDestroyedEvent);

        void ReportDriverStartedEvent(DriverStartedEvent driverStartedEvent);

        void ReportDriverStoppedEvent(DriverStoppedEvent driverStoppedEvent);

        void ReportDriverErrorState(DriverErrorStateEvent driverErrorStateEvent);

        /// <summary>Takes a module's status and returns its position as text (null when it cannot be told).</summary>
        string ReportModuleStatusEvent(ModuleStatusEvent moduleStatusEvent);
    }

    /// <summary>Status icons of a module as the host changed them.</summary>
    public class ModuleStatusIconsReport
    {
        public ModuleIdentification ModuleId { get; set; }

        public string[] Icons { get; set; }
    }

    /// <summary>A module status event and the position text computed for it.</summary>
    public class ModuleStatusReport
    {
        public ModuleStatusEvent Event { get; set; }

        public string Position { get; set; }
    }

    /// <summary>The host's indoor locator: keeps every report and computes positions from access point data.</summary>
    public class IndoorLocatorService : IIndoorLocatorService
    {
        private readonly object _sync = new object();
        private readonly List<DriverCreatedEvent> _driversCreated = new List<DriverCreatedEvent>();
        private readonly List<DriverStartedEvent> _driversStarted = new List<DriverStartedEvent>();
        private readonly List<DriverStoppedEvent> _driversStopped = new List<DriverStoppedEvent>();
        private readonly List<DriverDestroyedEvent> _driversDestroyed = new List<DriverDestroyedEvent>();
        private readonly List<DriverErrorStateEvent> _errorStates = new List<DriverErrorStateEvent>();
        private readonly List<ModuleStatusIconsReport> _statusIcons = new List<ModuleStatusIconsReport>();
        private readonly List<ModuleStatusReport> _moduleStatusReports = new List<ModuleStatusReport>();

        public IReadOnlyList<DriverCreatedEvent> DriversCreated => Snapshot(_driversCreated);

        public IReadOnlyList<DriverStartedEvent> DriversStarted => Snapshot(_driversStarted);

        public IReadOnlyList<DriverStoppedEvent> DriversStopped => Snapshot(_driversStopped);

        public IReadOnlyList<DriverDestroyedEvent> DriversDestroyed => Snapshot(_driversDestroyed);

        public IReadOnlyList<DriverErrorStateEvent> ErrorStates => Snapshot(_errorStates);

        public IReadOnlyList<ModuleStatusIconsReport> StatusIcons => Snapshot(_statusIcons);

        public IReadOnlyList<ModuleStatusReport> ModuleStatusReports => Snapshot(_moduleStatusReports);

        public void ReportModuleStatusIconsChanged(uint moduleAddress, int dbId, string[] icons)
        {
            Add(_statusIcons, new ModuleStatusIconsReport
            {
                ModuleId = new ModuleIdentification(moduleAddress, dbId),
                Icons = icons == null ? null : (string[]) icons.Clone()
            });
        }

        public void ReportDriverCreated(DriverCreatedEvent driverCreatedEvent)
        {
            Add(_driversCreated, driverCreatedEvent);
        }

        public void ReportDriverDestroyedEvent(DriverDestroyedEvent driverDestroyedEvent)
        {
            Add(_driversDestroyed, driverDestroyedEvent);
        }

        public void ReportDriverStartedEvent(DriverStartedEvent driverStartedEvent)
        {
            Add(_driversStarted, driverStartedEvent);
        }

        public void ReportDriverStoppedEvent(DriverStoppedEvent driverStoppedEvent)
        {
            Add(_driversStopped, driverStoppedEvent);
        }

        public void ReportDriverErrorState(DriverErrorStateEvent driverErrorStateEvent)
        {
            Add(_errorStates, driverErrorStateEvent);
        }

        public string ReportModuleStatusEvent(ModuleStatusEvent moduleStatusEvent)
        {
            var position = ComputePosition(moduleStatusEvent);
            Add(_moduleStatusReports, new ModuleStatusReport { Event = moduleStatusEvent, Position = position });
            return position;
        }

        /// <summary>
        /// The position text from the event's access point data: the access point the module is connected to
        /// ("AP mac"), and the strongest network of its scan ("AP mac 'ssid' at n dB"). Null without such data.
        /// </summary>
        public static string ComputePosition(ModuleStatusEvent ev)
        {
            if (ev == null)
                return null;

            string current = NonEmpty(ev.WifiAccessPointAddress);
            if (current == null && ev.WifiAccessPoints != null)
            {
                foreach (var accessPoint in ev.WifiAccessPoints)
                {
                    current = NonEmpty(accessPoint);
                    if (current != null)
                        break;
                }
            }

            WifiScanEntry strongest = null;
            if (ev.WifiScanEntries != null)
            {
                foreach (var entry in ev.WifiScanEntries)
                {
                    if (entry == null || NonEmpty(entry.AccessPointMacAddress) == null)
                        continue;
                    if (strongest == null || IsStronger(entry, strongest))
                        strongest = entry;
                }
            }

            if (current == null && strongest == null)
                return null;

            if (strongest == null)
                return "AP " + current;

            string strongestText = "AP " + strongest.AccessPointMacAddress.Trim();
            if (NonEmpty(strongest.Ssid) != null)
                strongestText += " '" + strongest.Ssid + "'";
            if (strongest.SignalStrengthInDb.HasValue)
                strongestText += " at " + strongest.SignalStrengthInDb.Value + " dB";

            if (current == null)
                return strongestText;

            return "AP " + current + ", strongest visible " + strongestText;
        }

        private static bool IsStronger(WifiScanEntry entry, WifiScanEntry than)
        {
            if (!entry.SignalStrengthInDb.HasValue)
                return false;
            if (!than.SignalStrengthInDb.HasValue)
                return true;
            return entry.SignalStrengthInDb.Value > than.SignalStrengthInDb.Value;
        }

        private static string NonEmpty(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        private void Add<T>(List<T> list, T item)
        {
            lock (_sync)
            {
                list.Add(item);
            }
        }

        private IReadOnlyList<T> Snapshot<T>(List<T> list)
        {
            lock (_sync)
            {
                return list.ToArray();
            }
        }
    }
}
