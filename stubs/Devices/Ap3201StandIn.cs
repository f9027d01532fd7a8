// Stand-in for the AP3201 Bluetooth access point: its iWRAP text console on TCP 10101 (as Ap3201Connection talks to
// it) and its RFCOMM links, each carried on a TCP port of its own that reaches the module's stand-in.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace NetManager.Devices
{
    public class Ap3201StandIn : AccessPointStandIn
    {
        public const int ConsolePort = 10101;
        private const string Password = "buffy";
        private volatile bool _loggedIn;
        private bool _pingPending;
        private DateTime _nextPing;
        private static readonly TimeSpan NameRequestTime = TimeSpan.FromMilliseconds(300);

        public Ap3201StandIn(IEnumerable<ApModule> modules) : base("ap3201", ConsolePort, modules)
        {
        }

        /// <summary>iWRAP page mode: 0 neither visible nor connectable, 1 visible, 2 connectable, 3 and 4 both.</summary>
        public int PageMode { get; set; } = 4;

        /// <summary>SDP entries by id ("SERIALPORT 1 SPP-over-IP"); kept over a restart (lock to read).</summary>
        public SortedDictionary<int, string> Sdp { get; } = new SortedDictionary<int, string>();

        /// <summary>Interval of the PINGs to the console client; a PING still unanswered at the next one closes the console.</summary>
        public TimeSpan PingInterval { get; set; } = TimeSpan.FromSeconds(30);

        public int Pongs { get; private set; }

        /// <summary>False: NO CARRIER lines end at the error code, without the message after it (as some devices send them).</summary>
        public bool NoCarrierMessages { get; set; } = true;

        protected override bool LetsModulesIn => PageMode >= 2 && _loggedIn;

        protected override void RunConsole(StreamReader reader)
        {
            _pingPending = false;
            _nextPing = DateTime.UtcNow + PingInterval;
            Send("READY. AP3201 stand-in");
            _loggedIn = ReadLine(reader) == Password;
            try
            {
                if (_loggedIn)
                {
                    Commands(reader);
                }
            }
            finally
            {
                _loggedIn = false;
            }
        }

        private void Commands(StreamReader reader)
        {
            string line;
            while ((line = ReadLine(reader)) != null)
            {
                var words = line.Split(' ');
                switch (words[0])
                {
                    case "SET" when words.Length == 4 && words[1] == "BLUETOOTH" && words[2] == "PAGEMODE":
                        PageMode = int.Parse(words[3]);
                        // modules notice it at their next page scan, a second later
                        foreach (var m in Modules)
                        {
                            m.NextCall = new DateTime(Math.Max(m.NextCall.Ticks, DateTime.UtcNow.AddSeconds(1).Ticks));
                        }
                        break;
                    case "SDP":
                        SdpCommand(words, line);
                        break;
                    // The inquiry length after INQUIRY is ignored in this stub: every module is
                    // reported at once, where iWRAP inquires for the length given (in units of
                    // 1.28 s) before it sends the INQUIRY count.
                    case "INQUIRY":
                        foreach (var m in Modules)
                        {
                            Send($"INQUIRY_PARTIAL {m.Mac} {m.Cod} \"{m.Name}\" {m.Rssi}");
                        }
                        Send("INQUIRY " + Modules.Count);
                        // the name of each device found is asked of it after the inquiry (a remote name request),
                        // while the console takes commands
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            foreach (var m in Modules)
                            {
                                Thread.Sleep(NameRequestTime);
                                Send($"INQUIRY {m.Mac} {m.Cod} {m.Name}");
                            }
                        });
                        break;
                    // The target word (words[2], the RFCOMM channel or service) is ignored in this
                    // stub, where iWRAP connects to the channel or service it names.
                    case "CALL" when words.Length == 4 && words[3] == "RFCOMM":
                        Call(words[1]);
                        break;
                    case "PONG":
                        _pingPending = false;
                        Pongs++;
                        break;
                    case "restart":
                        DropLinks();
                        return;
                    default:
                        Send("SYNTAX ERROR");
                        break;
                }
            }
        }

        private void SdpCommand(string[] words, string line)
        {
            lock (Sdp)
            {
                if (line == "SDP LIST")
                {
                    Send("SDP " + Sdp.Count);
                    foreach (var entry in Sdp)
                    {
                        Send("SDP " + entry.Key + " " + entry.Value);
                    }
                }
                else if (words.Length >= 3 && words[1] == "ADD")
                {
                    Sdp[Sdp.Count == 0 ? 0 : Sdp.Keys.Max() + 1] = line.Substring(8);
                }
                else if (words.Length == 3 && words[1] == "DEL")
                {
                    Sdp.Remove(int.Parse(words[2]));
                }
            }
        }

        private void Call(string mac)
        {
            var module = Find(mac);
            var link = NewLink(module, 7);
            if (link == null)
            {
                NoCarrier(7, 109, "HCI_ERROR_MAX_NUMBER_OF_CONNECTIONS");
                return;
            }
            Send("CALL " + link.Slot);
            Send("RINGING");
            if (module?.Module == null)
            {
                EndLink(link);
                NoCarrier(link.Slot, 104, "HCI_ERROR_PAGE_TIMEOUT");
                return;
            }
            Open(link);
            Send($"CONNECT {link.Slot} RFCOMM {link.Port}");
        }

        private void NoCarrier(int slot, int error, string message)
        {
            Send($"NO CARRIER {slot} ERROR {error}" + (NoCarrierMessages ? " " + message : ""));
        }

        protected override void CallIn(ApModule module)
        {
            var link = NewLink(module, 7);
            if (link != null)
            {
                Open(link);
                Send($"RING {link.Slot} {module.Mac} 1 RFCOMM {link.Port}");
            }
        }

        /// <summary>The link's TCP port on the access point's host; its first connection carries the link.</summary>
        private void Open(ApLink link)
        {
            link.Listener = new TcpListener(Host, 0);
            link.Listener.Start();
            link.Port = ((System.Net.IPEndPoint)link.Listener.LocalEndpoint).Port;
            Carry(link, () =>
            {
                var socket = link.Listener.AcceptSocket();
                link.Listener.Stop();
                return socket;
            }, () =>
            {
                bool open;
                lock (Links)
                {
                    open = Links.Contains(link);
                }
                if (open)
                {
                    EndLink(link);
                    NoCarrier(link.Slot, 0, "RFCOMM_CONNECTION_CLOSED");
                }
            });
        }

        protected override void Tick()
        {
            base.Tick();
            if (_loggedIn && DateTime.UtcNow >= _nextPing)
            {
                _nextPing = DateTime.UtcNow + PingInterval;
                if (_pingPending)
                {
                    Print("no PONG, console closed");
                    CloseConsoles();
                    return;
                }
                _pingPending = true;
                Send("PING");
            }
        }
    }
}
