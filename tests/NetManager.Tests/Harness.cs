using System;
using System.Collections.Generic;
using System.IO;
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
        public static readonly IndoorLocatorService IndoorLocator = new IndoorLocatorService();
        public static readonly EasyReportService EasyReport = new EasyReportService();
        public static readonly MekmModuleService Modules = new MekmModuleService();
        public static readonly DataProvider Provider = new DataProvider();

        static Harness()
        {
            IocUtil.Register<IIndoorLocatorService>(IndoorLocator);
            IocUtil.Register<IMekmModuleService>(Modules);
            IocUtil.Register<IEasyReportService>(EasyReport);
            OBRELIA.Obdario.NetManager.NetManager.DataProvider = Provider;
        }

        public static void Init()
        {
        }

        /// <summary>The sample module state shipped with the module stand-in.</summary>
        public static ModuleState Sample()
        {
            return ModuleState.Load(Path.Combine(AppContext.BaseDirectory, "sample-module.json"));
        }

        /// <summary>Polls <paramref name="condition"/> until it holds (true) or the time is up (false).</summary>
        public static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a ConnServerDriver, lets the module stand-in connect to it once, runs <paramref name="host"/> on
        /// ConnectionReady, and returns its result; <paramref name="written"/> is the state file written back.
        /// </summary>
        public static T Connect<T>(ModuleState state, Func<ConnectionReadyEventArgs, T> host, out ModuleState written,
            Action<ObreliaDriver> setUp = null)
        {
            Init();
            var path = Path.GetTempFileName();
            state.Save(path);
            var port = FreePort();
            var result = default(T);
            Exception error = null;
            var called = false;
            using (var driver = new ConnServerDriver("Test driver", Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, port)))
            {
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
                setUp?.Invoke(driver);
                driver.Start();
                var module = new ModuleStandIn(state, path) { Once = true, Output = null };
                module.ConnectTo("127.0.0.1", port);
                module.WaitUntilDone();
                driver.Stop();
            }
            written = ModuleState.Load(path);
            File.Delete(path);
            Assert.True(called, "no ConnectionReady");
            if (error != null)
            {
                throw new Exception("host failed", error);
            }
            return result;
        }

        internal sealed class DataProvider : INetManagerDataProvider
        {
            public readonly Dictionary<uint, string> Names = new Dictionary<uint, string> { { 0x1267, "Forklift 7" } };
            public readonly Dictionary<long, string> Persons = new Dictionary<long, string> { { 100000777, "Alice" } };
            public readonly List<string> Positions = new List<string>();
            public bool Needed = true;

            public string GetModuleName(uint moduleAddress, int dbId) => Names.TryGetValue(moduleAddress, out var n) ? n : null;

            public bool IsModuleCurrentlyNeeded(uint moduleAddress, string gpsPosition, bool supportsGpsLog) => Needed;

            public IEnumerable<string> GetModuleStatusIcons(uint moduleAddress, int dbId) => new[] { "icon-" + dbId };

            public string GetPersonNameByTransponder(long transponderId) => Persons.TryGetValue(transponderId, out var n) ? n : null;

            public void ReportModulePosition(uint moduleAddress, int dbId, string positionText)
            {
                lock (Positions)
                {
                    Positions.Add($"{moduleAddress:X4}/{dbId}: {positionText}");
                }
            }
        }
    }
}
