using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MekmApi.Common;
using MekmApi.EasyReport.Api.Services;
using MekmApi.Mekm.Api.Services;
using NetManager.Devices;
using OBRELIA.Obdario.IndoorLocator.Api;
using OBRELIA.Obdario.NetManager;
using OBRELIA.Obdario.NetManager.Driver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetManager.Tests
{
    /// <summary>The host's part as the example does it: host services, data provider, a driver and the module stand-in.</summary>
    internal static class Harness
    {
        /// <summary>
        /// These services are static and shared by every test, and their lists keep growing. Tests
        /// therefore take counts before acting and read Last(), and the assembly runs tests one at
        /// a time.
        /// </summary>
        public static readonly IndoorLocatorService IndoorLocator = new IndoorLocatorService();
        public static readonly EasyReportService EasyReport = new EasyReportService();
        public static readonly MekmModuleService Modules = new MekmModuleService();
        public static readonly DataProvider Provider = new DataProvider();
        /// <summary>
        /// Random is not thread-safe. Only test threads call Loopback(), and tests run serially.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>Where the module stand-ins' state files go: in the build output, emptied as a test run begins.</summary>
        private static readonly string StateFiles = Path.Combine(AppContext.BaseDirectory, "module-states");

        /// <summary>
        /// Runs once per test process, before the first use of Harness. Services and the data
        /// provider must be registered before any driver is made. State files from an earlier run
        /// are wiped so they cannot be mistaken for written-back ones.
        /// </summary>
        static Harness()
        {
            IocUtil.Register<IIndoorLocatorService>(IndoorLocator);
            IocUtil.Register<IMekmModuleService>(Modules);
            IocUtil.Register<IEasyReportService>(EasyReport);
            OBRELIA.Obdario.NetManager.NetManager.DataProvider = Provider;
            if (Directory.Exists(StateFiles))
            {
                Directory.Delete(StateFiles, true);
            }
            Directory.CreateDirectory(StateFiles);
        }

        /// <summary>
        /// Empty on purpose. Calling it touches Harness, so the static constructor's registrations
        /// are in place before a test creates a driver or calls NetManager.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>The sample module state shipped with the module stand-in.</summary>
        public static ModuleState Sample()
        {
            return ModuleState.Load(Path.Combine(AppContext.BaseDirectory, "sample-module.json"));
        }

        /// <summary>
        /// The module stand-in as the device program makes it, from a state file (<paramref name="state"/> saved to a
        /// new one). The file is removed once read, so that it is there again when the stand-in has written the state
        /// back after a connection (<see cref="WrittenBack"/>).
        /// </summary>
        public static ModuleStandIn StandIn(ModuleState state)
        {
            var path = Path.Combine(StateFiles, Guid.NewGuid() + ".json");
            state.Save(path);
            var module = new ModuleStandIn(path) { Output = null };
            File.Delete(path);
            return module;
        }

        /// <summary>Waits until the stand-in has written its state file back, that is until its first connection ended.</summary>
        public static bool WrittenBack(ModuleStandIn module, int milliseconds = 15000)
        {
            return Until(() => File.Exists(module.StateFilePath), milliseconds);
        }

        /// <summary>Polls <paramref name="condition"/> until it holds (true) or the time is up (false).</summary>
        public static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
            // UtcNow is used so a local clock shift cannot stretch or cut the wait. With 0 ms the
            // condition is still checked once.
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. It is released again before returning, and the
            // caller binds it afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A loopback address of the test's own, for fixed ports (module 10001, console 23, access points).</summary>
        public static IPAddress Loopback()
        {
            return new IPAddress(new[] { (byte)127, (byte)Random.Next(1, 255), (byte)Random.Next(1, 255), (byte)Random.Next(2, 255) });
        }

        /// <summary>
        /// Lets the module stand-in made from <paramref name="state"/> connect once: it dials a ConnServerDriver's listen
        /// endpoint, or with <paramref name="polling"/> a PollingIpDriver (it hands bootloader connections over) dials
        /// it on TCP 10001 of a loopback address of its own. Runs <paramref name="host"/> on ConnectionReady and returns
        /// its result; <paramref name="written"/> is the state file written back.
        /// </summary>
        public static T Connect<T>(ModuleState state, Func<ConnectionReadyEventArgs, T> host, out ModuleState written,
            bool polling = false)
        {
            Init();
            var module = StandIn(state);
            var address = Loopback();
            var port = FreePort();
            var result = default(T);
            Exception error = null;
            var called = false;
            using (ObreliaDriver driver = polling
                       ? new PollingIpDriver("Test driver", Guid.NewGuid(), new[] { address.ToString() })
                       : new ConnServerDriver("Test driver", Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, port)))
            {
                // Runs on a driver thread. An exception there is kept and rethrown on the test
                // thread below, so it cannot be lost inside the driver.
                driver.ConnectionReady += (s, e) =>
                {
                    called = true;
                    try
                    {
                        result = host(e);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                };
                if (polling)
                {
                    // The module must listen before Start so the driver's first poll finds it.
                    module.Listen(new IPEndPoint(address, 10001));
                }
                driver.Start();
                if (!polling)
                {
                    module.Once = true;
                    // Dialled only after Start, when the driver's listener is up.
                    module.ConnectTo("127.0.0.1", port);
                }
                Assert.True(WrittenBack(module, 30000), "no connection");
                driver.Stop();
            }
            module.Stop();
            written = ModuleState.Load(module.StateFilePath);
            // Checked after the wait, so a connection that ended without ConnectionReady fails
            // here rather than passing silently.
            Assert.True(called, "no ConnectionReady");
            if (error != null)
            {
                throw new Exception("host failed", error);
            }
            return result;
        }

        /// <summary>
        /// What a driver tells the host: ModuleInfo (the action, and when it came), Error and, from an access point
        /// driver, AccessPointConnected/Disconnected/ConnectError, all as text in <see cref="Events"/> ("ModuleInfo
        /// ConnectError 000B53000001", "Error ERROR HybridTypeNotSupported", "Connected"); each ConnectionReady and,
        /// once the host's part run on it has returned, its result. The lists are copies.
        /// </summary>
        internal sealed class Recorder
        {
            private readonly List<string> _events = new List<string>();
            private readonly List<ModuleInfoEventArgs.ModuleAction> _infos = new List<ModuleInfoEventArgs.ModuleAction>();
            private readonly List<DateTime> _infoTimes = new List<DateTime>();
            private readonly List<ConnectionReadyEventArgs> _ready = new List<ConnectionReadyEventArgs>();
            private readonly List<object> _results = new List<object>();

            /// <summary>
            /// Driver events arrive on driver threads. All five lists are guarded by the one lock
            /// on _events, so the copies are consistent with each other.
            /// </summary>
            public Recorder(ObreliaDriver driver, Func<ConnectionReadyEventArgs, object> host = null)
            {
                Driver = driver;
                driver.ModuleInfo += (s, e) => Add(() =>
                {
                    _events.Add($"ModuleInfo {e.CurrentAction} {e.ModuleAddress}");
                    _infos.Add(e.CurrentAction);
                    _infoTimes.Add(DateTime.Now);
                });
                driver.Error += (s, e) => Add(() => _events.Add($"Error {e.ErrorLevel} {e.ErrorType}"));
                driver.ConnectionReady += (s, e) =>
                {
                    Add(() => _ready.Add(e));
                    // The host runs outside the lock so a slow host does not hold up other events.
                    // Its result is added afterwards, so Results may lag Ready. Index i pairs the
                    // two only while connections come one at a time.
                    var result = host?.Invoke(e);
                    Add(() => _results.Add(result));
                };
                if (driver is AbstractAccessPointDriver accessPoint)
                {
                    accessPoint.AccessPointConnected += (s, e) => Add(() => _events.Add("Connected"));
                    accessPoint.AccessPointDisconnected += (s, e) => Add(() => _events.Add("Disconnected"));
                    accessPoint.AccessPointConnectError += (s, e) => Add(() => _events.Add("ConnectError"));
                }
            }

            public ObreliaDriver Driver { get; }

            /// <summary>
            /// Each getter returns a copy taken under the lock, so callers can enumerate while
            /// drivers keep adding.
            /// </summary>
            public List<string> Events => Copy(_events);

            public List<ModuleInfoEventArgs.ModuleAction> Infos => Copy(_infos);

            public List<DateTime> InfoTimes => Copy(_infoTimes);

            public List<ConnectionReadyEventArgs> Ready => Copy(_ready);

            public List<object> Results => Copy(_results);

            public bool Has(string text)
            {
                return Times(text) > 0;
            }

            public int Times(string text)
            {
                // Matches whole entries only. "Error FAILURE ConnectFailed" does not match "Error
                // FAILURE".
                return Events.Count(e => e == text);
            }

            private void Add(Action add)
            {
                lock (_events)
                {
                    add();
                }
            }

            private List<T> Copy<T>(List<T> list)
            {
                lock (_events)
                {
                    return new List<T>(list);
                }
            }
        }

        internal sealed class DataProvider : INetManagerDataProvider
        {
            /// <summary>
            /// 0x1267 and "Forklift 7" are the address and name the tests expect for the sample
            /// state.
            /// </summary>
            public readonly Dictionary<uint, string> Names = new Dictionary<uint, string> { { 0x1267, "Forklift 7" } };
            public readonly Dictionary<long, string> Persons = new Dictionary<long, string> { { 100000777, "Alice" } };
            public readonly List<string> Positions = new List<string>();
            /// <summary>
            /// Tests that set this to false must restore it in a finally, because the provider is
            /// shared.
            /// </summary>
            public bool Needed = true;

            public string GetModuleName(uint moduleAddress, int dbId) => Names.TryGetValue(moduleAddress, out var n) ? n : null;

            public bool IsModuleCurrentlyNeeded(uint moduleAddress, string gpsPosition, bool supportsGpsLog) => Needed;

            /// <summary>
            /// Derived from dbId: dbId 42 gives "icon-42", which the status test checks.
            /// </summary>
            public IEnumerable<string> GetModuleStatusIcons(uint moduleAddress, int dbId) => new[] { "icon-" + dbId };

            public string GetPersonNameByTransponder(long transponderId) => Persons.TryGetValue(transponderId, out var n) ? n : null;

            public void ReportModulePosition(uint moduleAddress, int dbId, string positionText)
            {
                // Called from driver threads.
                lock (Positions)
                {
                    // X4 pads to at least four hex digits. Address 0x1267 with dbId 42 gives
                    // "1267/42: <position>".
                    Positions.Add($"{moduleAddress:X4}/{dbId}: {positionText}");
                }
            }
        }
    }
}
