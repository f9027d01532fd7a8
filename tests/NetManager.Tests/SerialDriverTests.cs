/*
 * Integration tests that start each driver kind against local TCP modules and check what it
 * reports. SerialDriver reaches its module through a socat pty, while SerialFtdiDriver and
 * BluetoothStickDriver get their devices, radio and module endpoints from environment variables.
 * Most resources a test creates (modules, socat, drivers, environment variables) register an undo
 * action in _cleanup, which Dispose runs in reverse order. Start attaches a Harness.Recorder whose
 * callback snapshots each handed-over connection into a Ready record before any test-specific host
 * action runs. WaitFor then polls the recorder until the expected outcome shows up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using FTD2XX_NET;
using InTheHand.Net.Bluetooth;
using NetManager.Devices;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Driver.Impl;
using OBRELIA.Obdario.NetManager.HybridTypeStrategy.Impl;
using Xunit;
using Strategy = OBRELIA.Obdario.NetManager.HybridTypeStrategy.HybridTypeStrategy;

namespace NetManager.Tests
{
    /// <summary>
    /// SerialDriver on a pty that socat bridges to the module stand-in, SerialFtdiDriver on the FTDI stand-in,
    /// BluetoothStickDriver on the Bluetooth stand-in (settings in environment variables).
    /// </summary>
    public class SerialDriverTests : IDisposable
    {
        /// <summary>
        /// Bluetooth device address used in the device lists; the driver reports it back as
        /// "000B53123456", without colons.
        /// </summary>
        private const string Mac = "00:0B:53:12:34:56";
        /// <summary>
        /// Order passed to ExecuteOrder in the pty test; only its Success flag is checked.
        /// </summary>
        private const string ReadBtrOrder = "<DataSetDa><DaOrders><OrderID>2</OrderID><OrderType>2097152</OrderType>" +
            "<OrderDone>0</OrderDone><CSIII>true</CSIII></DaOrders><DaState><HybridID>4711</HybridID><DatabaseID>42</DatabaseID></DaState></DataSetDa>";
        /// <summary>
        /// Undo actions in creation order, run backwards by Dispose.
        /// </summary>
        private readonly List<Action> _cleanup = new List<Action>();

        public SerialDriverTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one.
            Harness.Init();
        }

        public void Dispose()
        {
            Exception first = null;
            // Reverse order tears down what depends on others first: in the pty test the driver is
            // disposed, then socat is killed, then the module is stopped.
            for (var i = _cleanup.Count - 1; i >= 0; i--)
            {
                try
                {
                    _cleanup[i]();
                }
                catch (Exception e)
                {
                    // Keeps only the first failure and goes on, so the remaining undo actions,
                    // such as clearing environment variables, still run.
                    first = first ?? e;
                }
            }
            if (first != null)
            {
                throw first;
            }
        }

        [Fact]
        public void SerialDriverConnectsOverAPtyAndAgainAfterTheHostReturned()
        {
            // A unique link name per test, so links from other runs cannot collide with it.
            var link = Path.Combine(Path.GetTempPath(), "nm-tty-" + Guid.NewGuid().ToString("N"));
            Pty(link, Module(Harness.Sample()));
            var orders = new ConcurrentQueue<bool>();
            var run = Start(new SerialDriver("Test", Guid.NewGuid(), link), e =>
            {
                // Only the first connection executes the order; orders.Single later requires
                // exactly one result.
                if (orders.IsEmpty)
                {
                    orders.Enqueue(e.Proxy.ExecuteOrder(ReadBtrOrder).Success);
                }
            });

            // the module stays on the line: the driver connects again once the host returned
            WaitFor(() => run.Ready.Count >= 2);
            run.Driver.Stop();
            // The first handover reports one stop bit and 115200 baud with no bootloader.
            Assert.Equal(new Ready(0x1267, link, false, BootloaderType.None, 115200, 1), run.Results.First());
            Assert.True(orders.Single());
        }

        [Theory]
        [InlineData("galnetor", 'E', BootloaderType.Standard, 9600, 1)]
        [InlineData("smartlock", 'S', BootloaderType.SmartLock, 115200, 2)]
        public void StrategyWalksItsConfigurationsToTheBootloader(string strategy, char type, BootloaderType bootloader,
            int baud, double stopBits)
        {
            var state = Harness.Sample();
            // The hybrid type and an active bootloader are set on the module state, so the
            // strategy has to walk its line settings until it finds the bootloader.
            state.HybridType = (byte)type;
            state.Bootloader.Active = true;
            state.Bootloader.Type = bootloader;
            var link = Path.Combine(Path.GetTempPath(), "nm-tty-" + Guid.NewGuid().ToString("N"));
            Pty(link, Module(state));
            var run = Start(new SerialDriver("Test", Guid.NewGuid(), link) { HybridTypeStrategy = StrategyOf(strategy) });

            WaitFor(() => run.Results.Count > 0);
            run.Driver.Stop();
            // The address is 0 because Start records 0 whenever the bootloader is active; galnetor
            // ends at 9600 baud and one stop bit, smartlock at 115200 and two.
            Assert.Equal(new Ready(0, link, true, bootloader, baud, stopBits), run.Results.First());
        }

        [Theory]
        [InlineData("galnetor", 'S')]
        [InlineData("smartlock", 'E')]
        public void ModuleTypeTheStrategyDoesNotSupportIsReported(string strategy, char type)
        {
            var state = Harness.Sample();
            // Each strategy gets the type of the other, so the driver must report
            // HybridTypeNotSupported and never hand over a connection.
            state.HybridType = (byte)type;
            var module = Module(state);
            Ftdi("COM5", 5005, module);
            var run = Start(new SerialFtdiDriver("Test", Guid.NewGuid(), "COM5") { HybridTypeStrategy = StrategyOf(strategy) });

            WaitFor(() => run.Has("Error ERROR HybridTypeNotSupported"));
            Assert.Empty(run.Ready);
        }

        [Fact]
        public void FtdiDriverMarksTheCableAndConnectsAgainWhenTheModuleIsBack()
        {
            // Holds the first host callback, for up to 10 s, until the first module has been
            // stopped.
            var gate = new ManualResetEventSlim(false);
            var first = Module(Harness.Sample());
            // Saved so the second module can listen on the same endpoint.
            var port = first.ListenEndPoint.Port;
            var location = Ftdi("COM7", 7007, first);
            // Lower case on purpose: Ftdi configures COM7, so the name lookup has to ignore case.
            // This constructor takes true, unlike the location-id test, and afterwards the EEPROM
            // strings differ from the defaults.
            var run = Start(new SerialFtdiDriver("Test", Guid.NewGuid(), "com7", true), e => gate.Wait(10000));

            WaitFor(() => run.Ready.Count == 1);

            // the cable stays; the module goes and comes back on the same endpoint
            first.Stop();
            gate.Set();
            var state = Harness.Sample();
            // A different address lets the wait tell the second connection apart from the first.
            state.Address = 0x0815;
            var second = Harness.StandIn(state);
            second.Listen(new IPEndPoint(IPAddress.Loopback, port));
            _cleanup.Add(second.Stop);
            WaitFor(() => run.Ready.Any(r => r.ModuleAddress == 0x0815));
            run.Driver.Stop();
            // Results keep their order, so the first entry still describes the first module.
            Assert.Equal(new Ready(0x1267, "com7", false, BootloaderType.None, 115200, 1), run.Results.First());
            Assert.Equal(("K+L", "KL", "D+M ProgramCable"), Eeprom(location));
        }

        [Fact]
        public void FtdiDriverOpensByLocationIdAndLeavesTheEepromUnmarked()
        {
            var location = Ftdi("COM8", 8008, Module(Harness.Sample()));
            // The location id is passed as the port name instead of a COM name.
            var run = Start(new SerialFtdiDriver("Test", Guid.NewGuid(), location.ToString()));

            WaitFor(() => run.Ready.Count > 0);
            Assert.Equal(0x1267u, run.Ready.First().ModuleAddress);
            run.Driver.Stop();
            // These EEPROM strings are the ones left unchanged in this test.
            Assert.Equal(("FTDI", "FT", "FT232R USB UART"), Eeprom(location));
        }

        [Theory]
        [InlineData("com9", true)]
        [InlineData("COM10", false)]
        public void IsFtdiAnswersForTheFtdiDevicesComNames(string port, bool expected)
        {
            // Only COM9 and the fixed COM2 are configured, so com9 matches despite its case and
            // COM10 does not.
            Ftdi("COM9", 9009, Module(Harness.Sample()));
            Assert.Equal(expected, SerialFtdiDriver.IsFtdi(port));
        }

        [Theory]
        [InlineData("serial", false, typeof(UnauthorizedAccessException))]
        [InlineData("ftdi", true, typeof(Exception))]
        [InlineData("btstick", true, typeof(NotSupportedException))]
        public void MissingPortDeviceOrRadioFailsStart(string kind, bool bindingFailedReported, Type thrown)
        {
            // Clearing both variables leaves no FTDI device and no radio; Env also registers their
            // reset.
            Env("NETMANAGER_FTDI_DEVICES", null);
            Env("NETMANAGER_BT_RADIO", null);
            ObreliaDriver driver = kind == "serial"
                ? new SerialDriver("Test", Guid.NewGuid(), Path.Combine(Path.GetTempPath(), "nm-missing-tty"))
                : kind == "ftdi"
                    ? new SerialFtdiDriver("Test", Guid.NewGuid(), "COM3")
                    : new BluetoothStickDriver("Test", Guid.NewGuid(), false);
            // A recorder without a callback is used only to collect events.
            var run = new Harness.Recorder(driver);

            // Assert.Throws requires the exact type, so the FTDI driver must throw
            // System.Exception itself, not a subclass.
            Assert.Throws(thrown, driver.Start);
            Assert.False(driver.IsStarted);
            // A BindingFailed event is expected from the FTDI and Bluetooth drivers but not from
            // the serial driver.
            Assert.Equal(bindingFailedReported, run.Events.Any(e => e.EndsWith(" BindingFailed")));
            // Disposed directly, because Start, which registers Dispose, is not used here.
            driver.Dispose();
        }

        [Fact]
        public void BluetoothStickPassiveConnectsTheModulesItsMacFilterLets()
        {
            var module = Module(Harness.Sample());
            var foreign = Module(Harness.Sample());
            // Entries are separated by semicolons; the second device's MAC is not let through by
            // the driver's default filter, so its module must stay untouched.
            Radio($"{Mac},Forklift 7,127.0.0.1:{module.ListenEndPoint.Port},pin;" +
                  $"11:22:33:44:55:66,Phone,127.0.0.1:{foreign.ListenEndPoint.Port}");
            var run = Start(new BluetoothStickDriver("Test", Guid.NewGuid(), false));

            WaitFor(() => run.Ready.Count > 0);
            var remote = Assert.IsType<BluetoothAddress>(run.Ready.First().RemoteAddress);
            Assert.Equal(("000B53123456", "Forklift 7"), (remote.MacAddress.ToString(), remote.FriendlyName));
            Assert.Equal(ModuleInfoEventArgs.ModuleAction.Connecting, run.Infos.First());
            run.Driver.Stop();
            Assert.False(File.Exists(foreign.StateFilePath)); // no connection: its state was not written back
        }

        [Theory]
        [InlineData("confirm", true)]
        [InlineData("pin=1234", false)]
        public void BluetoothStickAnswersPairingWithPin0000OrConfirm(string authentication, bool connected)
        {
            var module = Module(Harness.Sample());
            Radio($"11:22:33:44:55:66,Lock,127.0.0.1:{module.ListenEndPoint.Port},{authentication}");
            // The filter is a regular expression that lets the 11:22:33 device through.
            var driver = new BluetoothStickDriver("Test", Guid.NewGuid(), false) { MacFilter = new List<string> { "^11:22:33" } };
            var run = Start(driver);

            // Waits for either outcome, so the rejected case does not time out.
            WaitFor(() => run.Ready.Count > 0 || run.Infos.Contains(ModuleInfoEventArgs.ModuleAction.ConnectError));
            Assert.Equal(connected, run.Ready.Count > 0);
        }

        [Fact]
        public void BluetoothStickActiveAcceptsTheModule()
        {
            // The module connects in here, so the endpoint in the device list is never dialled.
            var listen = new IPEndPoint(IPAddress.Loopback, Harness.FreePort());
            Radio($"{Mac},Forklift 7,127.0.0.1:1");
            Env("NETMANAGER_BT_LISTEN", listen.ToString());
            var modes = new List<RadioMode>();
            // Records the radio mode at handover, which must be Discoverable; after Stop it must
            // be Connectable.
            var run = Start(new BluetoothStickDriver("Test", Guid.NewGuid(), true), e => modes.Add(BluetoothRadio.PrimaryRadio.Mode));
            var module = Harness.StandIn(Harness.Sample());
            module.Once = true;
            module.ConnectTo("127.0.0.1", listen.Port);
            _cleanup.Add(module.Stop);

            WaitFor(() => run.Ready.Count > 0);
            Assert.Equal("000B53123456", run.Ready.First().RemoteAddress.ToString());
            Assert.Equal(RadioMode.Discoverable, modes[0]);
            run.Driver.Stop();
            Assert.Equal(RadioMode.Connectable, BluetoothRadio.PrimaryRadio.Mode);
        }

        /// <summary>
        /// As a record it has value equality, so Assert.Equal compares all six fields.
        /// </summary>
        private record Ready(uint Address, string Remote, bool Bootloader, BootloaderType Type, int Baud, double StopBits);

        /// <summary>
        /// Starts the driver with a recorder; the result it keeps of each ConnectionReady is what the connection says
        /// as it is handed over (<see cref="Ready"/>: the port's line settings change with the next try); then runs host.
        /// </summary>
        private Harness.Recorder Start(ObreliaDriver driver, Action<ConnectionReadyEventArgs> host = null)
        {
            var run = new Harness.Recorder(driver, e =>
            {
                var port = e.Connection.Stream.SerialPort;
                // The snapshot is taken before host runs; a connection without a serial port
                // yields 0 for baud and stop bits.
                var ready = new Ready(e.IsBootloaderActive ? 0 : e.ModuleAddress, e.RemoteAddress.ToString(), e.IsBootloaderActive,
                    e.DetectedBootloader, port?.BaudRate ?? 0, port?.StopBits ?? 0);
                host?.Invoke(e);
                return ready;
            });
            driver.Start();
            // Registered only after Start succeeds; a throwing Start leaves no Dispose in
            // _cleanup.
            _cleanup.Add(driver.Dispose);
            return run;
        }

        private ModuleStandIn Module(ModuleState state)
        {
            var module = Harness.StandIn(state);
            // Port 0 lets the OS choose; callers read the actual port from ListenEndPoint.
            module.Listen(new IPEndPoint(IPAddress.Loopback, 0));
            _cleanup.Add(module.Stop);
            return module;
        }

        /// <summary>socat: a pty at link, its other end the module's TCP endpoint.</summary>
        private Process Pty(string link, ModuleStandIn module)
        {
            // raw and echo=0 make the pty pass bytes through unchanged between the driver and the
            // module's TCP endpoint.
            var socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,link={link},raw,echo=0 tcp:127.0.0.1:{module.ListenEndPoint.Port}") { RedirectStandardError = true });
            _cleanup.Add(() =>
            {
                // Kills socat only if it is still running, then waits for it before the link is
                // deleted.
                if (!socat.HasExited)
                {
                    socat.Kill();
                }
                socat.WaitForExit();
                File.Delete(link);
            });
            // The driver must not open the link before socat has created it.
            WaitFor(() => File.Exists(link));
            return socat;
        }

        /// <summary>One FTDI device (FT232R) with a location id of its own, its module the given stand-in.</summary>
        private uint Ftdi(string comName, uint locationBase, ModuleStandIn module)
        {
            // The cast comes before the modulo, so the suffix is always 0 to 999. Example: base
            // 5005 and a tick count ending in 123 give 5005123.
            var location = locationBase * 1000 + (uint)Environment.TickCount % 1000;
            // Each call replaces the whole list. COM2 at location 1 always comes first, so the
            // driver has to choose by name or location rather than take the first device.
            Env("NETMANAGER_FTDI_DEVICES", $"COM2,1,232R,127.0.0.1:1;{comName},{location},232R,127.0.0.1:{module.ListenEndPoint.Port}");
            return location;
        }

        private static (string, string, string) Eeprom(uint location)
        {
            var device = new FTDI();
            // Fails the test if no device answers at that location.
            Assert.Equal(FTDI.FT_STATUS.FT_OK, device.OpenByLocation(location));
            var data = new FTDI.FT232R_EEPROM_STRUCTURE();
            device.ReadFT232REEPROM(data);
            device.Close();
            return (data.Manufacturer, data.ManufacturerID, data.Description);
        }

        private void Radio(string devices)
        {
            // Every Bluetooth test uses the same radio address; only the device list changes.
            Env("NETMANAGER_BT_RADIO", "00:1A:7D:DA:71:13");
            Env("NETMANAGER_BT_DEVICES", devices);
        }

        private void Env(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            // Cleanup resets the variable to null, not to any earlier value.
            _cleanup.Add(() => Environment.SetEnvironmentVariable(name, null));
        }

        private static Strategy StrategyOf(string name)
        {
            // Any name other than "smartlock" gives the galnetor strategy.
            return name == "smartlock" ? new SmartLockStrategy() : new GalnetorStrategy();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Harness.Until returning false fails the test with "timed out".
            Assert.True(Harness.Until(condition), "timed out");
        }
    }
}
