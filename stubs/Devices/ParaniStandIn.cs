// Stand-in for the Parani Bluetooth access point: its console on TCP 2525 (as ParaniConnection talks to it) and its
// Bluetooth links: after CONN (or a call-in of an active module where SCAN lets it in) the module's stand-in
// connects to the endpoint SERV names, with the DTINFO header first where DTINFO is on.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace NetManager.Devices
{
    public class ParaniStandIn : AccessPointStandIn
    {
        public const int ConsolePort = 2525;
        private static readonly string[] SettingNames = { "SERV", "SCAN", "PRSV", "DTINFO", "KATO", "LINKTO", "REPT", "PSIST", "AFH", "PINQ" };

        public ParaniStandIn(IEnumerable<ApModule> modules) : base("parani", ConsolePort, modules)
        {
            foreach (var name in SettingNames)
            {
                Settings[name] = "";
            }
            Settings["MODE"] = "client";
            Settings["SCAN"] = "noscan";
        }

        public string Password { get; set; } = "admin";

        /// <summary>First field of the STAT answer: 0 is a sound access point; REBOOT clears it.</summary>
        public int Status { get; set; }

        /// <summary>The settings the console sets and answers (SERV, SCAN, MODE, DTINFO, PINQ, AFH, ...).</summary>
        public ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();

        protected override bool LetsModulesIn => Settings["SCAN"].Contains("page") && Settings["SERV"].Length > 0;

        protected override void RunConsole(StreamReader reader)
        {
            Send("+Welcome to Parani stand-in");
            bool user = false, authenticated = false;
            string line;
            while ((line = ReadLine(reader)) != null)
            {
                int space = line.IndexOf(' ');
                var command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                var arg = space < 0 ? null : line.Substring(space + 1);
                if (!authenticated)
                {
                    if (command == "USER")
                    {
                        user = arg == "admin";
                        Send("");
                        Send("+OK Password required");
                    }
                    else
                    {
                        authenticated = command == "PASS" && user && arg == Password;
                        Send(authenticated ? "+OK User Authenticated" : "-ERR Authentication failed");
                    }
                    continue;
                }
                switch (command)
                {
                    case "STAT":
                        Send($"{Status}|{Settings["MODE"]}|{Settings["SERV"]}|{Links.Count}");
                        Send("+OK");
                        break;
                    case "MODE":
                        if (arg != null)
                        {
                            Settings["MODE"] = arg.ToLowerInvariant();
                        }
                        Send(Settings["MODE"] == "client" ? "+OK Client Mode" : "+OK Server Mode");
                        break;
                    case "NGBRH":
                        if (Settings["PINQ"].StartsWith("on", StringComparison.Ordinal))
                        {
                            foreach (var m in Modules)
                            {
                                Send($"{m.Mac} {m.Cod} {(string.IsNullOrEmpty(m.Name) ? "<< UNKNOWN >>" : m.Name)}");
                            }
                        }
                        Send("+OK");
                        break;
                    case "LIST":
                        lock (Links)
                        {
                            foreach (var l in Links)
                            {
                                Send($"{l.Slot}|{l.Port}|client|{l.Module.Mac}|{l.Module.Cod}|SPP|connected|{Math.Max(0, 100 + l.Module.Rssi)}|{l.Module.Rssi}");
                            }
                        }
                        Send("+OK");
                        break;
                    case "CONN":
                        var module = arg == null ? null : Find(arg);
                        if (module?.Module == null || LinkOf(module) != null || Settings["SERV"].Length == 0)
                        {
                            Send("-ERR Connection failed");
                        }
                        else
                        {
                            Send("+OK");
                            CallIn(module);
                        }
                        break;
                    case "DISC":
                        ApLink link;
                        lock (Links)
                        {
                            link = Links.Find(l => l.Slot.ToString() == arg);
                        }
                        if (link != null)
                        {
                            EndLink(link);
                        }
                        Send(link != null ? "+OK" : "-ERR No connection");
                        break;
                    case "REBOOT":
                        Send("+OK Rebooting");
                        DropLinks();
                        Status = 0;
                        return;
                    default:
                        if (Array.IndexOf(SettingNames, command) < 0)
                        {
                            Send("-ERR Unknown command");
                        }
                        else if (arg != null)
                        {
                            Settings[command] = arg;
                            Send("+OK");
                        }
                        else
                        {
                            Send("+OK " + Settings[command]);
                        }
                        break;
                }
            }
        }

        /// <summary>A link to the module: its stand-in connects to SERV, the DTINFO header first where DTINFO is on.</summary>
        protected override void CallIn(ApModule module)
        {
            var link = NewLink(module, 7);
            if (link == null)
            {
                return;
            }
            Carry(link, () =>
            {
                var server = IPEndPoint.Parse(Settings["SERV"]);
                var socket = new Socket(server.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(server);
                link.Port = ((IPEndPoint)socket.LocalEndPoint).Port;
                if (Settings["DTINFO"] == "on")
                {
                    socket.Send(DtInfo.Build(module.Mac, module.Name));
                }
                return socket;
            }, () =>
            {
                // the Bluetooth link stays until DISC, unless its TCP side never came up
                if (link.Socket == null)
                {
                    EndLink(link);
                }
            });
        }
    }
}
