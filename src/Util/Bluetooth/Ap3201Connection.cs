/*
 * Drives a line-based text control protocol on an access point. Connect opens TCP, waits for a
 * "READY. " greeting, sends the password line, then starts a reader thread that passes each
 * incoming line to ParseLine, which turns it into events. Outgoing calls are serialized:
 * ConnectToModule queues addresses, and SendNextCallRequest sends one CALL at a time, advancing on
 * RINGING, NO CARRIER or an expired call. A slot-to-address map ties the slot numbers in CALL,
 * RING, CONNECT and NO CARRIER lines to modules. _thisLock guards connection state and writes, and
 * separate locks guard the queue, the slot map and the neighborhood list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Driver.Bluetooth;
using OBRELIA.Obdario.NetManager.Util.Net;
using System.Reflection;
using log4net;

namespace OBRELIA.Obdario.NetManager.Util.Bluetooth
{
    class Ap3201Connection : AbstractAccessPointConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private const int DefaultIwrapControlPort = 10101;
        private const string IwrapPassword = "buffy";
        /// <summary>
        /// Seconds a CALL may stay unanswered before SendNextCallRequest drops it and reports a
        /// connect error; the check runs only when SendNextCallRequest is called, not on a timer.
        /// </summary>
        private const int CallTimeoutSeconds = 60;

        /// <summary>
        /// Serializes connect and disconnect state changes, every OutStream write, the SDP listing
        /// and the call-state checks in SendNextCallRequest.
        /// </summary>
        private readonly object _thisLock = new object();

        /// <summary>
        /// Cleared by Inquiry and filled from INQUIRY_PARTIAL lines on the reader thread; both lock
        /// the list itself.
        /// </summary>
        public readonly List<BluetoothNeighborhoodEntry> BluetoothNeighborhood = new List<BluetoothNeighborhoodEntry>();

        private Thread _readThread;
		
		private readonly string _hostname;

        /// <summary>
        /// Pushed onto the log4net "Driver" context stack for the reader thread, so every log line
        /// from that thread carries this value.
        /// </summary>
        public string DriverNdc { get; set; }

        /// <summary>
        /// Addresses waiting to be called, oldest first; ConnectToModule skips an address already
        /// queued, so each appears at most once.
        /// </summary>
        private readonly List<BluetoothAddress> _callQueue = new List<BluetoothAddress>();

        /// <summary>
        /// Module whose CALL was sent and not yet answered by RINGING or expired; while this is
        /// non-null no further CALL is sent.
        /// </summary>
        private BluetoothAddress _currentlyCalledModule;
        /// <summary>
        /// Time the last CALL was written; together with _currentlyCalledModule it drives the
        /// timeout check. Connect resets it.
        /// </summary>
        private DateTime? _callRequestPendingSince;

        /// <summary>
        /// Maps protocol slot numbers to modules. CALL and RING lines add entries, CONNECT reads
        /// them and NO CARRIER removes them; the entry count caps concurrent connections at 7.
        /// </summary>
        private readonly Dictionary<int, BluetoothAddress> _slotModules = new Dictionary<int, BluetoothAddress>();

        public Ap3201Connection(string hostname)
        {
            _hostname = hostname;
        }

        public override event System.EventHandler LoggedIn;
        public override event System.EventHandler Disconnected;
        public event System.EventHandler NeighborhoodUpdated;
        public override event EventHandler<BluetoothModuleEventArgs> ModuleFound;
        public event EventHandler<BluetoothModuleEventArgs> ModuleConnecting;
        public event EventHandler<ModuleConnectedEventArgs> ModuleConnected;
        public event EventHandler<BluetoothModuleEventArgs> ModuleConnectError;

        /// <summary>
        /// Connects TCP and does login. Fires connected event.
        /// </summary>
        public override void Connect()
        {
            lock (_thisLock)
            {
                // The check and TcpConnect run under the lock, so two concurrent Connect calls
                // cannot both pass it.
                if (IsConnectionReady) throw new InvalidOperationException("Already connected");

                TcpConnect(_hostname, DefaultIwrapControlPort);
                try
                {
                    // A 60-second read timeout bounds the wait for the greeting; the reader thread
                    // later switches it to infinite.
                    Client.GetStream().ReadTimeout = 60 * 1000;
                    Login();
                }
                catch
                {
                    // Any login failure closes the socket again, which leaves the object not
                    // connected so Connect can be retried.
                    TcpDisconnect();
                    throw;
                }
                // Set before the reader starts, because SendRawCommand, which ParseLine uses for
                // PONG and CALL, refuses to send while this is false.
                IsConnectionReady = true;
            }
            _callRequestPendingSince = null;
            // Handlers run before the reader thread exists, so a handler that reads InStream
            // directly, as RegisterSdpEntry does, does not compete with it for lines.
            LoggedIn?.Invoke(this, System.EventArgs.Empty);

            _readThread = new Thread(ReadThread);
            _readThread.Start();
        }

        /// <summary>
        /// Reboots and disconnects. Fires disconnected event.
        /// </summary>
        public override void Disconnect()
        {
            lock (_thisLock)
            {
                // Repeated or concurrent Disconnect calls return here once the first one has
                // cleared IsConnectionReady.
                if (!IsConnectionReady) return;

                try
                {
                    // The restart goes out before IsConnectionReady is cleared, because
                    // SendRawCommand refuses to send afterwards; a failed send is only logged.
                    Reboot();
                }
                catch (Exception e)
                {
                    Log.Warn("Could not send reboot", e);
                    // Nevermind
                }
                IsConnectionReady = false;
            }

            // A null value means the reader thread itself called Disconnect, so there is no thread
            // to interrupt or join.
            var readThread = _readThread;
            if (readThread != null)
            {
                readThread.Interrupt();
                Client.Close(); // Interrupt does not end a blocked socket read
                readThread.Join();
                _readThread = null;
            }

            // Runs after the join, so the reader no longer uses InStream by the time it is closed
            // and nulled.
            TcpDisconnect();

            Disconnected?.Invoke(this, System.EventArgs.Empty);
        }

        private void Login()
        {
            var greetingLine = InStream.ReadLine();
            // A missing or wrong greeting throws, and Connect then drops the TCP connection.
            if (greetingLine == null || !greetingLine.StartsWith("READY. "))
            {
                throw new Exception("Did not receive ready.");
            }

            // The password goes out as one line; no reply is awaited here.
            OutStream.WriteLine(IwrapPassword);
        }

        public void Reboot()
        {
            if (!IsConnectionReady) throw new InvalidOperationException("Not connected");

            SendRawCommand("restart");
        }

        public void SetPageMode(int mode)
        {
            // The mode number fills the {0} placeholder, e.g. mode 3 sends "SET BLUETOOTH PAGEMODE
            // 3".
            SendRawCommand("SET BLUETOOTH PAGEMODE {0}", mode);
        }

        public void RegisterSdpEntry()
        {
            lock (_thisLock)
            {
                // Input already buffered is discarded so that older lines are not taken as the
                // reply to SDP LIST.
                InStream.DiscardBufferedData();
                SendRawCommand("SDP LIST");

                // Up to 20 lines are read while looking for the "SDP <count>" header, and
                // non-header lines are skipped; if none of the 20 is a header, only an error is
                // logged.
                for (int i = 0; i < 20; i++)
                {
                    string sdpLine = InStream.ReadLine();
                    if (sdpLine == null) throw new InvalidDataException("SDP line expected");
                    if (sdpLine.StartsWith("SDP "))
                    {
                        int sdpCount = int.Parse(sdpLine.Substring(4));
                        Log.Debug($"Found {sdpCount} SDP services");
                        bool hasSdpSpp = false;
                        for (int j = 0; j < sdpCount; ++j)
                        {
                            sdpLine = InStream.ReadLine();
                            if (sdpLine == null) throw new InvalidDataException("SDP data line expected");
                            // Each entry is split into at most five fields. It counts only when
                            // field 2 is SERIALPORT and field 3 is "1", and field 1 is the id
                            // passed to SDP DEL. A line with fewer than four fields throws
                            // IndexOutOfRangeException out of this method.
                            var parts = sdpLine.Split(new[] {' '}, 5);
                            if ("1".Equals(parts[3]) && "SERIALPORT".Equals(parts[2]))
                            {
                                // The first matching entry is kept and every further match is
                                // deleted, leaving one entry.
                                if (!hasSdpSpp)
                                {
                                    Log.Debug("Found SerialPort SDP entry");
                                    hasSdpSpp = true;
                                }
                                else
                                {
                                    Log.Warn("Found additional SerialPort SDP entry, deleting...");
                                    SendRawCommand("SDP DEL " + parts[1]);
                                }
                            }
                        }
                        if (hasSdpSpp)
                        {
                            break;
                        }
                        else
                        {
                            // With no match, an entry is added carrying the same SERIALPORT and
                            // "1" values the loop checks for.
                            Log.Warn("Found no SerialPort SDP, adding...");
                            SendRawCommand("SDP ADD SERIALPORT 1 SPP-over-IP");
                            break;
                        }
                    }
                    else if (i == 19)
                    {
                        Log.Error("Did not receive list of SDP");
                    }
                }
            }
        }

        public void ConnectToModule(BluetoothAddress moduleAddress)
        {
            bool sendFirst = false;
            // Only adding to an empty queue triggers a send, made after the lock is released;
            // later entries are picked up when SendNextCallRequest runs again on RINGING or NO
            // CARRIER.
            lock (_callQueue)
            {
                if (!_callQueue.Contains(moduleAddress))
                {
                    _callQueue.Add(moduleAddress);
                    Log.Debug($"Added to queue, queue size now {_callQueue.Count}");
                    sendFirst = _callQueue.Count == 1;
                }
                else
                {
                    Log.Info("Skip: Already in connect queue");
                }
            }
            if (sendFirst)
            {
                SendNextCallRequest();
            }
        }

        public void Inquiry()
        {
            // Clearing before sending INQUIRY leaves only this inquiry's INQUIRY_PARTIAL results
            // in the list; an INQUIRY line with two fields later raises NeighborhoodUpdated.
            lock (BluetoothNeighborhood)
            {
                BluetoothNeighborhood.Clear();
            }
            SendRawCommand("INQUIRY");
        }

        private void ReadThread()
        {
            // The using block pops DriverNdc from the "Driver" stack when the thread ends.
            using (log4net.ThreadContext.Stacks["Driver"].Push(DriverNdc))
            {
                try
                {
                    // An infinite timeout keeps quiet periods from ending the loop; Disconnect
                    // closes the client to unblock the read.
                    Client.GetStream().ReadTimeout = System.Threading.Timeout.Infinite;
                    do
                    {
                        string s;
                        try
                        {
                            s = InStream.ReadLine();
                        }
                        catch (IOException e)
                        {
                            Log.InfoFormat("IOException in ReadThread(): {0}", e.Message);
                            // An I/O error is handled like end of stream.
                            s = null;
                        }
                        if (s == null)
                        {
                            Log.Info("Connection closed or broken.");
                            // Clearing _readThread first makes Disconnect skip the interrupt and
                            // join, which would otherwise wait on this same thread.
                            _readThread = null;
                            Disconnect();
                            break;
                        }
                        Log.Debug("Read line: " + s);
                        try
                        {
                            // Parse errors from malformed lines are logged and the line is
                            // skipped. Other exceptions, such as InvalidOperationException from
                            // SendRawCommand after a disconnect, end the loop through the outer
                            // handlers.
                            ParseLine(s);
                        }
                        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
                        {
                            Log.Warn("Parse error in line: " + s, e);
                        }
                    } while (true);
                }
                catch (ThreadInterruptedException e)
                {
                    // Interrupt, a closed client and a cleared connection flag produce these three
                    // exceptions, so they log below error level.
                    Log.Debug("ThreadInterruptedException", e);
                }
                catch (ObjectDisposedException e)
                {
                    Log.Info("ObjectDisposedException", e);
                }
                catch (InvalidOperationException e)
                {
                    Log.Info("InvalidOperationException", e);
                }
                catch (Exception e)
                {
                    Log.Error("Unhandled exception", e);
                }
                finally
                {
                    Log.Info("ReadThread ended");
                }
            }
        }

        private void ParseLine(String line)
        {
            if (line.StartsWith("INQUIRY "))
            {
                // The split stops at four fields, so a name in field 3 keeps its spaces. Two
                // fields raise NeighborhoodUpdated, four fields raise ModuleFound with MAC, class
                // of device and name, and three fields are ignored.
                string[] parts = line.Split(new [] {' '}, 4);
                if (parts.Length == 2)
                {
                    NeighborhoodUpdated?.Invoke(this, System.EventArgs.Empty);
                }
                else if (parts.Length == 4)
                {
                    PhysicalAddress mac = NetUtil.ParseDelimitedMac(parts[1]);
                    string cod = parts[2];
                    string name = parts[3];
                    Log.DebugFormat("Found module {0} named {1}", mac, name);
                    // An empty name is stored as null in the BluetoothAddress.
                    if (string.IsNullOrEmpty(name)) name = null;

                    BluetoothAddress address = new BluetoothAddress(mac, name);
                    ModuleFound?.Invoke(this, new BluetoothModuleEventArgs { Address = address, CoD = cod });
                }
            }
            else if (line.StartsWith("INQUIRY_PARTIAL"))
            {
                // A bare INQUIRY_PARTIAL with nothing after it is ignored.
                if (line.Length <= "INQUIRY_PARTIAL".Length) return;
                string[] parts = line.Split(new[] { ' ' }, 4);
                PhysicalAddress mac = NetUtil.ParseDelimitedMac(parts[1]);
                string cod = parts[2];
                string options = parts[3];
                // Field 3 holds a quoted name, a space and the signal strength. E.g. options
                // "\"Unit A\" -60" gives last quote index 7, name "Unit A" from index 1 with
                // length 6, and strength -60 parsed from index 9.
                int nameDelim = options.LastIndexOf('"');
                string name = options.Substring(1, nameDelim - 1);
                int signalStrength = int.Parse(options.Substring(nameDelim + 2));
                lock (BluetoothNeighborhood)
                {
                    BluetoothNeighborhood.Add(new BluetoothNeighborhoodEntry
                    {
                        MacAddress = mac,
                        ClassOfDevice = cod,
                        FriendlyName = name,
                        SignalStrength = signalStrength
                    });
                }
                Log.Debug($"Module {mac}/\"{name}\" Signal strength: {signalStrength}dB");
            }
            else if (line.StartsWith("RING "))
            {
                // The split is on every space and needs exactly six fields: slot in 1, address in
                // 2, mode in 4, TCP port in 5. Any other field count is ignored without a log.
                string[] parts = line.Split(new [] {' '});
                if (parts.Length == 6)
                {
                    int slot = int.Parse(parts[1]);
                    string moduleAddress = parts[2];
                    string mode = parts[4];
                    if (mode.Equals("RFCOMM"))
                    {
                        BluetoothAddress moduleBtAddress = new BluetoothAddress(NetUtil.ParseDelimitedMac(moduleAddress), null);
                        using (log4net.ThreadContext.Stacks["Module"].Push(moduleBtAddress.ToString()))
                        {
                            int port = int.Parse(parts[5]);
                            Log.DebugFormat("RING, slot {0}, TCP port {1}", slot, port);
                            lock (_slotModules)
                            {
                                // Recording the slot lets a later NO CARRIER on it be traced to
                                // this module, and counts it toward the connection limit.
                                _slotModules[slot] = moduleBtAddress;
                            }
                            // Connections the module starts are reported at once, with the access
                            // point host and the port from the RING line.
                            ModuleConnected?.Invoke(this,
                                new ModuleConnectedEventArgs
                                {
                                    BluetoothAddress = moduleBtAddress,
                                    TcpHost = _hostname,
                                    TcpPort = port,
                                    IsInitiatedByModule = true
                                });
                        }
                    }
                    else
                    {
                        Log.Warn("Not supported mode: " + mode);
                    }
                }
            }
            else if (line.StartsWith("CALL "))
            {
                // The CALL reply carries the slot assigned to the pending call; it is bound to
                // _currentlyCalledModule, which stays set until RINGING.
                int slot = int.Parse(line.Split(new[] { ' ' })[1]);
                if (_currentlyCalledModule != null)
                {
                    using (log4net.ThreadContext.Stacks["Module"].Push(_currentlyCalledModule.ToString()))
                    {
                        Log.Debug("CALL was assigned slot " + slot);
                        lock (_slotModules)
                        {
                            _slotModules[slot] = _currentlyCalledModule;
                        }
                    }
                }
                else
                {
                    Log.Warn($"Received CALL response for slot {slot} but no CALL in progress");
                }
            }
            else if (line.StartsWith("RINGING"))
            {
                if (_currentlyCalledModule != null)
                {
                    using (log4net.ThreadContext.Stacks["Module"].Push(_currentlyCalledModule.ToString()))
                    {
                        Log.Info("RINGING, allowing next connection");
                        // Clearing the pending call lets the SendNextCallRequest below send the
                        // next queued CALL; that call runs in both branches.
                        _currentlyCalledModule = null;
                    }
                }
                else
                {
                    Log.Warn("RINGING without connection request");
                }
                SendNextCallRequest();
            }
            else if (line.StartsWith("CONNECT "))
            {
                var parts = line.Split(new[] { ' ' });
                if (parts.Length == 4)
                {
                    int slot = int.Parse(parts[1]);
                    string mode = parts[2];
                    if (mode.Equals("RFCOMM"))
                    {
                        int port = int.Parse(parts[3]);
                        BluetoothAddress address;
                        lock (_slotModules)
                        {
                            // A slot not bound by an earlier CALL or RING gives null and only a
                            // warning.
                            address = !_slotModules.ContainsKey(slot) ? null : _slotModules[slot];
                        }
                        if (address != null)
                        {
                            using (log4net.ThreadContext.Stacks["Module"].Push(address.ToString()))
                            {
                                Log.DebugFormat("CONNECT, slot {0}, TCP port {1}", slot, port);
                            }
                            // IsInitiatedByModule is false here because the connection follows a
                            // CALL sent from this side.
                            ModuleConnected?.Invoke(this,
                                new ModuleConnectedEventArgs
                                {
                                    BluetoothAddress = address,
                                    TcpHost = _hostname,
                                    TcpPort = port,
                                    IsInitiatedByModule = false
                                });
                        }
                        else
                        {
                            Log.Warn($"CONNECT to unknown module, slot {slot}, TCP port {port}");
                        }
                    }
                    else
                    {
                        Log.Warn("Wrong mode in CONNECT: " + mode);
                    }
                }
                else
                {
                    Log.Warn($"CONNECT with unsupported param count: {parts.Length}");
                }
            }
            else if (line.Equals("PING"))
            {
                Log.Info("iWRAP sent PING");
                // Sent from the reader thread through SendRawCommand, which takes _thisLock for
                // the write.
                SendRawCommand("PONG");
            }
            else if (line.StartsWith("NO CARRIER"))
            {
                // The split stops at six fields: slot in 2, error code in 4, and everything after
                // that kept as one message. E.g. "NO CARRIER 3 x 5 some text" gives slot 3, code 5
                // and message "some text".
                string[] parts = line.Split(new[] { ' ' }, 6);
                int slot = int.Parse(parts[2]);
                int errorCode = int.Parse(parts[4]);
                string msg = parts.Length > 5 ? parts[5] : "";
                BluetoothAddress address = null;
                lock (_slotModules)
                {
                    if (_slotModules.ContainsKey(slot))
                    {
                        address = _slotModules[slot];
                        // Freeing the slot lowers the connection count checked in
                        // SendNextCallRequest.
                        _slotModules.Remove(slot);
                    }
                }
                if (address != null)
                {
                    using (log4net.ThreadContext.Stacks["Module"].Push(address.ToString()))
                    {
                        Log.Debug($"NO CARRIER Error {errorCode} {msg}");
                        // Only error code 104 raises ModuleConnectError; other codes just free the
                        // slot.
                        if (errorCode == 104)
                        {
                            ModuleConnectError?.Invoke(this, new BluetoothModuleEventArgs { Address = address });
                        }
                    }
                }
                else
                {
                    Log.Warn("NO CARRIER for unknown module on slot #" + slot);
                }
                // Every NO CARRIER lets the queue try again, since a slot may have been freed.
                SendNextCallRequest();
            }
        }

        /// <summary>
        /// Sends at most one queued CALL. Under _thisLock it first expires a pending call older
        /// than CallTimeoutSeconds, then takes the queue head only if no call is pending and fewer
        /// than 7 slots are bound. Events and the CALL write happen after the lock is released.
        /// </summary>
        private void SendNextCallRequest()
        {
            Log.Debug("SendNextCallRequest");
            BluetoothAddress nextCallAddress = null;
            BluetoothAddress timeoutAddress = null;
            // See if the call has timed out
            lock (_thisLock)
            {
                if (_currentlyCalledModule != null && _callRequestPendingSince != null)
                {
                    // E.g. a CALL written at time t expires on any SendNextCallRequest after t
                    // plus 60 seconds; until RINGING, NO CARRIER or ConnectToModule triggers a
                    // call, the timeout goes unnoticed.
                    if (DateTime.Now > _callRequestPendingSince.Value.AddSeconds(CallTimeoutSeconds))
                    {
                        using (log4net.ThreadContext.Stacks["Module"].Push(_currentlyCalledModule.ToString()))
                        {
                            Log.InfoFormat("Timeout waiting for CALL after {0} seconds", CallTimeoutSeconds);
                        }
                        timeoutAddress = _currentlyCalledModule;
                        _currentlyCalledModule = null;
                    }
                }

                // Do not exceed maximum number of connections
                int connectionCount = 0;
                lock (_slotModules)
                {
                    foreach (var c in _slotModules.Values)
                    {
                        // Counts bound slots toward the limit of 7.
                        if (c != null) ++connectionCount;
                    }
                }
                if (_currentlyCalledModule != null)
                {
                    Log.Debug("Skip call because call is in progress");
                }
                else if (connectionCount >= 7)
                {
                    Log.Debug($"Skip call because of maximum connection count of {connectionCount}");
                }
                else
                {
                    lock (_callQueue)
                    {
                        if (_callQueue.Count > 0)
                        {
                            nextCallAddress = _callQueue[0];
                            _callQueue.RemoveAt(0);
                        }
                    }
                    // Assigned even when the queue is empty, which leaves it null with no call
                    // pending.
                    _currentlyCalledModule = nextCallAddress;
                }
            }

            if (timeoutAddress != null)
            {
                ModuleConnectError?.Invoke(this, new BluetoothModuleEventArgs { Address = timeoutAddress });
            }

            if (nextCallAddress == null) return;

            using (log4net.ThreadContext.Stacks["Module"].Push(nextCallAddress.ToString()))
            {
                Log.DebugFormat("CALL / Requesting RFCOMM connection");
                ModuleConnecting?.Invoke(this, new BluetoothModuleEventArgs { Address = nextCallAddress });
                SendRawCommand("CALL {0} {1} RFCOMM", nextCallAddress.MacAddress, 1);
                // Stamped after the CALL is written, so the timeout counts from the send.
                _callRequestPendingSince = DateTime.Now;
            }
        }

        /// <summary>
        /// The command is built with String.Format, so literal braces must be doubled, and it
        /// throws when not connected. The write runs under _thisLock so lines from the reader
        /// thread and from callers do not interleave.
        /// </summary>
        public void SendRawCommand(string format, params object[] arg)
        {
            if (!IsConnectionReady) throw new InvalidOperationException("Not connected");

            string s = String.Format(format, arg);
            Log.Debug("Send: " + s);
            lock (_thisLock)
            {
                OutStream.WriteLine(s);
            }
        }
    }

    /// <summary>
    /// Describes a live RFCOMM link as a TCP host and port on the access point; IsInitiatedByModule
    /// is true for RING and false for CONNECT after a CALL.
    /// </summary>
    class ModuleConnectedEventArgs : EventArgs
    {
        public BluetoothAddress BluetoothAddress { get; set; }
        public bool IsInitiatedByModule { get; set; }
        public string TcpHost { get; set; }
        public int TcpPort { get; set; }
    }
}
