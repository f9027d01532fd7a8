using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Util;
using OBRELIA.Obdario.NetManager.Util.Net;

namespace OBRELIA.Obdario.NetManager.Util.Bluetooth
{
    /// <summary>
    /// Control link to a Parani access point over a line-based protocol. Each command gets one
    /// reply line, and list output ends at a line starting with "+" or "-".
    /// </summary>
    class ParaniConnection : AbstractAccessPointConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const Int32 DefaultParaniControlPort = 2525;

        private readonly String _hostname;

        public override event EventHandler LoggedIn;

        public override event EventHandler Disconnected;

        public override event EventHandler<BluetoothModuleEventArgs> ModuleFound;

        // For thread safety when operation is in Thread
        private readonly Object _thisLock = new Object();

        public ParaniConnection(String hostname)
        {
            _hostname = hostname;
        }

        /// <summary>
        /// Opens the TCP connection to the access point
        /// </summary>
        /// <exception cref="InvalidOperationException">If the connection has already been opened</exception>
        /// <exception cref="SocketException">If the connection could not be established</exception>
        public override void Connect()
        {
            lock (_thisLock)
            {
                if (IsConnectionReady)
                {
                    throw new InvalidOperationException("Already connected");
                }
                TcpConnect(_hostname, DefaultParaniControlPort);
                try
                {
                    // This 30 s timeout stays in force after login, so every later reply read and
                    // ClearInputBuffer waits at most 30 s.
                    Client.GetStream().ReadTimeout = 30000;
                    Login();
                }
                catch
                {
                    TcpDisconnect();
                    throw;
                }
                IsConnectionReady = true;
            }
            LoggedIn?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the TCP connection to the access point
        /// </summary>
        public override void Disconnect()
        {
            if (!IsConnectionReady)
            {
                return;
            }

            // Turn of remote polling + disconnect connections, because Paranis
            // don't like it if we don't be proper and don't turn this off explicitly...
            try
            {
                SendCommand("PINQ off");
                SendCommand("SCAN noscan");
                // Slots 0 through 13 are each disconnected.
                for (int slotno = 0; slotno < 14; slotno++)
                {
                    SendCommand("DISC " + slotno);
                }
            }
            catch (Exception)
            {
                Log.Info("Could not turn off remote polling + disconnect connections");
            }

            Log.Info("Disconnected");
            // Cleared before TcpDisconnect, so repeated calls return at the check above.
            IsConnectionReady = false;
            TcpDisconnect();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Logs in to the access point using the hardcoded username and password
        /// </summary>
        private void Login()
        {
            if (!InStream.ReadLine().StartsWith("+Welcome to "))
            {
                throw new Exception("Protocol error (Welcome String)");
            }
            // SendCommand consumes the empty line that comes before this reply.
            if (!SendCommand("user admin").Equals("+OK Password required"))
            {
                throw new Exception("Protocol error (USER)");
            }
            // && short-circuits, so each further pass command is sent only if the one before was
            // not accepted, up to three attempts.
            if (!SendCommand("pass PASSWORD_PLACEHOLDER").Equals("+OK User Authenticated") &&
                !SendCommand("pass admin").Equals("+OK User Authenticated") &&
                !SendCommand("pass admin").Equals("+OK User Authenticated"))
            {
                throw new Exception("Protocol error (PASS)");
            }
        }

        public void StatCheck()
        {
            // Up to three STAT tries, one second apart. The third bad reply reboots the access
            // point and throws.
            for (int i = 0; i < 3; ++i)
            {
                String statResponse = SendCommand("STAT");
                if (statResponse.StartsWith("0|"))
                {
                    // A good STAT reply is followed by a separate "+OK" line. Anything else throws
                    // at once, without retrying.
                    String okResponse = InStream.ReadLine();
                    if ("+OK".Equals(okResponse))
                    {
                        break;
                    }
                    throw new Exception("Protocol error (no +OK after STAT response)");
                }
                Log.WarnFormat("Invalid stat response. Expected '0|...' got '{0}'", statResponse);

                if (i == 2)
                {
                    Log.Warn("Rebooting access point (invalid STAT response)");
                    SendCommand("REBOOT");
                    throw new Exception("STAT != 0, Rebooting");
                }
                Thread.Sleep(1000);
                // Drops leftover output from the bad reply before the next STAT.
                ClearInputBuffer();
            }
        }

        public void SetServerAddress(IPEndPoint ip)
        {
            // IPEndPoint.ToString gives host:port, so the command carries both.
            if (!SendCommand("SERV " + ip).StartsWith("+OK"))
            {
                throw new Exception("Protocol error (SERV)");
            }
        }

        public void SetClientMode()
        {
            // If the access point already reports client mode, nothing is changed.
            if (!SendCommand("MODE").Equals("+OK Client Mode"))
            {
                for (int slotno = 0; slotno < 14; slotno++)
                {
                    SendCommand("DISC " + slotno);
                }
                Thread.Sleep(3000);
                // if UTRC2: should now be disconnected from everything and the config window should update
                // so second call to check MODE should turn true.
                if (!SendCommand("MODE client").Equals("+OK Client Mode"))
                // if UTRC2: make the AP enter client mode, so the config window can update
                {
                    throw new Exception("Protocol error (MODE)");
                }
            }
        }

        public void EnumNeighborhood()
        {
            try
            {
                // Written directly rather than through SendCommand because the reply spans many
                // lines.
                OutStream.WriteLine("NGBRH");
                Log.Debug("NGBRH");
                // Reads until a line starting with "+" or "-", or end of stream. Each entry line
                // holds an address, a class of device and a name that may contain spaces.
                while (true)
                {
                    string response = InStream.ReadLine();
                    if (response == null || response.StartsWith("+") || response.StartsWith("-"))
                    {
                        break;
                    }
                    string[] split = response.Split(new[] { ' ' }, 3);
                    string mac = split[0];
                    string cod = split[1];
                    string name = split[2];
                    using (ThreadContext.Stacks["Module"].Push(mac))
                    {
                        Log.DebugFormat("NGBRH: {0}", response);
                        // The access point's marker for an unnamed device becomes null.
                        if (name.Equals("<< UNKNOWN >>"))
                        {
                            name = null;
                        }

                        PhysicalAddress address;
                        try
                        {
                            address = NetUtil.ParseDelimitedMac(mac);
                        }
                        catch (FormatException)
                        {
                            Log.WarnFormat("FormatException in MAC address");
                            // A bad address skips only that entry.
                            continue;
                        }
                        BluetoothAddress bluetoothAddress = new BluetoothAddress(address, name);
                        ModuleFound?.Invoke(this, new BluetoothModuleEventArgs { Address = bluetoothAddress, CoD = cod });
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                Log.InfoFormat("IOException during EnumNeighborhood {0}", ex.Message);
                // A broken link tears down the connection before the exception reaches the caller.
                Disconnect();
                throw;
            }
        }

        public List<ParaniConnectionEntry> EnumConnections()
        {
            List<ParaniConnectionEntry> result = new List<ParaniConnectionEntry>();
            try
            {
                OutStream.WriteLine("LIST");
                Log.Debug("LIST");

                while (true)
                {
                    string response = InStream.ReadLine();
                    Log.Debug(response);
                    if (response == null || response.StartsWith("+") || response.StartsWith("-"))
                    {
                        break;
                    }
                    // 0: BT Slot #
                    // 1: TCP Port#
                    // 2: MODE (client | server)
                    // 3: BT addr
                    // 4: CoD
                    // 5: Profile
                    // 6: State
                    // 7: Signal
                    // 8: rssi

                    string[] split = response.Split(new[] { '|' }, 9);
                    // Signal and RSSI are parsed only for the log line. A non-numeric field throws
                    // FormatException to the caller.
                    int btSlot = int.Parse(split[0]);
                    string address = split[3];
                    int signal = int.Parse(split[7]);
                    int rssi = int.Parse(split[8]);
                    Log.Debug(String.Format("Module {0} Signal {1} RSSI {2}", address, signal, rssi));
                    PhysicalAddress mac = NetUtil.ParseDelimitedMac(address);
                    result.Add(new ParaniConnectionEntry { MacAddress = mac, SlotNo = btSlot });
                }
            }
            catch (System.IO.IOException ex)
            {
                Log.Info("IOException during EnumConnections: " + ex.Message);
                Disconnect();
                throw;
            }
            return result;
        }

        public String SendCommand(String command)
        {
            String result;
            if (Client == null)
            {
                Log.Warn("client is null in SendCommand()");
                throw new InvalidOperationException("Cannot send commands on not existent client");
            }
            if (!Client.Connected)
            {
                Log.Warn("client not connected in SendCommand()");
                throw new Exception("Not connected!");
            }

            Log.DebugFormat("Command {0}", command);
            OutStream.WriteLine(command);
            if (command.ToLower().StartsWith("user "))
            {
                // response for a "user XXX" command is two lines:
                // <empty line><response> so we need to response a second line
                if (!InStream.ReadLine().Equals(""))
                {
                    throw new Exception("Protocol error on USER");
                }
            }
            // Exactly one reply line is read per command. Callers must read multi-line replies
            // themselves.
            result = InStream.ReadLine();
            if (Log.IsDebugEnabled)
                Log.DebugFormat("Command {0} returned {1}", command, result);
            return result;
        }

        private void ClearInputBuffer()
        {
            char[] buf = new char[256];
            try
            {
                // One read of up to 256 chars. If nothing is pending, it waits for the read
                // timeout, and the resulting IOException is swallowed.
                InStream.Read(buf, 0, 256);
            }
            catch (System.IO.IOException)
            {
                // No data to read
            }
        }

    }

    /// <summary>
    /// One row of LIST output: the module address and its Bluetooth slot.
    /// </summary>
    class ParaniConnectionEntry
    {
        public PhysicalAddress MacAddress { get; set; }

        public Int32 SlotNo { get; set; }
    }
}
