/*
 * Drives a device reached over TCP through one socket that every poll-thread connection wraps.
 * EnsureConnected reopens the socket when it is missing or has dropped. A dropped socket starts a
 * tolerance timer that reports ConnectFailed until a new connect succeeds. A separate keep-alive
 * timer checks whether any connection was handled since its last tick. If none was, it logs into
 * the device's telnet console and sends a reset command. Successful connects and HandleConnection
 * set the flag that this timer reads and clears.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Driver.Impl
{
    public class EasyPointDriver : OneToOneDriver
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Period of the keep-alive check, read when InternalStart arms the timer. A reset happens
        /// only after a full period in which no connection was made or handled.
        /// </summary>
        public TimeSpan ResetEasyPointAfterInactivityDuration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How long reconnect attempts may keep failing after a drop before ConnectFailed is
        /// reported. Zero or less disables reconnecting altogether.
        /// </summary>
        public TimeSpan ReconnectToleranceTime = TimeSpan.FromMinutes(3);

        private WlanAddress _address;
        private int _port;
        /// <summary>
        /// Milliseconds to wait for a TCP connect to complete.
        /// </summary>
        private readonly int _connectTimeout = 3000;
        private Socket _socket;
        private Timer _keepAliveTimer;
        private Timer _reconnectFailedTimer;
        /// <summary>
        /// Set by successful connects and handled connections, and read-and-cleared by
        /// CheckForReset. It starts true, so the first keep-alive tick after start never resets.
        /// </summary>
        private bool _hadConnectionInInterval;

        public EasyPointDriver(string mekmName, Guid mekmId, string hostOrIp, int port)
            : base(mekmName, mekmId, new WlanAddress(hostOrIp))
        {
            // Created without a due time, so neither timer fires until Change arms it.
            _keepAliveTimer = new Timer(CheckForReset);

            _reconnectFailedTimer = new Timer(ReconnectFailed);
            _hadConnectionInInterval = true;
            _address = new WlanAddress(hostOrIp);
            _port = port;
        }

        protected override void InternalStart()
        {
            try
            {
                // Connects before the poll thread starts, so an unreachable device makes start
                // fail with the exception instead of looping in the background.
                EnsureConnected();
            }
            catch (Exception)
            {
                log.Warn("Error during initial connect");
                throw;
            }

            base.InternalStart();
            log.Info("Starting EasyPoint reset timer");
            // First tick after one full period, then once per period.
            _keepAliveTimer.Change((int)ResetEasyPointAfterInactivityDuration.TotalMilliseconds, (int)ResetEasyPointAfterInactivityDuration.TotalMilliseconds);
        }

        protected override void InternalStop()
        {
            log.Info("Stopping timers");
            // Both timers are disarmed before the poll thread is stopped and the socket closed, so
            // no further tick is scheduled during shutdown.
            _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _reconnectFailedTimer.Change(Timeout.Infinite, Timeout.Infinite);
            base.InternalStop();

            if (_socket != null)
            {
                _socket.Close();
                _socket = null;
            }
        }

        protected override void HandleConnection(IoControllerConnection connection, ModuleAddress remoteAddress)
        {
            _hadConnectionInInterval = true;
            base.HandleConnection(connection, remoteAddress);
        }

        protected override IoControllerConnection GetConnection()
        {
            EnsureConnected();

            // Each call wraps the same socket in a new connection object.
            return new IoControllerConnection(_socket);
        }

        /// <summary>
        /// Empty, so the base driver's generic-error path simply retries with the same TCP
        /// settings.
        /// </summary>
        protected override void ToggleConnectionMode()
        {
            // nothing to do for EasyPoint
        }

        private void EnsureConnected()
        {
            // Only a socket that exists but reports disconnected arms the tolerance timer. After a
            // failed connect _socket stays null, so repeated failures don't restart the timer.
            // Example: the socket drops and the timer is armed for 3 minutes; if every attempt
            // fails, ConnectFailed is reported at 3 minutes and every 3 minutes after, until a
            // successful connect disarms it.
            if (_socket != null && !_socket.Connected)
            {
                log.Debug("Disposing connection.");
                _socket.Close();
                _socket = null;

                if (ReconnectToleranceTime.TotalMilliseconds > 0)
                {
                    _reconnectFailedTimer.Change((int)ReconnectToleranceTime.TotalMilliseconds, (int)ReconnectToleranceTime.TotalMilliseconds);
                }
                else
                {
                    // With the tolerance disabled, the failure is reported at once and the call
                    // throws without trying to reconnect.
                    ReconnectFailed(null);
                    throw new Exception("Reconnect disabled");
                }
            }

            if (_socket == null)
            {
                log.DebugFormat("Not connected, opening TCP connection to {0}:{1}", _address.ToString(), _port);
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                                  {
                                      NoDelay = true
                                  };
                
                IAsyncResult connectResult = sock.BeginConnect(_address.IpAddress, _port, null, null);
                DateTime start = DateTime.Now;
                // Waits at most _connectTimeout ms. Success is then judged by sock.Connected, not
                // by the wait result.
                connectResult.AsyncWaitHandle.WaitOne(_connectTimeout, true);

                if (!sock.Connected)
                {
                    log.Info("Connect failed");
                    sock.Close();

                    // Sleep so that we don't hammer the module if the OpenStream fails early because of some other client using the module
                    int sleepTime = (int)(DateTime.Now - start).TotalMilliseconds;
                    // The pause equals the time the attempt took. A refusal after 40 ms sleeps 40
                    // ms, and a full 3000 ms timeout sleeps about 3000 ms, so failed attempts are
                    // spaced at least their own duration apart.
                    if (sleepTime > 0)
                    {
                        Thread.Sleep(sleepTime);
                    }
                    throw new Exception("Connection failed.");
                }
                _socket = sock;
                _hadConnectionInInterval = true;
                _reconnectFailedTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void CheckForReset(object state)
        {
            log.Debug("Keep-alive check");
            // Exchange clears the flag and returns its previous value in one step, so a connection
            // recorded between the read and the clear cannot be lost.
            if (!Interlocked.Exchange(ref _hadConnectionInInterval, false))
            {
                log.Info("EasyPoint had no connection in interval => reset");
                try
                {
                    // EasyPoint dances to its own tune, we have to use telnet ...
                    using TcpClient client = new TcpClient();
                    // Port 23 is the standard telnet port. This client is separate from the data
                    // socket.
                    client.Connect(_address.IpAddress, 23);

                    using (StreamConnection connection = new StreamConnection(client.Client))
                    {
                        // Each prompt is awaited for up to 2000 ms before the reply is written.
                        // The sequence ends with INit and then EXit at the Local> prompt.
                        connection.WaitFor("Type <return>, enter password at # prompt", 2000);
                        connection.WriteString("\n");
                        connection.WaitFor("#", 2000);
                        connection.WriteString("access\n");
                        connection.WaitFor("Enter username> ", 2000);
                        connection.WriteString("\n");
                        connection.WaitFor("Local> ", 2000);
                        connection.WriteString("INit\n");
                        connection.WaitFor("Local> ", 2000);
                        connection.WriteString("EXit\n");
                    }
                }
                catch (Exception e)
                {
                    // The failure is only logged. The flag is already false, so the next tick
                    // tries again if there is still no connection.
                    log.Warn("Error resetting EasyPoint: " + e.Message);
                }
            }
        }

        private void ReconnectFailed(object state)
        {
            log.Warn("ReconnectFailed");
            // Reported at FAILURE level. It is called both by the tolerance timer and directly
            // when reconnecting is disabled.
            TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.FAILURE, DriverErrorEventArgs.DriverErrorType.ConnectFailed));
        }
    }
}
