/*
 * Checks what NetManager hands to its host services. Driver lifecycle events and module status go
 * to Harness.IndoorLocator, positions go to Harness.Provider, crashes and positions go to
 * Harness.EasyReport, and log output goes through the Logging configuration. A module connection
 * comes from Harness.Connect with a callback that returns 0, so no order runs and only the host
 * reports are checked. The Harness lists build up across tests, so assertions match on fresh ids,
 * use Last(), or compare against counts taken before the action.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Orders.OrderParts;
using Xunit;

namespace NetManager.Tests
{
    /// <summary>What the host services receive, status icons, and logging.</summary>
    public class HostTests
    {
        /// <summary>
        /// Only the first driver is started and stopped. The second, with name "local" and
        /// Guid.Empty, is only constructed and disposed, and no creation event may appear for the
        /// empty id.
        /// </summary>
        [Fact]
        public void DriverLifeCycleReachesTheIndoorLocatorUnlessLocal()
        {
            Harness.Init();
            var id = Guid.NewGuid();
            var endPoint = new IPEndPoint(IPAddress.Loopback, Harness.FreePort());
            using (var driver = new ConnServerDriver("Gate 1", id, endPoint))
            {
                driver.Start();
                driver.Stop();
            }
            using (new ConnServerDriver("local", Guid.Empty, endPoint))
            {
            }

            // Contains searches the whole list, so events left by other tests do not matter;
            // matching on the fresh Guid picks out this run.
            Assert.Contains(Harness.IndoorLocator.DriversCreated, e => e.DriverId == id && e.DriverTypeName == "ConnServerDriver");
            Assert.Contains(Harness.IndoorLocator.DriversStarted, e => e.DriverId == id && e.DriverName == "Gate 1");
            Assert.Contains(Harness.IndoorLocator.DriversStopped, e => e.DriverId == id);
            Assert.Contains(Harness.IndoorLocator.DriversDestroyed, e => e.DriverId == id);
            Assert.DoesNotContain(Harness.IndoorLocator.DriversCreated, e => e.DriverId == Guid.Empty);
        }

        /// <summary>
        /// Only the Transponder value of the newest EEPROM log entry differs between the rows. -132
        /// expects an active crash with driver "Alice", and -133 expects an inactive crash with no
        /// driver name.
        /// </summary>
        [Theory]
        [InlineData(-132, true, "Alice")]
        [InlineData(-133, false, null)]
        public void ModuleStatusPositionAndCrashReachTheHost(long crashEntry, bool active, string driverName)
        {
            // Registers module 7 with DbID 42, address 0x1267 and name "Forklift 7". The
            // assertions below read these values back from the status event and the crash report.
            Harness.Modules.AddModule(7, 42, 0x1267, "Forklift 7");
            var state = Harness.Sample();
            state.EepromLog[state.EepromLog.Count - 1].Transponder = crashEntry;
            // Counted before connecting because Crashes keeps entries from earlier tests; exactly
            // one new crash is expected.
            var crashesBefore = Harness.EasyReport.Crashes.Count;
            Harness.Connect(state, e => 0, out _);

            var report = Harness.IndoorLocator.ModuleStatusReports.Last();
            var ev = report.Event;
            Assert.Equal(0x1267u, ev.ModuleId.ModuleAddress);
            Assert.Equal(42, ev.ModuleId.DbID);
            Assert.Equal("Forklift 7", ev.VehicleName);
            Assert.Equal("Alice", ev.DriverName);
            Assert.Equal(state.Status.RawStatus, ev.Status);
            Assert.Equal(new[] { "icon-42" }, ev.MekmStatusIcons);
            // Colons are stripped on both sides, so only the hex digits of the access point
            // address are compared.
            Assert.Equal(state.V6.CurrentAccessPoint.Replace(":", ""), ev.WifiAccessPointAddress.Replace(":", ""));
            Assert.Equal(state.V6.VisibleNetworks.Count, ev.WifiScanEntries.Count);
            Assert.NotNull(report.Position);
            // The provider entry joins the address 1267 and DbID 42 with the reported position.
            Assert.Contains("1267/42: " + report.Position, Harness.Provider.Positions);
            // Filtered to module 7 because other modules may have reported positions to EasyReport
            // before.
            Assert.Equal(report.Position, Harness.EasyReport.Positions.Last(p => p.ModuleId == 7).Position);

            var crash = Harness.EasyReport.Crashes.Last();
            Assert.Equal(crashesBefore + 1, Harness.EasyReport.Crashes.Count);
            Assert.Equal(7, crash.ModuleId);
            Assert.Equal(active, crash.IsCrashActive);
            Assert.Equal(driverName, crash.DriverName);
            Assert.Equal(2040, crash.CrashLogPos);
            Assert.Equal("Forklift 7", crash.ModuleName);
            Assert.NotNull(crash.RemoteHostName);
        }

        [Fact]
        public void ModuleUnknownToMekmGetsNoEasyReportCall()
        {
            var state = Harness.Sample();
            // Address 0x0BAD is never registered in Harness.Modules. The status report still
            // reaches the IndoorLocator, but the EasyReport counts must not change.
            state.Address = 0x0BAD;
            var crashes = Harness.EasyReport.Crashes.Count;
            var positions = Harness.EasyReport.Positions.Count;
            Harness.Connect(state, e => 0, out _);

            Assert.Equal(0x0BADu, Harness.IndoorLocator.ModuleStatusReports.Last().Event.ModuleId.ModuleAddress);
            Assert.Equal(crashes, Harness.EasyReport.Crashes.Count);
            Assert.Equal(positions, Harness.EasyReport.Positions.Count);
        }

        [Fact]
        public void StatusIconsReachTheIndoorLocator()
        {
            Harness.Init();
            // A static call with no connection; Init runs first so the IndoorLocator that receives
            // the icons exists.
            OBRELIA.Obdario.NetManager.NetManager.UpdateModuleStatusIcons(0x77, 3, new[] { "service" });
            var report = Harness.IndoorLocator.StatusIcons.Last();
            Assert.Equal(0x77u, report.ModuleId.ModuleAddress);
            Assert.Equal(new[] { "service" }, report.Icons);
        }

        [Fact]
        public void LoggingToFilesTelnetAndLevels()
        {
            Logging.TelnetPort = Harness.FreePort();
            Logging.ConfigureTelnetOnly();
            using (var client = new TcpClient("127.0.0.1", Logging.TelnetPort))
            {
                // the appender accepts its clients in the background: log until the line arrives
                for (var i = 0; i < 100 && client.Available < 40; i++)
                {
                    // Each pass logs once and waits 100 ms, for at most 100 passes (about 10 s).
                    // The loop stops as soon as at least 40 bytes are waiting on the socket.
                    LogManager.GetLogger(typeof(ConnServerDriver)).Info("telnet line");
                    Thread.Sleep(100);
                }
                // One more line is logged after the loop so that at least one line is sent after
                // the client was accepted. With ReceiveTimeout at 5000 ms, ReadLine throws instead
                // of hanging if nothing arrives.
                LogManager.GetLogger(typeof(ConnServerDriver)).Info("telnet line");
                client.ReceiveTimeout = 5000;
                var reader = new StreamReader(client.GetStream());
                while (!reader.ReadLine().Contains("telnet line"))
                {
                }
            }

            // A fresh file name per run keeps earlier log output out of the assertions.
            var path = Path.Combine(Path.GetTempPath(), "nm-test-" + Guid.NewGuid() + ".log");
            Logging.TelnetPort = Harness.FreePort();
            Logging.Configure(path);
            LogManager.GetLogger(typeof(ConnServerDriver)).Info("driver line");
            // The CellularDriver line must land in the .v6gps.csv file only, and the "OBRELIA.Gps"
            // line must stay out of the main file.
            LogManager.GetLogger(typeof(CellularDriver)).Info("gps line");
            LogManager.GetLogger("OBRELIA.Gps").Info("gps only line");
            // Shutdown flushes and closes the file appenders, so File.ReadAllText sees everything
            // written.
            LogManager.GetRepository().Shutdown();
            var main = File.ReadAllText(path);
            Assert.Contains("driver line", main);
            Assert.DoesNotContain("gps only line", main);
            var gps = File.ReadAllText(path + ".v6gps.csv");
            Assert.Contains("gps line", gps);
            Assert.DoesNotContain("driver line", gps);
            Assert.True(File.Exists(path + ".indoorlocator.csv"));

            // At WARN, Info is off for ReadHybridLog while Warn stays on for HybridConnection.
            // Going back to NORMAL turns Info on but leaves Debug off.
            Logging.SetLevel(Logging.ObreliaDebugLevel.WARN);
            Assert.False(LogManager.GetLogger(typeof(ReadHybridLog)).IsInfoEnabled);
            Assert.True(LogManager.GetLogger(typeof(HybridConnection)).IsWarnEnabled);
            Logging.SetLevel(Logging.ObreliaDebugLevel.NORMAL);
            Assert.True(LogManager.GetLogger(typeof(ReadHybridLog)).IsInfoEnabled);
            Assert.False(LogManager.GetLogger(typeof(ReadHybridLog)).IsDebugEnabled);
        }
    }
}
