using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Util;
using OBRELIA.Obdario.NetManager.Driver.Bluetooth.AccessPoint;
using OBRELIA.Obdario.NetManager.Util.Bluetooth;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// Drives the access point through ParaniConnection and takes module connections on a
    /// ParaniBluetoothConnServerDriver bound to _listenEp. Connect requests are queued as text
    /// commands, and DoPoll sends at most one per poll.
    /// </summary>
    public class ParaniDriver : AbstractAccessPointDriver
    {
        private readonly IPEndPoint _listenEp;
        private readonly ParaniConnection _parani;
        private Queue<String> _commandQueue;

        /// <summary>
        /// Timeout for a queued CONN attempt. It is passed to StartConnectionTimeoutTimer, which
        /// also receives QuickConnectTimeout, a value counted in seconds.
        /// </summary>
        private readonly uint _connectTimeout = 9;

        /// <summary>
        /// Inquiry interval and length go into the PINQ command, which is only sent at login. Their
        /// setters therefore refuse changes while the driver is active.
        /// </summary>
        private uint _inquiryInterval = 20;
        private uint _inquiryLength = 5;
        /// <summary>
        /// Holds channels 1 to 13 with no duplicates, as enforced by the ExcludedWifiChannels
        /// setter. An empty list is sent as "AFH 0".
        /// </summary>
        private readonly List<uint> _excludedWifiChannels = new List<uint>();
        
        private readonly bool _pollingEnabled = true;
        
        /// <summary>
        /// Maps each module to the time it was requested through InternalConnectToModule.
        /// IsInQuickConnectQueue consumes an entry on first lookup, expired or not. Access only
        /// under _quickConnectModulesLock.
        /// </summary>
        private readonly Dictionary<BluetoothAddress, DateTime> _quickConnectModules = new Dictionary<BluetoothAddress, DateTime>();
        private readonly object _quickConnectModulesLock = new object();

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ParaniBluetoothConnServerDriver _connServerDriver;

        /// <summary>
        /// Seconds after a connect request during which a found module is connected without asking
        /// ShouldInitiateConnection.
        /// </summary>
        public uint QuickConnectTimeout { get; set; } = 60;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ParaniDriver" /> class.
        /// </summary>
        /// <param name="mekmName">Name</param>
        /// <param name="mekmId">ID</param>
        /// <param name="accessPointHostName">Name or IP Adress of the access point</param>
        /// <param name="listenEp">
        ///     Endpoint where the access point should listen (eg. in case of multiple wlan interfaces of
        ///     the host)
        /// </param>
        /// <param name="modulesAreActive">Is modules active</param>
        public ParaniDriver(string mekmName, Guid mekmId, string accessPointHostName, IPEndPoint listenEp, bool modulesAreActive)
            : base(mekmName, mekmId, modulesAreActive)
        {
            _listenEp = listenEp;
            AccessPointAddress = accessPointHostName;
            _parani = new ParaniConnection(accessPointHostName);
            _parani.LoggedIn += AccessPointOnLoggedIn;
            _parani.ModuleFound += ParaniOnModuleFound;

            using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
            {
                Log.InfoFormat("API Constructor Address/Endpoint");
                Init();
            }
        }

        internal override AbstractAccessPointConnection AccessPoint
        {
            get { return _parani; }
        }

        /// <summary>
        /// The quick connect check comes first and removes the entry as a side effect. An expired
        /// entry therefore falls through to the normal ShouldInitiateConnection decision.
        /// </summary>
        private void ParaniOnModuleFound(object sender, BluetoothModuleEventArgs bluetoothModuleEventArgs)
        {
            BluetoothAddress address = bluetoothModuleEventArgs.Address;

            if (IsInQuickConnectQueue(address))
            {
                Log.Debug(".. accepted (Schnellverbindung)");
                ConnectToModule(address);
            }
            else if (ShouldInitiateConnection(bluetoothModuleEventArgs))
            {
                ConnectToModule(address);
            }
        }

        /// <summary>
        /// Reconfigures the access point on every login. A failed StatCheck is only reported as a
        /// warning. Any setting not answered with "+OK" throws, and AFH, PINQ and SCAN are then
        /// never sent.
        /// </summary>
        private void AccessPointOnLoggedIn(object sender, EventArgs eventArgs)
        {
            try
            {
                _parani.StatCheck();
            }
            catch (Exception ex)
            {
                TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING,
                    DriverErrorEventArgs.DriverErrorType.AccessPointConfigurationChanged, new object[] { ex.Message }));
            }

            // Points the access point at _listenEp, where the conn server listens.
            // CheckConfiguration later expects SERV to report this same endpoint.
            _parani.SetServerAddress(_listenEp);
            _parani.SetClientMode();
            
            if (!_parani.SendCommand("PRSV off").StartsWith("+OK"))
            {
                throw new Exception("Protocol error");
            }
            if (!_parani.SendCommand("DTINFO on").StartsWith("+OK"))
            {
                throw new Exception("Protocol error");
            }
            if (!_parani.SendCommand("KATO 20 3 5").StartsWith("+OK"))
            {
                throw new Exception("Protocol error");
            }
            if (!_parani.SendCommand("LINKTO 3").StartsWith("+OK"))
            {
                throw new Exception("Protocol error");
            }
            if (!_parani.SendCommand("REPT 0").StartsWith("+OK"))
            {
                throw new Exception("Protocol error");
            }
            if (!_parani.SendCommand("PSIST off").StartsWith("+OK"))
            {
                throw new Exception("Protocol error");
            }

            Log.Info("Connected and Authenticated.");

            SetRemoteAfh();
            
            // With the defaults this sends "PINQ on 20 5 0x9E8B33".
            if (_pollingEnabled)
            {
                _parani.SendCommand(String.Format("PINQ on {0} {1} 0x9E8B33", _inquiryInterval, _inquiryLength));
            }
            else
            {
                _parani.SendCommand("PINQ off");
            }
            // CheckConfiguration compares SCAN against GetScanMode as well, so both must keep
            // using the same strings.
            _parani.SendCommand("SCAN " + GetScanMode());

            Log.Debug("Starting access point failed timer");
        }

        /// <summary>
        /// Init is called from the constructor. Being sealed, it cannot be overridden to run
        /// against a partly constructed subclass.
        /// </summary>
        protected sealed override void Init()
        {
            _connServerDriver = new ParaniBluetoothConnServerDriver(DriverNdc, Guid.Empty, _listenEp);
            _connServerDriver.IncomingConnection += connServerDriver_IncomingConnection;
            _connServerDriver.Error += connServerDriver_DriverError;

            _commandQueue = new Queue<string>();
            base.Init();
        }

        /// <summary>
        /// The connection is handled synchronously. While it runs, the MAC stays in
        /// ModulesCurrentlyRequiredByDriver so DoPoll does not send DISC for its slot. The next
        /// connection attempt is also pushed ConnectionRepeatInterval ahead.
        /// </summary>
        private void connServerDriver_IncomingConnection(object sender, IncomingConnectionEventArgs e)
        {
            var remoteAddress = (BluetoothAddress) e.ModuleAddress;
            System.Net.NetworkInformation.PhysicalAddress mac = remoteAddress.MacAddress;

            Log.Debug("Incoming Connection from " + remoteAddress);

            StopConnectionTimeoutTimer(remoteAddress);
            TargetModules[mac] = DateTime.Now.AddSeconds(ConnectionRepeatInterval);
            Log.DebugFormat("Connection to module {0} must not be disconnected", mac);
            lock (ModulesCurrentlyRequiredByDriver)
            {
                if (!ModulesCurrentlyRequiredByDriver.Contains(mac))
                {
                    ModulesCurrentlyRequiredByDriver.Add(mac);
                }
            }

            HandlePossibleBootloaderConnection(e.ModuleConnection, e.ModuleAddress);

            Log.DebugFormat("Connection to module {0} can be released", mac);
            lock (ModulesCurrentlyRequiredByDriver)
            {
                ModulesCurrentlyRequiredByDriver.Remove(mac);
            }
        }

        /// <summary>
        /// The conn server must bind before the base start runs. On failure a BindingFailed error
        /// is raised and the exception rethrown, so base.InternalStart is never reached.
        /// </summary>
        protected override void InternalStart()
        {
            using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
            {
                Log.Info("API Start()");
                ConfigurationChangedExceptionThrown = false;
                try
                {
                    _connServerDriver.Start();
                }
                catch (Exception)
                {
                    Log.Error("Could not start internal ConnServer");
                    TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR,
                        DriverErrorEventArgs.DriverErrorType.BindingFailed, null));
                    throw;
                }
            }
            base.InternalStart();
        }

        /// <summary>
        /// The base is stopped first. Errors from stopping the conn server are only logged, so the
        /// stop itself still completes.
        /// </summary>
        protected override void InternalStop()
        {
            base.InternalStop();

            try
            {
                _connServerDriver.Stop();
            }
            catch (Exception ex)
            {
                Log.Error("Unhandled exception", ex);
            }
        }

        /// <summary>
        /// Nothing is connected here. The module is registered for quick connect and a timeout
        /// timer is started. The CONN is queued only when the access point next reports the module
        /// through ModuleFound.
        /// </summary>
        protected override void InternalConnectToModule(ModuleAddress moduleAddress)
        {
            var btAddress = (BluetoothAddress) moduleAddress;

            ThreadPool.QueueUserWorkItem(state =>
            {
                using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
                {
                    using (ThreadContext.Stacks["Module"].Push(moduleAddress.ToString()))
                    {
                        try
                        {
                            TriggerModuleInfo(new ModuleInfoEventArgs(moduleAddress,
                                ModuleInfoEventArgs.ModuleAction.Connecting,
                                DateTime.Now.AddSeconds(PollPeriod), null));

                            lock (_quickConnectModulesLock)
                            {
                                // Add module to the quick connect module list. There it stays for "QuickConnectTimeout" seconds.
                                _quickConnectModules.Remove(btAddress);
                                _quickConnectModules.Add(btAddress, DateTime.Now);
                                StartConnectionTimeoutTimer(btAddress, QuickConnectTimeout);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Unhandled exception", ex);
                        }
                    }
                }
            });
        }

        protected override bool ShouldUseStagedHybridFlashing()
        {
            return true;
        }

        public override void Dispose()
        {
            _connServerDriver.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Every slot whose MAC is not in ModulesCurrentlyRequiredByDriver is disconnected. After
        /// that at most one queued command is sent, so queued CONNs go out one per poll.
        /// </summary>
        protected override void DoPoll()
        {
            List<ParaniConnectionEntry> connections = _parani.EnumConnections();

            lock (ModulesCurrentlyRequiredByDriver)
            {
                // Kick Verbindungen zu Modulen raus, die nicht mehr benötigt werden
                foreach (var connection in connections)
                {
                    if (!ModulesCurrentlyRequiredByDriver.Contains(connection.MacAddress))
                    {
                        Log.Info(string.Format("Disconnecting slot {0} module {1}", connection.SlotNo, connection.MacAddress));
                        _parani.SendCommand(string.Format("DISC {0}", connection.SlotNo));
                    }
                }
            }

            if (_pollingEnabled)
            {
                _parani.EnumNeighborhood();
            }

            if (_commandQueue.Count > 0)
            {
                var command = _commandQueue.Dequeue();
                _parani.SendCommand(command);
            }
        }

        private string GetScanMode()
        {
            if (ModulesAreActive)
            {
                return "inquiry page";
            }
            return "noscan";
        }

        /// <summary>
        /// Builds a space separated list. For example, channels {1, 6, 11} become "AFH 1 6 11", and
        /// an empty list becomes "AFH 0". The reply is not checked.
        /// </summary>
        private void SetRemoteAfh()
        {
            String excludedChannelsString = "";

            if (_excludedWifiChannels.Count > 0)
            {
                foreach (uint channel in _excludedWifiChannels)
                {
                    excludedChannelsString += String.Format("{0} ", channel);
                }

                excludedChannelsString = excludedChannelsString.TrimEnd(new char[] { ' ' });
            }
            else
            {
                excludedChannelsString = "0";
            }

            Log.Debug("AFH " + excludedChannelsString);

            _parani.SendCommand("AFH " + excludedChannelsString);
        }

        /// <summary>
        /// A CONN for the same MAC is queued only once while it is still waiting. The timeout timer
        /// is started only when the command is newly queued. TargetModules still gets the new retry
        /// time every call.
        /// </summary>
        private void ConnectToModule(BluetoothAddress address)
        {
            Log.Debug(String.Format("Connect to {0}", address));

            DateTime nextTry = DateTime.Now.AddSeconds(ConnectionRetryInterval);

            TriggerModuleInfo(new ModuleInfoEventArgs(address, ModuleInfoEventArgs.ModuleAction.Connecting, nextTry, null));

            // Ghost Timeout for Connection
            TargetModules[address.MacAddress] = nextTry;
            var delimitedMac = Util.Net.NetUtil.CreateDelimitedMac(address.MacAddress, ':');
            
            if (!_commandQueue.Contains("CONN " + delimitedMac))
            {
                _commandQueue.Enqueue("CONN " + delimitedMac);
                StartConnectionTimeoutTimer(address, _connectTimeout);
            }
        }

        protected override bool CheckConfiguration()
        {
            String servStatus;
            servStatus = _parani.SendCommand("SERV");
            if (servStatus.StartsWith("+OK"))
            {
                if (!servStatus.Equals(String.Format("+OK {0}", _listenEp)))
                {
                    return false;
                }
            }
            servStatus = _parani.SendCommand("SCAN");
            if (servStatus.StartsWith("+OK"))
            {
                if (!servStatus.Equals("+OK " + GetScanMode()))
                {
                    return false;
                }
            }
            return true;
        }

        #region Interface

        /// <summary>
        /// True only if the module was requested at most QuickConnectTimeout seconds ago. The entry
        /// is removed in both cases, so each request can trigger at most one quick connect.
        /// </summary>
        protected bool IsInQuickConnectQueue(BluetoothAddress moduleAddress)
        {
            bool enableQuickConnection = false;

            lock (_quickConnectModulesLock)
            {
                if (_quickConnectModules.ContainsKey(moduleAddress))
                {
                    // Das Modul steht der Schnellverbindungsliste.
                    DateTime runTime = _quickConnectModules[moduleAddress];
                    if (DateTime.Now <= runTime.AddSeconds(QuickConnectTimeout))
                    {
                        enableQuickConnection = true;
                    }
                    else
                    {
                        // Nur noch "QuickConnectTimeout" Zeit, es noch zu verbinden. Andernfals wir vorzeitiges Verbindungsaufbauen deaktiviert.
                        Log.Debug("Quick connect request, but expired");
                    }
                    _quickConnectModules.Remove(moduleAddress);
                }
            }

            return enableQuickConnection;
        }

        public uint InquiryInterval
        {
            get { return _inquiryInterval; }
            set
            {
                if (IsActive)
                {
                    throw new Exception("Property not settable if active");
                }
                _inquiryInterval = value;
            }
        }

        public uint InquiryLength
        {
            get { return _inquiryLength; }
            set
            {
                if (IsActive)
                {
                    throw new Exception("Property not settable if active");
                }

                _inquiryLength = value;
            }
        }

        /// <summary>
        /// The getter returns a copy. The setter rejects the whole array, leaving the list
        /// unchanged, if any channel is outside 1 to 13. Duplicates are dropped and
        /// first-occurrence order is kept. A null array makes Array.Exists throw
        /// ArgumentNullException.
        /// </summary>
        public uint[] ExcludedWifiChannels
        {
            get { return _excludedWifiChannels.ToArray(); }
            set
            {
                if (IsActive)
                {
                    throw new Exception("Property not settable if active");
                }

                if (Array.Exists(value, channel => channel < 1 || channel > 13))
                {
                    throw new ArgumentOutOfRangeException("ExcludedWifiChannels");
                }

                _excludedWifiChannels.Clear();
                foreach (uint channel in value)
                {
                    if (!_excludedWifiChannels.Contains(channel))
                    {
                        _excludedWifiChannels.Add(channel);
                    }
                }
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Events without a module address are logged and dropped instead of being forwarded.
        /// </summary>
        protected void connServerDriver_ModuleInfoChanged(object sender, ModuleInfoEventArgs e)
        {
            if( e.ModuleAddress == null )
            {
                Log.Warn( String.Format("ModuleInfoChanged with e.ModuleAddress is NULL, Action {0}", e.CurrentAction));
                return;
            }

            TriggerModuleInfo(e);
        }

        /// <summary>
        /// Errors from the conn server are forwarded only while the driver is active.
        /// </summary>
        private void connServerDriver_DriverError(object sender, DriverErrorEventArgs e)
        {
            if (IsActive)
            {
                TriggerError(e);
            }
        }

        #endregion
    }
}
