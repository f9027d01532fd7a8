/*
 * Keeps one process-wide registry of network-manager drivers and turns their lifecycle,
 * access-point and connection events into reports for the indoor locator, the data provider and
 * the easy-report service. Drivers enter through RegisterDriver, which stores them under a lock
 * and subscribes this instance's handlers. They leave through UnregisterDriver, which detaches
 * those handlers before removing them. Both calls ignore drivers whose MekmId is Guid.Empty. Each
 * ConnectionReady event becomes a ModuleStatusEvent, and the position result the indoor locator
 * returns for it is passed on to NetManager.DataProvider and, for modules MEKM knows, to the
 * easy-report service together with any crash record. The three services are resolved once in the
 * constructor and shared by every handler.
 */
using System;
using System.Collections.Generic;
using log4net;
using MekmApi.Common;
using MekmApi.Mekm.Api.Services;
using OBRELIA.Obdario.IndoorLocator.Api;
using OBRELIA.Obdario.IndoorLocator.Events;
using OBRELIA.Obdario.NetManager.Driver;
using ConnectionReadyEventArgs = OBRELIA.Obdario.NetManager.Driver.ConnectionReadyEventArgs;
using EasyReportService = MekmApi.EasyReport.Api.Services.IEasyReportService;

namespace OBRELIA.Obdario.NetManager
{
    internal sealed class DriverAggregation
    {
        #region ctor and singleton

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lazy&lt;T&gt; with a factory uses thread-safe ExecutionAndPublication mode, so the
        /// constructor runs once, on the first read of Instance. If that constructor throws, the
        /// exception is cached and rethrown on every later read.
        /// </summary>
        private static readonly Lazy<DriverAggregation> SingletonLazy = new Lazy<DriverAggregation>(() => new DriverAggregation());

	    private readonly EasyReportService _easyReportService;

        private readonly IIndoorLocatorService _indoorLocatorService;

        private readonly IMekmModuleService _mekmModuleService;

        /// <summary>
        /// Registered drivers, guarded by locking on the list itself. The list only tracks
        /// membership for the duplicate and missing checks; handlers get the driver from the event
        /// sender, not from here.
        /// </summary>
        private List<ObreliaDriver> Drivers { get; } = new List<ObreliaDriver>();

        /// <summary>
        /// Resolves the three services from the IoC container. A resolution failure is logged and
        /// rethrown, which leaves the singleton unusable.
        /// </summary>
        internal DriverAggregation()
        {
            Log.Info("Create");
            try
            {
                _easyReportService = IocUtil.Resolve<EasyReportService>();
                _mekmModuleService = IocUtil.Resolve<IMekmModuleService>();
                _indoorLocatorService = IocUtil.Resolve<IIndoorLocatorService>();
            }
            catch (Exception e)
            {
                Log.Error("IoC error",e);
                throw;
            }
        }

        internal static DriverAggregation Instance => SingletonLazy.Value;

        #endregion

        #region **public methods**

        /// <summary>
        /// The duplicate check happens under the lock and before any subscription, so a second
        /// registration throws without attaching handlers twice. Handlers are attached outside the
        /// lock. If ReportDriverCreated throws, the driver stays listed and subscribed.
        /// </summary>
        internal void RegisterDriver(ObreliaDriver driver)
        {
            if (driver.MekmId == Guid.Empty)
                return;  // local driver

            Log.Info("RegisterDriver");

            lock (Drivers)
            {
                if (Drivers.Contains(driver))
                    throw new Exception("Driver already registered");

                Drivers.Add(driver);
            }

            driver.DriverStarted += driver_DriverStarted;
            driver.DriverStopped += driver_DriverStopped;
            driver.ConnectionReady += driver_ConnectionReady;

            // Only access-point drivers raise the connect, connect-error and disconnect events, so
            // only they get those three extra handlers.
            var ap = driver as AbstractAccessPointDriver;
            if (ap != null)
            {
                ap.AccessPointConnected += driver_AccessPointConnected;
                ap.AccessPointConnectError += driver_AccessPointConnectError;
                ap.AccessPointDisconnected += driver_AccessPointDisconnected;
            }

            // The created event carries the driver's runtime type name, for example the name of
            // the concrete AbstractAccessPointDriver subclass.
            _indoorLocatorService.ReportDriverCreated(new DriverCreatedEvent(driver.MekmId,driver.GetType().Name));
        }

