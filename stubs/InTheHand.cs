// Stand-in for the 32feet.NET Windows Bluetooth stack (InTheHand.Net, InTheHand.Net.Bluetooth,
// InTheHand.Net.Sockets), as far as BluetoothStickDriver uses it. Bluetooth links are TCP connections.
// Settings (environment variables):
//   NETMANAGER_BT_RADIO    the local radio's address; without it there is no radio (PrimaryRadio null, AllRadios
//                          empty, BluetoothClient and BluetoothListener throw PlatformNotSupportedException).
//   NETMANAGER_BT_DEVICES  the devices in range, ';'-separated "MAC,name,host:port[,auth]": MAC as 12 hex digits
//                          (':' or '-' between the bytes allowed), host:port the TCP endpoint of the module stand-in,
//                          auth "pin=NNNN" (legacy pairing with that PIN; "pin" alone means 0000) or "confirm"
//                          (numeric comparison).
//   NETMANAGER_BT_LISTEN   host:port where BluetoothListener listens (TCP).
// An accepted client's address is that of the configured device whose endpoint is the peer's endpoint, or else the
// only configured device on the peer's IP address (so a module stand-in can connect from its own 127.0.0.x), or else
// all zeros.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly ulong _value;

        /// <summary>Address bytes least significant first (6 bytes, or 8 of which the top 2 are ignored).</summary>
        public BluetoothAddress(byte[] address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }
            if (address.Length != 6 && address.Length != 8)
            {
                throw new ArgumentException("A Bluetooth address has 6 or 8 bytes", "address");
            }
            for (int i = 5; i >= 0; i--)
            {
                _value = (_value << 8) | address[i];
            }
        }

        internal ulong Value
        {
            get { return _value; }
        }

        /// <summary>Parses 12 hex digits, with or without ':' or '-' between the bytes; null when malformed.</summary>
        internal static BluetoothAddress Parse(string text)
        {
            string digits = (text ?? string.Empty).Trim().Replace(":", string.Empty).Replace("-", string.Empty);
            ulong value;
            if (digits.Length != 12 || !ulong.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                return null;
            }
            byte[] littleEndian = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                littleEndian[i] = (byte)(value >> (8 * i));
            }
            return new BluetoothAddress(littleEndian);
        }

        /// <summary>The 6 address bytes, most significant first (the order the address is written in).</summary>
        public byte[] ToByteArrayBigEndian()
        {
            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = (byte)(_value >> (8 * (5 - i)));
            }
            return bytes;
        }

        public override string ToString()
        {
            return _value.ToString("X12", CultureInfo.InvariantCulture);
        }
    }

    public class BluetoothEndPoint
    {
        private readonly BluetoothAddress _address;

        public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
        {
            _address = address;
            Service = service;
            Port = port;
        }

        public BluetoothAddress Address
        {
            get { return _address; }
        }

        internal Guid Service { get; private set; }

        internal int Port { get; private set; }
    }

    /// <summary>Reads the stand-in's settings (see the top of this file).</summary>
    internal static class BluetoothSettings
    {
        internal class Device
        {
            public BluetoothAddress Address;
            public string Name;
            public string Host;
            public int Port;
            public BluetoothAuthenticationMethod? Authentication;
            public string Pin;
        }

        internal static BluetoothAddress RadioAddress()
        {
            string setting = Environment.GetEnvironmentVariable("NETMANAGER_BT_RADIO");
            if (string.IsNullOrWhiteSpace(setting))
            {
                return null;
            }
            return BluetoothAddress.Parse(setting) ?? new BluetoothAddress(new byte[6]);
        }

        internal static void RequireRadio()
        {
            if (RadioAddress() == null)
            {
                throw new PlatformNotSupportedException("No supported Bluetooth protocol stack found.");
            }
        }

        internal static bool TrySplitEndPoint(string text, out string host, out int port)
        {
            host = null;
            port = 0;
            string trimmed = (text ?? string.Empty).Trim();
            int colon = trimmed.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(trimmed.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                return false;
            }
            host = trimmed.Substring(0, colon).Trim('[', ']');
            return true;
        }

        /// <summary>The configured devices; malformed entries are skipped.</summary>
        internal static List<Device> Devices()
        {
            List<Device> devices = new List<Device>();
            string setting = Environment.GetEnvironmentVariable("NETMANAGER_BT_DEVICES");
            if (string.IsNullOrWhiteSpace(setting))
            {
                return devices;
            }

            foreach (string entry in setting.Split(';'))
            {
                string[] fields = entry.Split(',');
                string host;
                int port;
                BluetoothAddress address = fields.Length >= 3 ? BluetoothAddress.Parse(fields[0]) : null;
                if (address == null || fields.Length > 4 || !TrySplitEndPoint(fields[2], out host, out port))
                {
                    continue;
                }

                Device device = new Device { Address = address, Name = fields[1].Trim(), Host = host, Port = port };
                string auth = fields.Length == 4 ? fields[3].Trim() : string.Empty;
                if (auth.Equals("confirm", StringComparison.OrdinalIgnoreCase))
                {
                    device.Authentication = BluetoothAuthenticationMethod.NumericComparison;
                }
                else if (auth.Equals("pin", StringComparison.OrdinalIgnoreCase))
                {
                    device.Authentication = BluetoothAuthenticationMethod.Legacy;
                    device.Pin = "0000";
                }
                else if (auth.StartsWith("pin=", StringComparison.OrdinalIgnoreCase))
                {
                    device.Authentication = BluetoothAuthenticationMethod.Legacy;
                    device.Pin = auth.Substring(4);
                }
                devices.Add(device);
            }
            return devices;
        }

        internal static Device Find(BluetoothAddress address)
        {
            foreach (Device device in Devices())
            {
                if (device.Address.Value == address.Value)
                {
                    return device;
                }
            }
            return null;
        }

        internal static IPAddress[] Resolve(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                return new[] { ip };
            }
            try
            {
                return Dns.GetHostAddresses(host);
            }
            catch (SocketException)
            {
                return new IPAddress[0];
            }
        }

        internal static IPAddress Plain(IPAddress ip)
        {
            return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        }

        /// <summary>The configured device a TCP peer stands for (see the top of this file), or null.</summary>
        internal static Device FindByPeer(IPEndPoint peer)
        {
            IPAddress peerIp = Plain(peer.Address);
            List<Device> sameIp = new List<Device>();
            foreach (Device device in Devices())
            {
                foreach (IPAddress ip in Resolve(device.Host))
                {
                    if (Plain(ip).Equals(peerIp))
                    {
                        if (device.Port == peer.Port)
                        {
                            return device;
                        }
                        sameIp.Add(device);
                        break;
                    }
                }
            }
            return sameIp.Count == 1 ? sameIp[0] : null;
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        Connectable,
        Discoverable
    }

    public enum BluetoothAuthenticationMethod
    {
        Legacy,
        NumericComparison
    }

    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public class BluetoothRadio
    {
        private static RadioMode _mode = RadioMode.Connectable;

        private readonly BluetoothAddress _localAddress;

        private BluetoothRadio(BluetoothAddress localAddress)
        {
            _localAddress = localAddress;
        }

        /// <summary>The radio, or null when NETMANAGER_BT_RADIO is not set.</summary>
        public static BluetoothRadio PrimaryRadio
        {
            get
            {
                BluetoothAddress address = BluetoothSettings.RadioAddress();
                return address == null ? null : new BluetoothRadio(address);
            }
        }

        public static BluetoothRadio[] AllRadios
        {
            get
            {
                BluetoothRadio radio = PrimaryRadio;
                return radio == null ? new BluetoothRadio[0] : new[] { radio };
            }
        }

        public string Manufacturer
        {
            // A fixed string here, whereas 32feet reports the radio chip's maker as a Manufacturer
            // enum value.
            get { return "NetManager stand-in"; }
        }

        public BluetoothAddress LocalAddress
        {
            get { return _localAddress; }
        }

        /// <summary>The mode of the (one) radio.</summary>
        public RadioMode Mode
        {
            get { return _mode; }
            // Setting the mode only stores it in a static field that every BluetoothRadio object
            // shares, while 32feet's setter changes whether the actual radio is connectable or
            // discoverable.
            set { _mode = value; }
        }

    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        internal BluetoothWin32AuthenticationEventArgs(BluetoothAuthenticationMethod method)
        {
            AuthenticationMethod = method;
        }

        public BluetoothAuthenticationMethod AuthenticationMethod { get; private set; }

        /// <summary>The PIN to answer legacy pairing with.</summary>
        public string Pin { get; set; }

        /// <summary>True accepts a numeric comparison.</summary>
        public bool Confirm { get; set; }
    }

    /// <summary>Receives the pairing requests of outgoing connections while it is not disposed.</summary>
    public class BluetoothWin32Authentication
    {
        private static readonly List<BluetoothWin32Authentication> Active = new List<BluetoothWin32Authentication>();

        private readonly EventHandler<BluetoothWin32AuthenticationEventArgs> _handler;

        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            _handler = handler;
            lock (Active)
            {
                Active.Add(this);
            }
        }

        public void Dispose()
        {
            lock (Active)
            {
                Active.Remove(this);
            }
        }

        /// <summary>Raises every active handler; true when the pairing the device asks for is answered right.</summary>
        internal static bool Authenticate(BluetoothAuthenticationMethod method, string pin)
        {
            List<BluetoothWin32Authentication> active;
            lock (Active)
            {
                active = new List<BluetoothWin32Authentication>(Active);
            }

            BluetoothWin32AuthenticationEventArgs args = new BluetoothWin32AuthenticationEventArgs(method);
            foreach (BluetoothWin32Authentication auth in active)
            {
                if (auth._handler != null)
                {
                    auth._handler(auth, args);
                }
            }
            return method == BluetoothAuthenticationMethod.Legacy ? args.Pin == pin : args.Confirm;
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string name)
        {
            DeviceAddress = address;
            DeviceName = name;
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        public string DeviceName { get; private set; }
    }

    public class BluetoothClient : IDisposable
    {
        /// <summary>An inquiry takes a while on a real radio; a short one here.</summary>
        private const int InquiryMilliseconds = 200;

        /// <summary>
        /// Client stays null until Connect succeeds in this stub, unlike 32feet, whose constructor
        /// already creates the socket.
        /// </summary>
        private Socket _socket;

        public BluetoothClient()
        {
            BluetoothSettings.RequireRadio();
        }

        internal BluetoothClient(Socket socket, BluetoothEndPoint remoteEndPoint, string remoteMachineName)
        {
            _socket = socket;
            RemoteEndPoint = remoteEndPoint;
            RemoteMachineName = remoteMachineName;
        }

        /// <summary>The connected socket (null before Connect).</summary>
        public Socket Client
        {
            get { return _socket; }
        }

        public BluetoothEndPoint RemoteEndPoint { get; private set; }

        public string RemoteMachineName { get; private set; }

        /// <summary>The configured devices, at most maxDevices of them.</summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            // The authenticated, remembered, unknown and discoverableOnly flags are ignored, so
            // every configured device is returned up to maxDevices; 32feet filters the inquiry
            // results and remembered devices by these flags.
            BluetoothSettings.RequireRadio();
            bool interrupted = false;
            try
            {
                Thread.Sleep(InquiryMilliseconds);
            }
            catch (ThreadInterruptedException)
            {
                // An inquiry is not cut short; the interrupt is kept for the caller's next wait.
                interrupted = true;
            }

            List<BluetoothDeviceInfo> found = new List<BluetoothDeviceInfo>();
            foreach (BluetoothSettings.Device device in BluetoothSettings.Devices())
            {
                if (found.Count >= maxDevices)
                {
                    break;
                }
                found.Add(new BluetoothDeviceInfo(device.Address, device.Name));
            }

            if (interrupted)
            {
                Thread.CurrentThread.Interrupt();
            }
            return found.ToArray();
        }

        /// <summary>
        /// Pairs where the device asks for it (raising the BluetoothWin32Authentication handlers) and opens a TCP
        /// connection to the device's endpoint. Unknown device, refused pairing or failed connect: SocketException.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            BluetoothSettings.RequireRadio();
            BluetoothSettings.Device device = BluetoothSettings.Find(remoteEP.Address);
            if (device == null)
            {
                throw new SocketException((int)SocketError.HostDown);
            }
            if (device.Authentication.HasValue
                && !BluetoothWin32Authentication.Authenticate(device.Authentication.Value, device.Pin))
            {
                throw new SocketException((int)SocketError.AccessDenied);
            }

            // The connection is plain TCP to the configured host and port, and the service Guid
            // and port of remoteEP select nothing; 32feet instead connects over RFCOMM to the
            // channel it finds for that service.
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.NoDelay = true;
                socket.Connect(device.Host, device.Port);
            }
            catch (Exception)
            {
                socket.Dispose();
                throw;
            }

            _socket = socket;
            RemoteEndPoint = new BluetoothEndPoint(device.Address, remoteEP.Service, remoteEP.Port);
            RemoteMachineName = device.Name;
        }

        /// <summary>Closes the connection, if there is one.</summary>
        public void Dispose()
        {
            _socket?.Dispose();
        }
    }

    public class BluetoothListener
    {
        private readonly Guid _service;
        private TcpListener _listener;
        private volatile bool _stopped;

        public BluetoothListener(Guid service)
        {
            BluetoothSettings.RequireRadio();
            _service = service;
        }

        /// <summary>Listens on NETMANAGER_BT_LISTEN (host:port).</summary>
        public void Start()
        {
            string setting = Environment.GetEnvironmentVariable("NETMANAGER_BT_LISTEN");
            string host;
            int port;
            if (!BluetoothSettings.TrySplitEndPoint(setting, out host, out port))
            {
                throw new InvalidOperationException("NETMANAGER_BT_LISTEN (host:port) is not set");
            }
            IPAddress[] addresses = BluetoothSettings.Resolve(host);
            if (addresses.Length == 0)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }

            // Listens on plain TCP on the first resolved address only, and publishes no service
            // record; _service only appears in the endpoints of accepted clients, whereas 32feet's
            // listener registers an SDP record for the service so that remote devices can find it.
            TcpListener listener = new TcpListener(addresses[0], port);
            listener.Start();
            _listener = listener;
            _stopped = false;
        }

        public void Stop()
        {
            _stopped = true;
            if (_listener != null)
            {
                _listener.Stop();
            }
        }

        public IAsyncResult BeginAcceptBluetoothClient(AsyncCallback callback, object state)
        {
            if (_listener == null || _stopped)
            {
                throw new InvalidOperationException("The listener is not started");
            }
            return _listener.BeginAcceptSocket(callback, state);
        }

        /// <summary>The accepted client. After Stop: ArgumentException (the accept was abandoned).</summary>
        public BluetoothClient EndAcceptBluetoothClient(IAsyncResult asyncResult)
        {
            Socket socket;
            try
            {
                socket = _listener.EndAcceptSocket(asyncResult);
            }
            catch (Exception e) when (_stopped && (e is ObjectDisposedException || e is SocketException || e is InvalidOperationException))
            {
                throw new ArgumentException("The accept was abandoned: the listener is stopped", "asyncResult", e);
            }

            socket.NoDelay = true;
            IPEndPoint peer = (IPEndPoint)socket.RemoteEndPoint;
            BluetoothSettings.Device device = BluetoothSettings.FindByPeer(peer);
            BluetoothAddress address = device == null ? new BluetoothAddress(new byte[6]) : device.Address;
            string name = device == null ? address.ToString() : device.Name;
            return new BluetoothClient(socket, new BluetoothEndPoint(address, _service, 0), name);
        }
    }
}
