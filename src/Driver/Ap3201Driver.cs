using System;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using InTheHand.Net;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver.Bluetooth;
using OBRELIA.Obdario.NetManager.Util.Bluetooth;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// Access-point driver. The AP3201 connection reports found, connecting, connected and failed
    /// modules through events, and each handler moves the retry time before it notifies listeners.
    /// </summary>
    public sealed class Ap3201Driver : AbstractAccessPointDriver
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Ap3201Connection _ap3201;

        public Ap3201Driver(string mekmName, Guid mekmId, string accessPointHostname, bool modulesAreActive) :
            base(mekmName, mekmId, modulesAreActive)
        {
            Log.Debug(
                $"Creating AP3201 Driver \"{mekmName}\" {accessPointHostname}:default Active={modulesAreActive}");
            AccessPointAddress = accessPointHostname;
            // The driver's DriverNdc is handed to the connection so its log lines carry the same
            // driver context.
            _ap3201 = new Ap3201Connection(accessPointHostname)
            {
                DriverNdc = DriverNdc
            };
            _ap3201.LoggedIn += Ap3201OnLoggedIn;
            _ap3201.NeighborhoodUpdated += Ap3201OnNeighborhoodUpdated;
            _ap3201.ModuleFound += Ap3201OnModuleFound;
            _ap3201.ModuleConnecting += Ap3201OnModuleConnecting;
            _ap3201.ModuleConnected += Ap3201OnModuleConnected;
            _ap3201.ModuleConnectError += Ap3201OnModuleConnectError;
            // The driver stays registered with BluetoothAggregation until Dispose. AmINearest and
            // UpdateView work on the registered drivers.
            BluetoothAggregation.RegisterDriver(this);
            Init();
        }

        internal override AbstractAccessPointConnection AccessPoint => _ap3201;

        protected override void InternalConnectToModule(ModuleAddress moduleAddress)
        {
            _ap3201.ConnectToModule((BluetoothAddress)moduleAddress);
        }

        /// <summary>
        /// A failed connect moves the next attempt out by ConnectionRetryInterval. A connect in
        /// progress (below) uses ConnectionRepeatInterval instead.
        /// </summary>
        private void Ap3201OnModuleConnectError(object sender, BluetoothModuleEventArgs bluetoothModuleEventArgs)
        {
            ScheduleNextConnectTry(bluetoothModuleEventArgs.Address, DateTime.Now.AddSeconds(ConnectionRetryInterval));
            SendModuleInfo(bluetoothModuleEventArgs.Address, ModuleInfoEventArgs.ModuleAction.ConnectError);
        }

        private void Ap3201OnModuleConnecting(object sender, BluetoothModuleEventArgs bluetoothModuleEventArgs)
        {
            ScheduleNextConnectTry(bluetoothModuleEventArgs.Address, DateTime.Now.AddSeconds(ConnectionRepeatInterval));
            SendModuleInfo(bluetoothModuleEventArgs.Address, ModuleInfoEventArgs.ModuleAction.Connecting);
        }

        private void Ap3201OnModuleConnected(object sender, ModuleConnectedEventArgs moduleConnectedEventArgs)
        {
            // The RFCOMM link is up, so the module's connection timeout is stopped before the
            // slower TCP connect starts.
            StopConnectionTimeoutTimer(moduleConnectedEventArgs.BluetoothAddress);
            // The TCP connect can block for up to its 5000 ms (5 s) timeouts, so it runs on its
            // own background thread and not in the event handler. Being a background thread, it
            // does not keep the process alive.
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                var btModule = moduleConnectedEventArgs.BluetoothAddress;
                TcpClient tcpConnection = null;
                try
                {
                    IoControllerConnection cs3Connection;
                    // RFCOMM connection to AccessPoint succeeded
                    using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
                    using (ThreadContext.Stacks["Module"].Push(btModule.ToString()))
                    {
                        // Open TCP connection to get ObdaRio connection (possibly blockingly, but we are in own thread)
                        tcpConnection = new TcpClient
                        {
                            NoDelay = true,
                            SendTimeout = 5000,
                            ReceiveTimeout = 5000
                        };
                        Log.Debug($"Connecting to {moduleConnectedEventArgs.TcpHost}:{moduleConnectedEventArgs.TcpPort}");
                        tcpConnection.Connect(moduleConnectedEventArgs.TcpHost,
                            moduleConnectedEventArgs.TcpPort);
                        Log.Debug($"Connected to {moduleConnectedEventArgs.TcpHost}:{moduleConnectedEventArgs.TcpPort}");
                        // Successfull, arrange next try and notify client class
                        ScheduleNextConnectTry(btModule, DateTime.Now.AddSeconds(ConnectionRepeatInterval));
                        // The connection is built inside the log context, but the session below
                        // runs after the Driver and Module entries have been popped.
                        cs3Connection = new IoControllerConnection(tcpConnection.Client);
                        ((HybridConnection)cs3Connection).MaxCommandTries = 4;
                    }
                    HandlePossibleBootloaderConnection(cs3Connection, btModule);
                }
                catch (SocketException)
                {
                    // Only a socket failure counts as a connect error: the client is closed, a
                    // retry is scheduled and listeners are told. Any other exception is only
                    // logged, with no new schedule.
                    using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
                    using (ThreadContext.Stacks["Module"].Push(btModule.ToString()))
                    {
                        Log.Debug("TCP Connection failed!");
                        // tcpConnection is still null if the TcpClient constructor itself threw.
                        tcpConnection?.Close();
                        ScheduleNextConnectTry(btModule, DateTime.Now.AddSeconds(ConnectionRetryInterval));
                        SendModuleInfo(btModule, ModuleInfoEventArgs.ModuleAction.ConnectError);
                    }
                }
                catch (Exception e)
                {
                    using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
                    using (ThreadContext.Stacks["Module"].Push(btModule.ToString()))
                    {
                        Log.Error("Unhandled exception", e);
                    }
                }
            }).Start();
        }

        private void Ap3201OnModuleFound(object sender, BluetoothModuleEventArgs bluetoothModuleEventArgs)
        {
            var btAddress = bluetoothModuleEventArgs.Address;
            // Check if other access points are better suited for connection
            if (!BluetoothAggregation.AmINearest(this, btAddress.MacAddress))
            {
                Log.Info("Skip: Other access point reports better signal to module");
                return;
            }

            // ShouldInitiateConnection is consulted only after this access point was found
            // nearest, so a module is not contacted by several access points.
            if (ShouldInitiateConnection(bluetoothModuleEventArgs))
            {
                _ap3201.ConnectToModule(btAddress);
            }
        }

        private void Ap3201OnLoggedIn(object sender, EventArgs eventArgs)
        {
            // Page mode is 3 when modules are active and 0 otherwise. CheckConfiguration reapplies
            // it.
            _ap3201.SetPageMode(ModulesAreActive ? 3 : 0);
            _ap3201.RegisterSdpEntry();
        }

        private void Ap3201OnNeighborhoodUpdated(object sender, EventArgs eventArgs)
        {
            BluetoothAggregation.UpdateView(this, _ap3201.BluetoothNeighborhood);
        }

        protected override void DoPoll()
        {
            // remote initiated, no inquiry
            if (!ModulesAreActive)
            {
                _ap3201.Inquiry();
            }
        }

        /// <summary>
        /// Always reports the configuration as valid. For active modules each check also reapplies
        /// the page mode.
        /// </summary>
        protected override bool CheckConfiguration()
        {
            if (ModulesAreActive)
            {
                // This branch runs only when ModulesAreActive, so the expression always yields 3
                // here.
                _ap3201.SetPageMode(ModulesAreActive ? 3 : 0);
            }
            return true;
        }

        /// <summary>
        /// Reads the next try from TargetModules, keyed by MAC. If there is none, one is scheduled
        /// ConnectionRepeatInterval from now, so listeners always get a concrete time.
        /// </summary>
        private void SendModuleInfo(BluetoothAddress moduleAddress, ModuleInfoEventArgs.ModuleAction currentAction)
        {
            DateTime? nextTry = null;
            lock (TargetModules)
            {
                if (TargetModules.ContainsKey(moduleAddress.MacAddress))
                {
                    nextTry = TargetModules[moduleAddress.MacAddress];
                }
            }
            if (nextTry == null)
            {
                nextTry = DateTime.Now.AddSeconds(ConnectionRepeatInterval);
                ScheduleNextConnectTry(moduleAddress, nextTry.Value);
            }

            var arg = new ModuleInfoEventArgs(moduleAddress, currentAction, nextTry.Value);
            TriggerModuleInfo(arg);
        }

        /// <summary>
        /// Unregisters from aggregation before the base disposal, so AmINearest and UpdateView stop
        /// seeing this driver.
        /// </summary>
        public override void Dispose()
        {
            BluetoothAggregation.UnregisterDriver(this);
            base.Dispose();
        }
    }
}
