// Stand-in devices for the NetManager library (module, EasyPoint console, access points): command line entry.

using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace NetManager.Devices
{
    public static class Program
    {
        private const string Usage =
            "usage: NetManager.Devices module --state <file.json> (--connect host:port | --listen host:port) [--once] [--pause <seconds>]\n" +
            "  --connect  dial a driver's listen endpoint; dial again after each connection (after --pause, default 2 s) unless --once\n" +
            "  --listen   accept connections of drivers that dial out (--once: stop after the first connection)\n" +
            "  The state file is written back after every connection.\n" +
            "       NetManager.Devices easypoint --console host:port [--password <pw>]   (EasyPoint telnet console; its port is 23)\n" +
            "       NetManager.Devices (ap3201 | parani) --host <address> --module mac,name,cod,rssi,state.json|-[,active]... [--call-pause <seconds>]\n" +
            "         [--plain-no-carrier]\n" +
            "  an access point console on <address>, TCP 10101 (AP3201) or 2525 (Parani), reaching the modules given: Bluetooth\n" +
            "  address, name, class of device, signal strength (dB), module state file (-: a page to it times out); active modules\n" +
            "  call in where the access point lets them (again --call-pause after each link, default 30 s); --plain-no-carrier: the\n" +
            "  AP3201's NO CARRIER lines end at the error code, without the message.";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            try
            {
                switch (args[0])
                {
                    case "module":
                        return RunModule(args);
                    case "easypoint":
                        return RunEasyPoint(args);
                    case "ap3201":
                    case "parani":
                        return RunAccessPoint(args);
                    default:
                        Console.Error.WriteLine("unknown device: " + args[0]);
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            catch (UsageException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is System.Text.Json.JsonException ||
                                      e is System.Net.Sockets.SocketException)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        private static int RunModule(string[] args)
        {
            string stateFile = null;
            string connect = null;
            string listen = null;
            bool once = false;
            double pauseSeconds = 2;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--state":
                        stateFile = Value(args, ref i);
                        break;
                    case "--connect":
                        connect = Value(args, ref i);
                        break;
                    case "--listen":
                        listen = Value(args, ref i);
                        break;
                    case "--once":
                        once = true;
                        break;
                    case "--pause":
                        if (!double.TryParse(Value(args, ref i), NumberStyles.Float, CultureInfo.InvariantCulture, out pauseSeconds) ||
                            pauseSeconds < 0)
                        {
                            throw new UsageException("--pause needs a number of seconds");
                        }
                        break;
                    default:
                        throw new UsageException("unknown option: " + args[i]);
                }
            }
            if (stateFile == null)
            {
                throw new UsageException("--state is missing");
            }
            if ((connect == null) == (listen == null))
            {
                throw new UsageException("give either --connect or --listen");
            }

            var module = new ModuleStandIn(stateFile)
            {
                Once = once,
                ReconnectPause = TimeSpan.FromSeconds(pauseSeconds)
            };
            Console.WriteLine("module: address 0x{0:X4}, {1}, state {2}", module.State.Address,
                module.State.EffectiveReadableVersion, Path.GetFullPath(stateFile));

            var stop = new ManualResetEventSlim(false);
            using var signals = StopOnSignals(stop);

            if (connect != null)
            {
                string host;
                int port;
                SplitHostPort(connect, out host, out port);
                module.ConnectTo(host, port);
                if (once)
                {
                    var done = new Thread(() =>
                    {
                        module.WaitUntilDone();
                        stop.Set();
                    }) { IsBackground = true };
                    done.Start();
                }
            }
            else
            {
                string host;
                int port;
                SplitHostPort(listen, out host, out port);
                module.Listen(new IPEndPoint(ResolveAddress(host), port));
                Console.WriteLine("module: listening on " + module.ListenEndPoint);
                if (once)
                {
                    module.ConnectionEnded += (sender, e) => stop.Set();
                }
            }

            stop.Wait();
            module.Stop();
            module.SaveState();
            return 0;
        }

        private static int RunEasyPoint(string[] args)
        {
            var console = new EasyPointConsole();
            string listen = null;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--console":
                        listen = Value(args, ref i);
                        break;
                    case "--password":
                        console.Password = Value(args, ref i);
                        break;
                    default:
                        throw new UsageException("unknown option: " + args[i]);
                }
            }
            if (listen == null)
            {
                throw new UsageException("--console is missing");
            }
            SplitHostPort(listen, out var host, out var port);
            console.Listen(new IPEndPoint(ResolveAddress(host), port));
            Console.WriteLine("easypoint: console listening on " + console.ListenEndPoint);
            var stop = new ManualResetEventSlim(false);
            using var signals = StopOnSignals(stop);
            stop.Wait();
            console.Stop();
            return 0;
        }

        private static int RunAccessPoint(string[] args)
        {
            IPAddress host = null;
            var modules = new System.Collections.Generic.List<ApModule>();
            double pauseSeconds = 30;
            bool plainNoCarrier = false;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--host":
                        host = ResolveAddress(Value(args, ref i));
                        break;
                    case "--module":
                        try
                        {
                            modules.Add(ApModule.Parse(Value(args, ref i)));
                        }
                        catch (FormatException e)
                        {
                            throw new UsageException(e.Message);
                        }
                        break;
                    case "--call-pause":
                        if (!double.TryParse(Value(args, ref i), NumberStyles.Float, CultureInfo.InvariantCulture, out pauseSeconds) ||
                            pauseSeconds < 0)
                        {
                            throw new UsageException("--call-pause needs a number of seconds");
                        }
                        break;
                    case "--plain-no-carrier" when args[0] == "ap3201":
                        plainNoCarrier = true;
                        break;
                    default:
                        throw new UsageException("unknown option: " + args[i]);
                }
            }
            if (host == null)
            {
                throw new UsageException("--host is missing");
            }
            AccessPointStandIn accessPoint = args[0] == "ap3201" ? new Ap3201StandIn(modules) { NoCarrierMessages = !plainNoCarrier } : new ParaniStandIn(modules);
            accessPoint.CallPause = TimeSpan.FromSeconds(pauseSeconds);
            accessPoint.Start(host);
            Console.WriteLine("{0}: console on {1}, {2} module(s)", args[0], host, modules.Count);

            var stop = new ManualResetEventSlim(false);
            using var signals = StopOnSignals(stop);
            stop.Wait();
            accessPoint.Stop();
            foreach (var module in modules)
            {
                module.Module?.SaveState();
            }
            return 0;
        }

        /// <summary>Ctrl+C and SIGTERM (kill, timeout) set <paramref name="stop"/>, so the device stops cleanly and writes its state.</summary>
        private static PosixSignalRegistration StopOnSignals(ManualResetEventSlim stop)
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            return PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            });
        }

        private static string Value(string[] args, ref int i)
        {
            if (i + 1 >= args.Length)
            {
                throw new UsageException(args[i] + " needs a value");
            }
            return args[++i];
        }

        /// <summary>"host:port" or "[v6 address]:port".</summary>
        public static void SplitHostPort(string text, out string host, out int port)
        {
            int colon = text.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) ||
                port < 0 || port > 65535)
            {
                throw new UsageException("not host:port: " + text);
            }
            host = text.Substring(0, colon);
            if (host.StartsWith("[", StringComparison.Ordinal) && host.EndsWith("]", StringComparison.Ordinal))
            {
                host = host.Substring(1, host.Length - 2);
            }
        }

        private static IPAddress ResolveAddress(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                return address;
            }
            var addresses = Dns.GetHostAddresses(host);
            if (addresses.Length == 0)
            {
                throw new UsageException("cannot resolve " + host);
            }
            return addresses[0];
        }

        private sealed class UsageException : Exception
        {
            public UsageException(string message) : base(message)
            {
            }
        }
    }
}
