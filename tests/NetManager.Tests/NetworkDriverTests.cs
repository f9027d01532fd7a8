/*
 * Runs each network driver against a ModuleStandIn over loopback sockets and watches its events
 * through Harness.Recorder. Recorder collects Ready handovers, ModuleAction infos with their
 * times, and the results of an optional callback run on each handed-over connection. Some drivers
 * dial the module: ConnServerDriver.ConnectToModule, PollingIpDriver and EasyPointDriver. In the
 * other tests the module dials the driver: BluetoothConnServerDriver and CellularDriver.
 * Harness.WrittenBack and Harness.Until wait for the module or the events before assertions, and
 * modules are stopped before the using block disposes the driver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MekmDataSetDa;
using NetManager.Devices;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Driver.Bluetooth;
using OBRELIA.Obdario.NetManager.Driver.Impl;
using OBRELIA.Obdario.NetManager.Util;
using Xunit;
using ModuleAction = OBRELIA.Obdario.NetManager.Driver.ModuleInfoEventArgs.ModuleAction;

namespace NetManager.Tests
{
    /// <summary>
    /// Network drivers with the module stand-in: ConnectToModule and the port password, the Bluetooth conn server
    /// (DTINFO), the cellular driver (welcome lines, GPS log), polling IP, EasyPoint.
    /// </summary>
    public class NetworkDriverTests
    {
        /// <summary>
        /// Sent as the cellular preamble's position line. The cellular test expects it back as
        /// "52.513333;13.368333;2024-05-03 09:30:12".
        /// </summary>
        private const string Welcome = "$GPRMC,093012,A,5230.8000,N,01322.1000,E,0.0,0.0,030524,,,A*6A";
        /// <summary>
        /// Order XML with HybridID 4711 and DatabaseID 42. The cellular test runs it to read the
        /// position from the resulting DaState row.
        /// </summary>
        private const string ReadPosOrder = "<DataSetDa><DaOrders><OrderID>1</OrderID><OrderType>4194304</OrderType><OrderDone>0</OrderDone>" +
                                            "</DaOrders><DaState><HybridID>4711</HybridID><DatabaseID>42</DatabaseID></DaState></DataSetDa>";

        /// <summary>
        /// The optional change runs after the preamble is set, so a test can alter any part of the
        /// sample state before the ModuleStandIn is built from it.
        /// </summary>
        private static ModuleStandIn Module(PreambleState preamble, Action<ModuleState> change = null)
        {
            Harness.Init();
            var state = Harness.Sample();
            state.Preamble = preamble;
            change?.Invoke(state);
            var module = Harness.StandIn(state);
            module.Once = true;
            return module;
        }

        /// <summary>
        /// Matching passwords on both sides give exactly one Ready event, carrying address 0x1267
        /// and the dialled address. The infos must be only Connecting then ObdaRioHandshake, with
        /// no password action.
        /// </summary>
        [Fact]
        public void ConnectToModuleDialsPort10001AndAnswersThePasswordPrompt()
        {
            var address = Harness.Loopback();
            var module = Module(new PreambleState { PortPassword = "secret" });
            module.Listen(new IPEndPoint(address, 10001));
            using (var driver = new ConnServerDriver("Test", Guid.NewGuid(), new IPEndPoint(address, 0)) { PortPassword = "secret" })
            {
                var events = new Harness.Recorder(driver);
                driver.Start();
                driver.ConnectToModule(new WlanAddress(address.ToString()));
                Assert.True(Harness.WrittenBack(module));
                module.Stop();

                Assert.Equal(0x1267u, events.Ready.Single().ModuleAddress);
                Assert.Equal(address.ToString(), events.Ready[0].RemoteAddress.ToString());
                Assert.Equal(new[] { ModuleAction.Connecting, ModuleAction.ObdaRioHandshake }, events.Infos);
            }
        }

        /// <summary>
        /// The module asks for a password the driver lacks, or gets the wrong one, and the
        /// connection is refused. Or the module never asks while the driver has a password, which
        /// still connects after NoPasswordConfigured.
        /// </summary>
        [Theory]
        [InlineData("secret", null, ModuleAction.PasswordRequired, false)]
        [InlineData("secret", "guess", ModuleAction.PasswordWrong, false)]
        [InlineData(null, "secret", ModuleAction.NoPasswordConfigured, true)]
        public void PortPasswordMissingWrongOrNotAsked(string modulePassword, string driverPassword, ModuleAction info, bool connects)
        {
            var address = Harness.Loopback();
            var module = Module(new PreambleState { PortPassword = modulePassword });
            module.Listen(new IPEndPoint(address, 10001));
            using (var driver = new ConnServerDriver("Test", Guid.NewGuid(), new IPEndPoint(address, 0)) { PortPassword = driverPassword })
            {
                var events = new Harness.Recorder(driver);
                driver.ConnectToModule(new WlanAddress(address.ToString()));
                Assert.True(Harness.Until(() => events.Infos.Contains(info)));
                // The result is ignored. The wait gives up to 8 s for an expected handover and
                // only 500 ms of grace to catch an unexpected one; the count is checked after the
                // module stops.
                Harness.Until(() => events.Ready.Count > 0, connects ? 8000 : 500);
                module.Stop();

                Assert.Equal(connects ? 1 : 0, events.Ready.Count);
            }
        }

        /// <summary>
        /// Here the module dials the driver's listening port and sends its DTINFO header. The Ready
        /// address must be a BluetoothAddress with the MAC written without colons and the friendly
        /// name from the header.
        /// </summary>
        [Fact]
        public void BluetoothConnServerHandsOverTheAddressOfTheDtinfoHeader()
        {
            var port = Harness.FreePort();
            using (var driver = new BluetoothConnServerDriver("Test", Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, port)))
            {
                var events = new Harness.Recorder(driver);
                driver.Start();
                var module = Module(new PreambleState { BluetoothMac = "00:80:25:1A:2B:3C", FriendlyName = "Forklift 7" });
                module.ConnectTo(IPAddress.Loopback.ToString(), port);
                module.WaitUntilDone();

                var address = Assert.IsType<BluetoothAddress>(events.Ready.Single().RemoteAddress);
                Assert.Equal("0080251A2B3C", address.MacAddress.ToString());
                Assert.Equal("Forklift 7", address.FriendlyName);
                Assert.Equal(0x1267u, events.Ready[0].ModuleAddress);
            }
        }

        /// <summary>
        /// One header uses a semicolon instead of a comma; the other has non-hex digits in the MAC.
        /// </summary>
        [Theory]
        [InlineData("0080251A2B3C;Forklift 7")]
        [InlineData("0080251A2BZZ,Forklift 7")]
        public void BadDtinfoHeaderIsRefusedAndTheConnectionClosed(string text)
        {
            var port = Harness.FreePort();
            using (var driver = new BluetoothConnServerDriver("Test", Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, port)))
            using (var client = new TcpClient())
            {
                var events = new Harness.Recorder(driver);
                driver.Start();
                client.Connect(IPAddress.Loopback, port);
                client.ReceiveTimeout = 5000;
                // The header goes out as a 64-byte block; the text is copied to the start and the
                // rest stays zero, since new byte arrays are zeroed.
                var header = new byte[64];
                Encoding.ASCII.GetBytes(text).CopyTo(header, 0);
                client.GetStream().Write(header, 0, header.Length);

                // closed without a command sent
                Assert.Equal(0, client.GetStream().Read(new byte[64], 0, 64));
                // Read returned 0, meaning the driver closed the socket. Had it stayed open, the
                // 5000 ms ReceiveTimeout would make Read throw, failing the test.
                Assert.Empty(events.Ready);
            }
        }

        [Fact]
        public void CellularModuleHandsOverItsGpsLogAndPosition()
        {
            // Adds one more GPS log block with a single sentence to the sample's V6 log.
            var module = Module(new PreambleState { Cellular = new CellularPreamble { Position = Welcome } },
                s => s.V6.GpsLogBlocks.Add(new List<string> { "$GPRMC,083036,A,5231.3234,N,01323.7678,E,5.0,90.0,030524,,,A*6B" }));
            var port = Harness.FreePort();
            using (var driver = new CellularDriver("Test", Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, port)))
            {
                var positions = new List<ModulePositionsReceivedEventArgs>();
                driver.ModulePositionsReceived += (s, e) => positions.Add(e);
                // The callback reads the position in two ways, through the ReadPosOrder order and
                // through QueryPosition, joined by "|". Results[0] shows that both give the
                // welcome line's position.
                var events = new Harness.Recorder(driver, e =>
                {
                    var order = new DataSetDa();
                    order.ReadXml(new StringReader(e.Proxy.ExecuteOrder(ReadPosOrder).DataXml));
                    return e.Proxy.QueryPosition() + "|" + order.DaState[0].Position;
                });
                driver.Start();
                module.ConnectTo(IPAddress.Loopback.ToString(), port);
                Assert.True(Harness.WrittenBack(module));

                // block by block, each acknowledged
                Assert.Equal(new[] { 2, 1 }, positions.Select(p => p.Positions.Count));
                Assert.All(positions, p => Assert.Equal((0x1267u, 42), (p.ModuleAddress, p.DbId)));
                Assert.Equal(52.518723, positions[0].Positions[0].Latitude, 5);
                Assert.Empty(module.State.V6.GpsLogBlocks);
                Assert.True(events.Ready.Single().ModuleSupportsGpsLog);
                const string position = "52.513333;13.368333;2024-05-03 09:30:12";
                Assert.Equal(position + "|" + position, events.Results[0]);
            }
        }

        /// <summary>
        /// Row by row: the provider says cellular is not needed, so there is no handover but the
        /// log is still read. Without a heartbeat the module is handed over but its log is not
        /// read. A welcome line that is no GPRMC still hands over, with no GprmcData attribute. A
        /// GPRMC line without a fix gives an invalid GprmcData.
        /// </summary>
        [Theory]
        [InlineData(Welcome, true, false, false, true, null)]
        [InlineData(Welcome, false, true, true, false, true)]
        [InlineData("r000.2 modem ready", true, true, true, true, null)]
        [InlineData("$GPRMC,,V,,,,,,,,,,N*53", true, true, true, true, false)] // no fix
        public void CellularNotNeededNoHeartbeatOrNoGprmc(string welcome, bool heartbeat, bool needed, bool ready, bool logRead, bool? valid)
        {
            var module = Module(new PreambleState { Cellular = new CellularPreamble { Position = welcome, Heartbeat = heartbeat } });
            var port = Harness.FreePort();
            // Provider.Needed is shared Harness state, so the finally block puts it back to true
            // for the other tests.
            Harness.Provider.Needed = needed;
            try
            {
                using (var driver = new CellularDriver("Test", Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, port)))
                {
                    var events = new Harness.Recorder(driver, e => e.Proxy.Connection.GetAttribute(ConnectionAttribute.GpsPosition));
                    driver.Start();
                    module.ConnectTo(IPAddress.Loopback.ToString(), port);
                    Assert.True(Harness.WrittenBack(module));

                    Assert.Equal(ready ? 1 : 0, events.Ready.Count);
                    // One block left on the module means the GPS log was not read; none left means
                    // it was.
                    Assert.Equal(logRead ? 0 : 1, module.State.V6.GpsLogBlocks.Count);
                    if (ready)
                    {
                        // The as-cast yields null when the GpsPosition attribute is not GprmcData,
                        // which the modem-ready row expects.
                        Assert.Equal(valid, (events.Results[0] as GprmcData)?.IsValid);
                    }
                }
            }
            finally
            {
                Harness.Provider.Needed = true;
            }
        }

        /// <summary>
        /// PollingIpDriver is given only the address list. The infos must run PingSent, Connecting,
        /// ObdaRioHandshake, and exactly one Ready with the polled address.
        /// </summary>
        [Fact]
        public void PollingIpPingsConnectsToPort10001WithPasswordAndHandsOver()
        {
            var address = Harness.Loopback();
            var module = Module(new PreambleState { PortPassword = "secret" });
            module.Listen(new IPEndPoint(address, 10001));
            using (var driver = new PollingIpDriver("Test", Guid.NewGuid(), new[] { address.ToString() }) { PortPassword = "secret" })
            {
                var events = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.WrittenBack(module));
                driver.Stop();
                module.Stop();

                Assert.Equal(address.ToString(), events.Ready.Single().RemoteAddress.ToString());
                Assert.Equal(new[] { ModuleAction.PingSent, ModuleAction.Connecting, ModuleAction.ObdaRioHandshake }, events.Infos);
            }
        }

        [Fact]
        public void PollingIpHostThatDoesNotResolveIsPingTimeoutRetriedAfterPingInterval()
        {
            // A name under .invalid never resolves, so every poll ends in PingTimeout. With
            // PingInterval 1 the second timeout must come 0.9 to 3 seconds after the first, so the
            // interval is in seconds.
            using (var driver = new PollingIpDriver("Test", Guid.NewGuid(), new[] { "nohost.invalid" }) { PingInterval = 1 })
            {
                var events = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => events.InfoTimes.Count >= 2));
                driver.Stop();

                Assert.Equal(new[] { ModuleAction.PingTimeout, ModuleAction.PingTimeout }, events.Infos.Take(2));
                Assert.InRange((events.InfoTimes[1] - events.InfoTimes[0]).TotalSeconds, 0.9, 3);
            }
        }

        [Fact]
        public void PollingIpRefusedConnectIsConnectErrorAndConnectToModulePingsAtOnce()
        {
            var address = Harness.Loopback();
            // PingInterval 60 keeps a second automatic poll out of the test. The refused connect
            // must end in ConnectError with no handover.
            using (var driver = new PollingIpDriver("Test", Guid.NewGuid(), new[] { address.ToString() }) { PingInterval = 60 })
            {
                var events = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => events.Infos.Contains(ModuleAction.ConnectError)));
                Assert.Equal(new[] { ModuleAction.PingSent, ModuleAction.Connecting, ModuleAction.ConnectError }, events.Infos);

                var module = Module(null);
                module.Listen(new IPEndPoint(address, 10001));
                // The module only starts listening now, and with the 60 s interval only an
                // immediate ping from ConnectToModule can reach it within the 5000 ms wait.
                driver.ConnectToModule(new WlanAddress(address.ToString()));
                Assert.True(Harness.WrittenBack(module, 5000));
                driver.Stop();
                module.Stop();
                Assert.Single(events.Ready);
            }
        }

        [Fact]
        public void EasyPointProbesTheModuleAndHandsOverAgainAndAgain()
        {
            var address = Harness.Loopback();
            var module = Module(null);
            // Port 0 lets the OS choose the port. The driver is given ListenEndPoint.Port read
            // back after Listen.
            module.Listen(new IPEndPoint(address, 0));
            using (var driver = new EasyPointDriver("Test", Guid.NewGuid(), address.ToString(), module.ListenEndPoint.Port))
            {
                var events = new Harness.Recorder(driver);
                driver.Start();
                // At least two handovers must come from the same module; the second is checked, so
                // the driver reconnects after the first.
                Assert.True(Harness.Until(() => events.Ready.Count >= 2));
                driver.Stop();
                module.Stop();

                Assert.Equal(0x1267u, events.Ready[1].ModuleAddress);
                Assert.Equal(address.ToString(), events.Ready[1].RemoteAddress.ToString());
            }
        }

        [Fact]
        public void EasyPointWithoutModuleConnectionIsResetOverItsTelnetConsole()
        {
            var address = Harness.Loopback();
            // The console writes its actions to this StringWriter. StringWriter is not
            // thread-safe, so the test reads it under lock(log).
            var log = new StringWriter();
            var console = new EasyPointConsole { Output = log };
            console.Listen(new IPEndPoint(address, 23));
            // With Bootloader.Active set the module never gets handed over. After 300 ms of that
            // inactivity the driver must reset the EasyPoint through the console on port 23 of the
            // same address.
            var module = Module(null, s => s.Bootloader.Active = true);
            module.Listen(new IPEndPoint(address, 0));
            using (var driver = new EasyPointDriver("Test", Guid.NewGuid(), address.ToString(), module.ListenEndPoint.Port))
            {
                driver.ResetEasyPointAfterInactivityDuration = TimeSpan.FromMilliseconds(300);
                var events = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() =>
                {
                    lock (log)
                    {
                        return log.ToString().Contains("easypoint: reset (1)");
                    }
                }));
                module.Stop();
                console.Stop();
                driver.Stop();
                Assert.Empty(events.Ready);
            }
        }

        [Fact]
        public void EasyPointRefusingAtStartThrowsAndLostConnectionIsConnectFailedAfterTolerance()
        {
            var address = Harness.Loopback();
            using (var refused = new EasyPointDriver("Test", Guid.NewGuid(), address.ToString(), 10001))
            {
                // Nothing listens on port 10001 of that address. Start must throw exactly
                // System.Exception, since Assert.Throws does not accept subclasses.
                Assert.Throws<Exception>(() => refused.Start());
            }

            var module = Module(null);
            module.Listen(new IPEndPoint(address, 0));
            using (var driver = new EasyPointDriver("Test", Guid.NewGuid(), address.ToString(), module.ListenEndPoint.Port))
            {
                driver.ReconnectToleranceTime = TimeSpan.FromMilliseconds(500);
                var events = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => events.Ready.Count >= 1));
                // Timing starts just before the module stops. The ConnectFailed error must not
                // appear before the 500 ms ReconnectToleranceTime has passed.
                var lost = Stopwatch.StartNew();
                module.Stop();
                Assert.True(Harness.Until(() => events.Has("Error FAILURE ConnectFailed")));
                Assert.True(lost.ElapsedMilliseconds >= 500);
                driver.Stop();
            }
        }
    }
}
