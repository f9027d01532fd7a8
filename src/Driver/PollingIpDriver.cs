using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Util;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver.Bluetooth.AccessPoint;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// Pings each target host. On a reply it opens TCP port 10001 and hands the socket to the
    /// password and bootloader handling.
    /// </summary>
    public class PollingIpDriver : AbstractPollingDriver
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Thread _pingThread;

        public string PortPassword { get; set; }

        /// <summary>
        /// Timeout (in ms) for a single ping request.
        /// </summary>
        public uint PingTimeout { get; set; }

        /// <summary>
        /// Wait time (in seconds) after after a ping request of a target.
        /// </summary>
        public uint PingInterval { get; set; }

        /// <summary>
        /// Hosts with a successful ping or an open connection, which PingThread skips. Lock this
        /// list itself. Inside PingThread it is locked while TargetHosts is already held, so keep
        /// that order.
        /// </summary>
        private List<ModuleAddress> CurrentConnections { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PollingIpDriver"/> class.
        /// </summary>
        /// <param name="mekmName">Name of driver (i.e. source), name may be given by user to identify different drivers</param>
        /// <param name="mekmId">Guid of driver</param>
        /// <param name="targetAddresses">Target addresses</param>
        public PollingIpDriver(string mekmName, Guid mekmId, IEnumerable<String> targetAddresses)
            : base(mekmName, mekmId, true, false)
        {
            // Defaults are a 300 ms ping timeout and 60 s between attempts to a host.
            PingTimeout = 300;
            PingInterval = 60;

            CurrentConnections = new List<ModuleAddress>();

            foreach (var hostName in targetAddresses)
            {
                var target = new WlanAddress(hostName); 
                // Every target starts due now, so the first loop pass can ping it immediately.
                TargetHosts.Add(target, DateTime.Now);
            }
        }

        /// <summary>
        /// Every 50 ms, picks the unconnected host with the earliest due time and pings it only
        /// once that time has passed. Pings run one at a time on this thread. An interrupt ends the
        /// loop quietly. Any other escaping exception raises a FAILURE error and ends pinging for
        /// good.
        /// </summary>
        private void PingThread()
        {
            try
            {
                while (true)
                {
                    WlanAddress nextHost = null;
                    DateTime nextTime = DateTime.MaxValue;

                    lock (TargetHosts)
                    {
                        foreach (var targetHost in TargetHosts)
                        {
                            // Skip host that has currently a connection open
                            bool isConnected;
                            lock (CurrentConnections)
                            {
                                isConnected = CurrentConnections.Contains(targetHost.Key);
                            }
                            if (!isConnected && targetHost.Value < nextTime)
                            {
                                nextHost = (WlanAddress)targetHost.Key;
                                nextTime = targetHost.Value;
                            }
                        }
                    }

                    if (nextHost != null && DateTime.Now > nextTime)
                    {
                        Log.Debug(String.Format("Best module to ping is {0} (chosen from {1} modules)",
                            nextHost, TargetHosts.Count));
                        try
                        {
                            DoPing(nextHost.HostName);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Unhandled exception", ex);
                        }
                    }

                    // Wait a little
                    Thread.Sleep(50);
                }
            }
            catch (ThreadInterruptedException)
            {
                Log.Info("Interrupted");
            }
            catch (Exception e)
            {
                Log.Error("Uncatched exception", e);
                TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.FAILURE,
                    DriverErrorEventArgs.DriverErrorType.Unknown, null));
            }
        }

        /// <summary>
        /// Pool thread entry point. An exception left unhandled on a ThreadPool thread would
        /// terminate the process, so everything is caught and logged.
        /// </summary>
        private void DoPingWrapper(Object stateInfo)
        {
            try
            {
                DoPing((string)stateInfo);
            }
            catch (Exception ex)
            {
                Log.Error("Unhandled exception", ex);
            }
        }

        /// <summary>
        /// Socket and invalid operation errors count as no reply. On a reply the host is added to
        /// CurrentConnections before the TCP connect is queued, so PingThread will not ping it
        /// meanwhile. Without a reply the next try is due PingInterval seconds later.
        /// </summary>
        private void DoPing(string targetHostNameOrAddress)
        {
            bool pingReply = false;

            var target = new WlanAddress(targetHostNameOrAddress);

            using (ThreadContext.Stacks["Module"].Push(target.ToString()))
            {
                try
                {
                    Log.Debug("Sending ping");
                    using (var ping = new Ping())
                    {
                        PingReply reply = ping.Send(targetHostNameOrAddress, (int)PingTimeout);

                        SendModuleInfo(target, ModuleInfoEventArgs.ModuleAction.PingSent);

                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            Log.DebugFormat(String.Format("Reply after {0} ms", reply.RoundtripTime));
                            pingReply = true;
                        }
                        else
                        {
                            Log.Debug("No ping reply");
                        }
                    }
                }
                catch (SocketException ex)
                {
                    Log.InfoFormat("PollingIpDriver SocketException {0}", ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    Log.InfoFormat("PollingIpDriver InvalidOperationException {0}", ex.Message);
                }
            }

            if (pingReply)
            {
                lock (CurrentConnections)
                {
                    CurrentConnections.Add(target);
                }

                ThreadPool.QueueUserWorkItem(
                    state => TcpConnectToModule(targetHostNameOrAddress));
            }
            else
            {
                ScheduleNextConnectTry(target, DateTime.Now.AddSeconds(PingInterval));
                SendModuleInfo(target, ModuleInfoEventArgs.ModuleAction.PingTimeout);
            }
        }

        // Called by Twinpoll everytime it wants to connect to a module. What we do is Ping the module. If here is a reply, the module gets opened with TcpClient.
        protected override void InternalConnectToModule(ModuleAddress moduleAddress)
        {
            var target = (WlanAddress) moduleAddress;
            // The host name is passed as the state, and DoPingWrapper casts the state to string.
            ThreadPool.QueueUserWorkItem(DoPingWrapper, target.HostName);
        }

        /// <summary>
        /// Connects with 5 s send and receive timeouts and allows up to 4 command tries. A password
        /// failure closes the socket and releases the host without rescheduling. Any other failure
        /// schedules a retry after PingInterval, reports ConnectError, and releases the host.
        /// </summary>
        private void TcpConnectToModule(string hostNameOrAddress)
        {
            var target = new WlanAddress(hostNameOrAddress);
            TcpClient client = null;

            try
            {
                SendModuleInfo(target, ModuleInfoEventArgs.ModuleAction.Connecting);

                client = new TcpClient {NoDelay = true, SendTimeout = 5000, ReceiveTimeout = 5000};
                client.Connect(hostNameOrAddress, 10001);
                Log.DebugFormat(String.Format("Connected to {0}", target));
                ScheduleNextConnectTry(target, DateTime.Now.AddSeconds(PingInterval));

                IoControllerConnection ioController = new IoControllerConnection(client.Client)
                {
                    MaxCommandTries = 4
                };

                HandleMatchPortPassword(ioController, target, PortPassword);
                HandlePossibleBootloaderConnection(ioController, target);
            }
            catch (SocketPasswordException)
            {
                Log.Debug("Problem with socket password");
                client.Close();
                ConnectionEnded(target);
            }
            catch (Exception ex)
            {
                // Only open the next connection to this host after the given interval
                Log.Info("Connection failed", ex);
                ScheduleNextConnectTry(target, DateTime.Now.AddSeconds(PingInterval));
                SendModuleInfo(target, ModuleInfoEventArgs.ModuleAction.ConnectError);
                client?.Close();
                ConnectionEnded(target);
            }
        }

        protected override bool ShouldUseStagedHybridFlashing()
        {
            return true;
        }
        
        #region Base Implementation
        
        /// <summary>
        /// Frees the host for PingThread. Callers pass a newly built WlanAddress, not the instance
        /// that was added, and Remove matches by Equals.
        /// </summary>
        protected override void ConnectionEnded(ModuleAddress remoteAddress)
        {
            lock (CurrentConnections)
            {
                CurrentConnections.Remove(remoteAddress);
            }
        }

        /// <summary>
        /// A new foreground thread is created on each start. It keeps the process alive until
        /// InternalStop joins it.
        /// </summary>
        protected override void InternalStart()
        {
            // Build thread
            _pingThread = new Thread(PingThread);
            _pingThread.Start();

            Log.Info("Ping Thread started.");
        }

        protected override void InternalStop()
        {
            Log.Info("Stop");

            if (_pingThread != null)
            {
                // Interrupt takes effect only at the thread's next blocking wait, such as Sleep.
                // Join can therefore wait for a ping in progress, up to PingTimeout.
                _pingThread.Interrupt();

                // Wait here until the Thread has joined    
                Log.Info("Waiting for join");
                _pingThread.Join();
                _pingThread = null;
            }

            Log.Info("Ping Thread ended.");
        }
        
        internal override string GetDefaultAccDeviceKey()
        {
            return DeviceVersionStringFactory.DevicekeyAccWl;
        }
 
        #endregion
    }
}