        /// <summary>
        /// Detaches the handlers first, so no event from this driver reaches the services once the
        /// destroyed event is sent. A driver that was never registered is only logged, and its
        /// destroyed event is still reported. A KeyNotFoundException from any step is logged, and
        /// other exceptions propagate to the caller.
        /// </summary>
        internal void UnregisterDriver(ObreliaDriver driver)
        {
            if (driver.MekmId == Guid.Empty)
                return;  // local driver

            Log.Info("UnregisterDriver");

            try
            {
                driver.DriverStarted -= driver_DriverStarted;
                driver.DriverStopped -= driver_DriverStopped;
                driver.ConnectionReady -= driver_ConnectionReady;

                var ap = driver as AbstractAccessPointDriver;
                if (ap != null)
                {
                    ap.AccessPointConnected -= driver_AccessPointConnected;
                    ap.AccessPointConnectError -= driver_AccessPointConnectError;
                    ap.AccessPointDisconnected -= driver_AccessPointDisconnected;
                }

                lock (Drivers)
                {
                    if (!Drivers.Contains(driver))
                        Log.Error("Driver to unregister not found");

                    Drivers.Remove(driver);
                }

                _indoorLocatorService.ReportDriverDestroyedEvent(new DriverDestroyedEvent(driver.MekmId));
            }
            catch (KeyNotFoundException)
            {
                Log.ErrorFormat("Unregister driver for unknown driver {0}", driver);
            }
        }
        #endregion

        #region **private methods**

        /// <summary>
        /// Runs on the driver's event thread and does three reports in order: indoor locator, then
        /// data provider, then easy report. Bootloader connections are skipped entirely because
        /// they carry no module status.
        /// </summary>
        internal void driver_ConnectionReady(object sender, ConnectionReadyEventArgs e)
        {
            if (e.IsBootloaderActive)
                return;

            var driver = (ObreliaDriver) sender;

            Log.Debug($"Status driver {driver.MekmId} module {e.ModuleAddress:X4} status {e.ExtendedStatus?.ModuleStatus}");

            var ev = new ModuleStatusEvent
            {
                LastStatusTime = DateTime.UtcNow,
                DriverId = driver.MekmId,
                ModuleId = new ModuleIdentification(e.ModuleAddress,e.DbId),
                RemoteAddress = e.RemoteAddress?.ToString(),
                VehicleName = e.MekmModuleName,
                MekmStatusIcons = e.MekmStatusIcons,
                Status = e.ExtendedStatus != null ? e.ExtendedStatus.ModuleStatus.RawStatus : (byte) 0,
                DriverName = e.DriverPersonName
            };

            //match the IOS approach, and assume that the module is connected to the access point that we sent the command to
            //this isn't desirable, but better than not having any accesspoint information
            //if we get a V6WifiSignature, that signature will overwrite what we have written to these fields at the end of this method
            if (driver is AbstractAccessPointDriver accessPointDriver)
            {
                ev.WifiAccessPointAddress = accessPointDriver.AccessPointAddress.ToString();
            }

            if (e.V6WifiSignature != null)
            {
                Log.Debug($"Module is connected to {e.V6WifiSignature.CurrentAccessPoint}");

                // If CurrentAccessPoint is null, both the address and the single-element
                // WifiAccessPoints array hold null.
                ev.WifiAccessPointAddress = e.V6WifiSignature.CurrentAccessPoint?.ToString();

                //last access point's mac does *not* appear in visible networks
                ev.WifiAccessPoints = new[] { e.V6WifiSignature.CurrentAccessPoint?.ToString() };

                if (e.V6WifiSignature.VisibleNetworks != null)
                {
                    Log.Debug($"Module reports {e.V6WifiSignature.VisibleNetworks.Count} visible networks");

                    // WifiScanEntries is only assigned when VisibleNetworks exists; zero visible
                    // networks gives an empty list rather than null.
                    ev.WifiScanEntries = new List<WifiScanEntry>();
                    foreach (var visibleNetwork in e.V6WifiSignature.VisibleNetworks)
                    {
                        ev.WifiScanEntries.Add(new WifiScanEntry
                        {
                            AccessPointMacAddress = visibleNetwork.MacAddress.ToString(),
                            Ssid = visibleNetwork.Ssid,
                            SignalStrengthInDb = visibleNetwork.SignalStrengthInDb
                        });
                    }
                }
            }

            // The same position result feeds both the data provider and the easy-report update
            // below.
            var positionReportingResult = _indoorLocatorService.ReportModuleStatusEvent(ev);

            try
            {
                // A null DataProvider skips this call. Any exception from it is logged and
                // swallowed, so the easy-report step still runs.
                NetManager.DataProvider?.ReportModulePosition(e.ModuleAddress,e.DbId,positionReportingResult);
            }
            catch (Exception exception)
            {
                Log.Error("Error in MEKM while reporting module position",exception);
            }

            // The module is looked up by database id and hardware address; a null result skips
            // both crash and position reporting.
            var module = _mekmModuleService.GetModuleByHardwareAddress(e.DbId, (int) e.ModuleAddress);
            if (module != null)
            {
                try
                {
                    // A crash is reported only when the extended status flags a crash and all
                    // three crash values are present. For example, a crash flag with a null
                    // CrashLogPos reports no crash but still updates the position.
                    if (e.ExtendedStatus != null && e.ExtendedStatus.ModuleStatus.IsCrash)
                    {
                        if (e.CrashLogTime != null)
                        {
                            if (e.CrashLogPos != null)
                            {
                                if (e.IsCrashActive != null)
                                {
                                    string remoteHostName = null;
                                    if (e.RemoteAddress is WlanAddress)
                                        remoteHostName = ((WlanAddress) e.RemoteAddress).HostName;

                                    // The driver's name is passed only while the crash is still
                                    // active; for a past crash it is null.
                                    var driverName = e.IsCrashActive.Value ? e.DriverPersonName : null;
                                    _easyReportService.ReportCrash(module.Id, e.CrashLogTime.Value, e.CrashLogPos.Value,
                                        e.IsCrashActive.Value, driverName, e.MekmModuleName, remoteHostName);
                                }
                            }
                        }
                    }

                    // This shares a try block with ReportCrash, so a failing crash report also
                    // skips this position update.
                    _easyReportService.UpdatePosition(module.Id, positionReportingResult);
                }
                catch (Exception exception)
                {
                    Log.Error("Error in MEKM while reporting module position", exception);
                }
            }
            else
            {
                Log.Warn($"Skip reporting crash and position to Easy Report as module {e.ModuleAddress:X4} is unknown to MEKM.");
            }
        }

