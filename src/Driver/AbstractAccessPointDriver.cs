using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver.Bluetooth;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Properties;
using OBRELIA.Obdario.NetManager.Util.Bluetooth;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// Polls one access point on a one-shot timer, reconnecting when its connection is not ready
    /// and checking its configuration at most every two minutes. TargetModules holds, per Bluetooth
    /// MAC, the time before which no new connection attempt is approved.
    /// </summary>
    public abstract class AbstractAccessPointDriver : ObreliaDriver
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected bool IsActive;
        protected bool ConfigurationChangedExceptionThrown;
        protected bool IsConnected;
        protected DateTime LastConfigurationCheck;
        protected bool ModulesAreActive;
        protected Timer TimClock;
        protected IPAddress ListenAddress = IPAddress.Any;
        protected MacFilter MacFilterImpl = new DefaultBluetoothMacFilter();
        protected List<PhysicalAddress> ModulesCurrentlyRequiredByDriver = new List<PhysicalAddress>();
        protected Dictionary<PhysicalAddress, DateTime> TargetModules = new Dictionary<PhysicalAddress, DateTime>();
        private readonly Dictionary<BluetoothAddress, Timer> _connectionTimeoutTimers = new Dictionary<BluetoothAddress, Timer>();
        private uint _pollPeriod = 30;

        protected AbstractAccessPointDriver(string name, Guid mekmId, bool modulesAreActive)
            : base(name, mekmId, false, modulesAreActive, modulesAreActive)
        {
            ModulesAreActive = modulesAreActive;
        }

        internal abstract AbstractAccessPointConnection AccessPoint { get; }

        /// <summary>
        ///     Host name or IP address of the access point
        /// </summary>
        public string AccessPointAddress { get; protected set; }

        /// <summary>
        /// Null means no filter, both when reading and when writing.
        /// </summary>
        public List<string> MacFilter
        {
            get
            {
                if (MacFilterImpl.Enabled)
                {
                    return MacFilterImpl.Entries;
                }
                return null;
            }
            set
            {
                using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
                {
                    // The old entries are always dropped, so a new list replaces them rather than
                    // adding to them.
                    MacFilterImpl.Clear();
                    if (value == null)
                    {
                        Log.Info("API Clear MAC filter");
                        MacFilterImpl.Enabled = false;
                    }
                    else
                    {
                        Log.InfoFormat("API Set MAC filter to {0} entries", value.Count);
                        MacFilterImpl.Entries = value;
                        MacFilterImpl.Enabled = true;
                    }
                }
            }
        }

        public List<string> CodFilter { get; set; }

        /// <summary>
        ///     Interval between search for modules in s
        /// </summary>
        public uint PollPeriod
        {
            get
            {
                return _pollPeriod;
            }
            set
            {
                // The value is unsigned, so only 0 is rejected. It is in seconds and becomes
                // PollPeriod * 1000 ms of timer delay.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("PollPeriod");
                }
                Log.DebugFormat("Set PollPeriod {0}", value);
                _pollPeriod = value;
            }
        }

        /// <summary>
        ///     AccessPoint is freshly connected and logged in
        /// </summary>
        /// <remarks>
        ///     This will be fired each time a connection has been succesfully established
        /// </remarks>
        public event EventHandler AccessPointConnected;

        /// <summary>
        ///     Raised when a connection attempt to the AccessPoint fails
        /// </summary>
        public event EventHandler<AccessPointConnectErrorEventArgs> AccessPointConnectError;

        public event EventHandler AccessPointDisconnected;

        /// <summary>
        ///     Interval between connect retries after a failed connect attempt in s
        /// </summary>
        public uint ConnectionRetryInterval { get; set; } = 30;

        /// <summary>
        ///     Interval between smart connection retries in s
        /// </summary>
        public uint ConnectionRepeatInterval { get; set; } = 60;

        protected abstract void DoPoll();

        protected virtual void Init()
        {
            Log.Debug("Init");
            // Created stopped. It first fires from InternalStart, and each callback re-arms it
            // once, so a slow poll delays the next one instead of overlapping it.
            TimClock = new Timer(timClock_TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            AccessPoint.LoggedIn += AccessPointOnLoggedIn;
            AccessPoint.Disconnected += AccessPointOnDisconnected;
        }

        private void AccessPointOnLoggedIn(object sender, EventArgs eventArgs)
        {
            AccessPointConnected?.Invoke(this, EventArgs.Empty);
        }

        private void AccessPointOnDisconnected(object sender, EventArgs eventArgs)
        {
            AccessPointDisconnected?.Invoke(this, EventArgs.Empty);
        }

        internal void timClock_TimerCallback(object state)
        {
            using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
            {
                // Returns without re-arming, so the timer stays idle after a stop.
                if (!IsActive) return;
                // Reconnect if no connection
                if (!AccessPoint.IsConnectionReady)
                {
                    Log.Info("Connection not ready, reconnecting");
                    AccessPoint.Disconnect();
                    try
                    {
                        AccessPoint.Connect();
                    }
                    catch (Exception e)
                    {
                        Log.InfoFormat("Error during connect: {0}", e.Message);
                        AccessPointConnectError?.Invoke(this, new AccessPointConnectErrorEventArgs(e));
                        // A failed connect is retried after PollPeriod, not
                        // ConnectionRetryInterval. With the default of 30 that is 30000 ms.
                        TimClock.Change(PollPeriod * 1000, Timeout.Infinite);
                        return;
                    }
                }

                // Poll if connection established
                if (AccessPoint.IsConnectionReady)
                {
                    try
                    {
                        bool configurationIsOk = true;
                        // LastConfigurationCheck starts at DateTime.MinValue, so the first poll
                        // after creation always checks.
                        if (DateTime.Now > LastConfigurationCheck.AddMinutes(2))
                        {
                            Log.Debug("Configuration Check");
                            configurationIsOk = CheckConfiguration();
                            // The error is raised and the connection dropped only for the first
                            // failed check since the last start.
                            if (!configurationIsOk && !ConfigurationChangedExceptionThrown)
                            {
                                ConfigurationChangedExceptionThrown = true;
                                Log.Warn("Configuration Check failed, disconnecting...");
                                TriggerError(new DriverErrorEventArgs(
                                    DriverErrorEventArgs.DriverErrorLevel.ERROR,
                                    DriverErrorEventArgs.DriverErrorType.AccessPointConfigurationChanged,
                                    null));
                                AccessPoint.Disconnect();
                            }
                            // Updated whether or not the check passed, so the next check comes two
                            // minutes later either way.
                            LastConfigurationCheck = DateTime.Now;
                        }

                        if (configurationIsOk)
                        {
                            DoPoll();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any poll failure drops the connection; the next tick reconnects.
                        Log.InfoFormat("Exception during poll: {0}", e.Message);
                        AccessPoint.Disconnect();
                    }
                }
                TimClock.Change(PollPeriod * 1000, Timeout.Infinite);
            }
        }

        protected abstract bool CheckConfiguration();

        protected override void InternalStart()
        {
            Log.InfoFormat("PollPeriod {0}s", PollPeriod);
            Log.InfoFormat("ConnectionRepeatInterval {0}s", ConnectionRepeatInterval);
            // IsActive must be true before the timer is armed, or the first callback would return
            // at once.
            Log.InfoFormat("ConnectionRetryInteravl {0}s", ConnectionRetryInterval); IsActive = true;
            // Cleared so that a restarted driver can report a changed configuration again.
            ConfigurationChangedExceptionThrown = false;
            // The first tick comes 500 ms after start, not a full PollPeriod.
            TimClock.Change(500, Timeout.Infinite);
        }

        protected override void InternalStop()
        {
            using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
            {
                Log.Info("Stop");
                // Cleared before stopping the timer, so a callback that is already queued returns
                // without re-arming it.
                IsActive = false;
                TimClock.Change(Timeout.Infinite, Timeout.Infinite);
                AccessPoint.Disconnect();
            }
        }

        /// <summary>
        /// At most one timeout timer per module: starting again replaces the running one. For
        /// example, 20 s fires once after 20000 ms.
        /// </summary>
        protected void StartConnectionTimeoutTimer(BluetoothAddress moduleAddress, uint timeoutInSeconds)
        {
            lock (_connectionTimeoutTimers)
            {
                // stop and remove timer, if it already exists (instead adding a second timer)
                if (_connectionTimeoutTimers.ContainsKey(moduleAddress))
                {
                    _connectionTimeoutTimers[moduleAddress].Change(Timeout.Infinite, Timeout.Infinite);
                    _connectionTimeoutTimers[moduleAddress].Dispose();
                    _connectionTimeoutTimers.Remove(moduleAddress);
                }
                Timer timer = new Timer(TimeoutTimerCallback, moduleAddress, timeoutInSeconds * 1000, Timeout.Infinite);
                _connectionTimeoutTimers[moduleAddress] = timer;
            }
        }

        protected void StopConnectionTimeoutTimer(BluetoothAddress btAddress)
        {
            lock (_connectionTimeoutTimers)
            {
                if (_connectionTimeoutTimers.ContainsKey(btAddress))
                {
                    _connectionTimeoutTimers[btAddress].Change(Timeout.Infinite, Timeout.Infinite);
                    _connectionTimeoutTimers[btAddress].Dispose();
                    _connectionTimeoutTimers.Remove(btAddress);
                }
            }
        }

        internal void TimeoutTimerCallback(object state)
        {
            var moduleAddress = (BluetoothAddress)state;
            // When it expires, no connection to this MAC is approved before
            // ConnectionRetryInterval seconds from now.
            var nextConnectTry = DateTime.Now.AddSeconds(ConnectionRetryInterval);
            TriggerModuleInfo(new ModuleInfoEventArgs(moduleAddress, ModuleInfoEventArgs.ModuleAction.ConnectError, nextConnectTry));
            // delay next try
            lock (TargetModules)
            {
                TargetModules[moduleAddress.MacAddress] = nextConnectTry;
            }
            lock (_connectionTimeoutTimers)
            {
                // May find nothing if StopConnectionTimeoutTimer already removed this timer.
                if (_connectionTimeoutTimers.Remove(moduleAddress, out var timer))
                {
                    timer.Dispose();
                }
            }
        }

        /// <summary>
        ///     Releases all ressources of the driver, effectively stops the driver
        /// </summary>
        public override void Dispose()
        {
            Log.DebugFormat("API Dispose()");
            // Stop runs first, so the poll timer and the access point connection are shut down
            // before the base releases its resources.
            Stop();
            base.Dispose();
            Log.DebugFormat("API Dispose() End");
        }

        protected override void ScheduleNextConnectTry(ModuleAddress remoteAddress, DateTime nextConnectTry)
        {
            // Only Bluetooth addresses are held back here; other address types get just the base
            // behaviour.
            base.ScheduleNextConnectTry(remoteAddress, nextConnectTry);
            var btAddress = remoteAddress as BluetoothAddress;
            if (btAddress == null) return;
            Log.DebugFormat("Schedule next connect try of module at {0}", nextConnectTry);
            lock (TargetModules)
            {
                TargetModules[btAddress.MacAddress] = nextConnectTry;
            }
        }

        internal override string GetDefaultAccDeviceKey()
        {
            return DeviceVersionStringFactory.DevicekeyAccBt;
        }

        protected bool IsCodFilterMatching(string cod)
        {
            // A null or empty filter accepts every CoD. Matching is exact, case-sensitive string
            // equality.
            if (CodFilter == null || CodFilter.Count <= 0) return true;

            foreach (var codEntry in CodFilter)
            {
                if (cod.Equals(codEntry))
                {
                    return true;
                }
            }
            return false;
        }

        protected bool ShouldInitiateConnection(BluetoothModuleEventArgs btModule)
        {
            // Modules that connect on their own are never dialled by the driver.
            if (ModulesAreActive) return false;
            // check if connection try is justified
            var macAddress = btModule.Address.MacAddress;
            var cod = btModule.CoD;
            // A module without a CoD skips the CoD filter and is judged by the MAC filter alone.
            if (cod != null && !IsCodFilterMatching(cod))
            {
                lock (TargetModules)

                {
                    // A mismatch is reported at most once per five minutes per MAC; the
                    // five-minute entry also holds that MAC back.
                    if (!TargetModules.ContainsKey(macAddress) ||
                        TargetModules[macAddress] <= DateTime.Now)
                    {
                        TriggerModuleInfo(new ModuleInfoEventArgs(btModule.Address,
                            ModuleInfoEventArgs.ModuleAction.CoDFilterMismatch,
                            DateTime.Now.AddSeconds(PollPeriod)));
                        TargetModules[macAddress] = DateTime.Now.AddMinutes(5);
                    }
                }
                Log.Debug("..CoD Filter mismatch!");
            }
            else if (!MacFilterImpl.IsMatching(macAddress))
            {
                lock (TargetModules)

                {
                    if (!TargetModules.ContainsKey(macAddress) ||
                        TargetModules[macAddress] <= DateTime.Now)
                    {
                        TriggerModuleInfo(new ModuleInfoEventArgs(btModule.Address,
                            ModuleInfoEventArgs.ModuleAction.MacFilterMismatch,
                            DateTime.Now.AddSeconds(PollPeriod)));
                        TargetModules[macAddress] = DateTime.Now.AddMinutes(5);
                    }
                }
                Log.Debug("..MAC Filter mismatch!");
            }
            else
            {
                lock (TargetModules)
                {
                    // Approved only when the MAC has no entry or its hold-back time has passed.
                    // Approving does not write an entry.
                    if (TargetModules.ContainsKey(macAddress) &&
                        TargetModules[macAddress] > DateTime.Now)
                    {
                        Log.Debug($"..locked until {TargetModules[macAddress]}");
                    }
                    else
                    {
                        Log.Debug("..accepted!");
                        TriggerModuleInfo(new ModuleInfoEventArgs(btModule.Address, ModuleInfoEventArgs.ModuleAction.Connecting, DateTime.Now.AddSeconds(ConnectionRetryInterval)));
                        return true;
                    }
                }
            }
            return false;
        }

        protected override bool ShouldUseStagedHybridFlashing()
        {
            // Access point drivers always use staged hybrid flashing.
            return true;
        }
    }
}
