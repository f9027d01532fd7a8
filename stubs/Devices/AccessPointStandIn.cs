// Stand-in part shared by the Bluetooth access point stand-ins (Ap3201StandIn, ParaniStandIn): the modules the access
// point reaches (Bluetooth address, name, class of device, signal strength, module stand-in), its text console on a
// fixed TCP port of the host it is given, and its Bluetooth links to the modules, each carried over TCP.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetManager.Devices
{
    /// <summary>A module an access point reaches.</summary>
    public class ApModule
    {
        /// <summary>Bluetooth address, "00:0B:53:12:34:56".</summary>
        public string Mac { get; set; }

        public string Name { get; set; }

        /// <summary>Class of device as the access point reports it (e.g. "001F00").</summary>
        public string Cod { get; set; }

        /// <summary>Signal strength in dB (e.g. -60).</summary>
        public int Rssi { get; set; }

        /// <summary>The module behind the address; null: it answers inquiries, but a page to it times out.</summary>
        public ModuleStandIn Module { get; set; }

        /// <summary>Calls in by itself where the access point lets it (again <see cref="AccessPointStandIn.CallPause"/> after each link).</summary>
        public bool Active { get; set; }

        internal DateTime NextCall;

        /// <summary>"mac,name,cod,rssi,state.json|-[,active]" ("-": no module behind the address).</summary>
        public static ApModule Parse(string spec)
        {
            var p = spec.Split(',');
            int rssi;
            if (p.Length < 5 || p.Length > 6 || (p.Length == 6 && p[5] != "active") || p[0].Length != 17 ||
                !int.TryParse(p[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out rssi))
            {
                throw new FormatException("module is mac,name,cod,rssi,state.json|-[,active]: " + spec);
            }
            return new ApModule
            {
                Mac = p[0].ToUpperInvariant(), Name = p[1], Cod = p[2], Rssi = rssi,
                Module = p[4] == "-" ? null : new ModuleStandIn(p[4]), Active = p.Length == 6
            };
        }

        internal bool Is(string mac)
        {
            return string.Equals(mac.Replace(":", ""), Mac.Replace(":", ""), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A Bluetooth link of the access point to a module, carried over a TCP connection.</summary>
    public class ApLink
    {
        public int Slot { get; set; }

        public ApModule Module { get; set; }

        /// <summary>TCP port the link is carried on (the access point's own port, or the local port of its connection).</summary>
        public int Port { get; set; }

        internal TcpListener Listener;
        internal Socket Socket;

        internal void Close()
        {
            Listener?.Stop();
            Socket?.Close();
        }
    }

    /// <summary>The console listener, the links and the module call-ins of an access point stand-in.</summary>
    public abstract class AccessPointStandIn
    {
        private readonly string _kind;
        private readonly int _port;
        private readonly List<Socket> _consoles = new List<Socket>();
        private TcpListener _listener;
        private volatile bool _stopping;
        private StreamWriter _current;

        protected AccessPointStandIn(string kind, int port, IEnumerable<ApModule> modules)
        {
            _kind = kind;
            _port = port;
            Modules = modules.ToList();
        }

        public List<ApModule> Modules { get; }

        /// <summary>Open links (lock the list to read it).</summary>
        public List<ApLink> Links { get; } = new List<ApLink>();

        /// <summary>Console lines received (lock the list to read it).</summary>
        public List<string> Received { get; } = new List<string>();

        public IPAddress Host { get; private set; }

        /// <summary>Where the console dialogue is logged (stdout by default; null: nowhere).</summary>
        public TextWriter Output { get; set; } = Console.Out;

        /// <summary>Pause of an active module between the end of its link and its next call-in.</summary>
        public TimeSpan CallPause { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Opens the console on the fixed port of <paramref name="host"/>.</summary>
        public void Start(IPAddress host)
        {
            Host = host;
            _stopping = false;
            _listener = new TcpListener(host, _port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = _kind + " console" }.Start();
            new Thread(() =>
            {
                while (!_stopping)
                {
                    Tick();
                    Thread.Sleep(100);
                }
            }) { IsBackground = true, Name = _kind + " clock" }.Start();
        }

        /// <summary>The access point goes away: console and links closed.</summary>
        public void Stop()
        {
            _stopping = true;
            _listener?.Stop();
            CloseConsoles();
            DropLinks();
        }

        /// <summary>Runs one console session until it ends.</summary>
        protected abstract void RunConsole(StreamReader reader);

        /// <summary>True where the access point lets active modules call in.</summary>
        protected abstract bool LetsModulesIn { get; }

        /// <summary>An active module calls in.</summary>
        protected abstract void CallIn(ApModule module);

        /// <summary>Called every 100 ms: active modules call in when due.</summary>
        protected virtual void Tick()
        {
            foreach (var module in Modules)
            {
                if (module.Active && module.Module != null && DateTime.UtcNow >= module.NextCall && LetsModulesIn && LinkOf(module) == null)
                {
                    CallIn(module);
                }
            }
        }

        /// <summary>Writes a console line to the current session.</summary>
        protected void Send(string line)
        {
            var writer = _current;
            if (writer == null)
            {
                return;
            }
            Print("-> " + line);
            lock (writer)
            {
                try
                {
                    writer.Write(line + "\r\n");
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
            }
        }

        protected void Print(string line)
        {
            var output = Output;
            if (output != null)
            {
                lock (output)
                {
                    output.WriteLine(_kind + ": " + line);
                }
            }
        }

        protected void CloseConsoles()
        {
            lock (_consoles)
            {
                foreach (var socket in _consoles)
                {
                    socket.Close();
                }
            }
        }

        protected ApModule Find(string mac)
        {
            return Modules.FirstOrDefault(m => m.Is(mac));
        }

        protected ApLink LinkOf(ApModule module)
        {
            lock (Links)
            {
                return Links.FirstOrDefault(l => l.Module == module);
            }
        }

        /// <summary>A new link on the lowest free slot; null when all <paramref name="slots"/> are taken.</summary>
        protected ApLink NewLink(ApModule module, int slots)
        {
            lock (Links)
            {
                for (int slot = 0; slot < slots; slot++)
                {
                    if (Links.All(l => l.Slot != slot))
                    {
                        var link = new ApLink { Slot = slot, Module = module };
                        Links.Add(link);
                        return link;
                    }
                }
            }
            return null;
        }

        /// <summary>Runs the module's session over the link's connected socket (in a thread), then <paramref name="ended"/>.</summary>
        protected void Carry(ApLink link, Func<Socket> connect, Action ended)
        {
            new Thread(() =>
            {
                try
                {
                    var socket = connect();
                    link.Socket = socket;
                    var peer = socket.RemoteEndPoint.ToString();
                    Print("link " + link.Slot + " to " + link.Module.Mac + " carried by " + peer);
                    using (var stream = new NetworkStream(socket, true))
                    {
                        link.Module.Module.Serve(stream, peer);
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException ||
                                          e is FormatException)
                {
                    Print("link " + link.Slot + " failed: " + e.Message);
                }
                link.Module.NextCall = DateTime.UtcNow + CallPause;
                ended();
            }) { IsBackground = true, Name = _kind + " link " + link.Slot }.Start();
        }

        protected void EndLink(ApLink link)
        {
            lock (Links)
            {
                Links.Remove(link);
            }
            link.Close();
        }

        protected void DropLinks()
        {
            ApLink[] links;
            lock (Links)
            {
                links = Links.ToArray();
            }
            foreach (var link in links)
            {
                EndLink(link);
            }
        }

        private void AcceptLoop()
        {
            while (!_stopping)
            {
                Socket socket;
                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                lock (_consoles)
                {
                    _consoles.Add(socket);
                }
                new Thread(() => Session(socket)) { IsBackground = true, Name = _kind + " session" }.Start();
            }
        }

        private void Session(Socket socket)
        {
            Print("console opened by " + socket.RemoteEndPoint);
            var stream = new NetworkStream(socket, true);
            var writer = new StreamWriter(stream) { AutoFlush = true };
            _current = writer;
            try
            {
                RunConsole(new StreamReader(stream));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            finally
            {
                if (_current == writer)
                {
                    _current = null;
                }
                lock (_consoles)
                {
                    _consoles.Remove(socket);
                }
                socket.Close();
                Print("console closed");
            }
        }

        /// <summary>Reads a console line (null: closed) and keeps it in <see cref="Received"/>.</summary>
        protected string ReadLine(StreamReader reader)
        {
            var line = reader.ReadLine();
            if (line != null)
            {
                Print("<- " + line);
                lock (Received)
                {
                    Received.Add(line);
                }
            }
            return line;
        }
    }
}