        /// <summary>
        /// A connect error marks the driver as in error state (true); the connected handler below
        /// clears it with false.
        /// </summary>
        private void driver_AccessPointConnectError(object sender, AccessPointConnectErrorEventArgs e)
        {
            var driver = (ObreliaDriver)sender;
            try
            {
                _indoorLocatorService.ReportDriverErrorState(new DriverErrorStateEvent(driver.MekmId,true));
            }
            catch (KeyNotFoundException)
            {
                Log.WarnFormat("Driver started for unknown driver");
            }
        }

        /// <summary>
        /// Disconnection reports the same error state (true) as a connect error.
        /// </summary>
        private void driver_AccessPointDisconnected(object sender, EventArgs e)
        {
            var driver = (ObreliaDriver)sender;
            try
            {
                _indoorLocatorService.ReportDriverErrorState(new DriverErrorStateEvent(driver.MekmId, true));
            }
            catch (KeyNotFoundException)
            {
                Log.WarnFormat("Driver started for unknown driver");
            }
        }

        private void driver_AccessPointConnected(object sender, EventArgs e)
        {
            var driver = (ObreliaDriver)sender;
            try
            {
                _indoorLocatorService.ReportDriverErrorState(new DriverErrorStateEvent(driver.MekmId, false));
            }
            catch (KeyNotFoundException)
            {
                Log.WarnFormat("Driver started for unknown driver");
            }
        }

        /// <summary>
        /// Each lifecycle handler casts the sender to ObreliaDriver, so it expects to be raised
        /// only by a registered driver. A KeyNotFoundException from the indoor locator is logged as
        /// a warning instead of propagating into the driver.
        /// </summary>
        private void driver_DriverStarted(object sender, EventArgs e)
        {
            var driver = (ObreliaDriver)sender;
            try
            {
                _indoorLocatorService.ReportDriverStartedEvent(new DriverStartedEvent(driver.MekmId,driver.MekmName));
            }
            catch (KeyNotFoundException)
            {
                Log.WarnFormat("Driver started for unknown driver");
            }
        }

        private void driver_DriverStopped(object sender, EventArgs e)
        {
            var driver = (ObreliaDriver)sender;
            try
            {
                _indoorLocatorService.ReportDriverStoppedEvent(new DriverStoppedEvent(driver.MekmId));
            }
            catch (KeyNotFoundException)
            {
                Log.WarnFormat("Driver stopped for unknown driver");
            }
        }
        #endregion
    }
}
