using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using Xunit;

namespace NetManager.Tests
{
    /// <summary>A module connecting to ConnServerDriver, the hand-over, and the proxy's reading calls.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void ModuleConnectingIsHandedOverWithItsIdentityDriverAndCrash()
        {
            // The host part returns the event arguments, so they can be read after Connect
            // returns. The name and person asserted below come from Harness.DataProvider, which
            // maps address 0x1267 to "Forklift 7" and transponder 100000777 to "Alice".
            var ready = Harness.Connect(Harness.Sample(), e => e, out var written);

            Assert.Equal(0x1267u, ready.ModuleAddress);
            Assert.Equal((byte)'E', ready.ModuleType);
            Assert.Equal(20, ready.ModuleVersion);
            Assert.Equal(42, ready.DbId);
            Assert.Equal(17, ready.UpdateNr);
            Assert.Equal("Forklift 7", ready.MekmModuleName);
            Assert.Equal(100000777, ready.DriverTransponder);
            Assert.Equal("Alice", ready.DriverPersonName);
            Assert.Equal(new DateTime(2024, 5, 3, 9, 15, 27), ready.CrashLogTime);
            Assert.False(ready.IsCrashActive);
            // after the host returned, the ACC config reached the module
            Assert.Contains("Mode:0B;T1:3000;T2:5;Evt:1007;", written.Acc.Commands);
        }

        [Fact]
        public void ModuleFailingTheHandshakeIsLetGo()
        {
            var state = Harness.Sample();
            state.Bootloader.Active = true; // ObdarioInit is not answered
            // StandIn saves the state to a new file and deletes it, so the file reappearing is the
            // sign that this connection has ended.
            var module = Harness.StandIn(state);
            var port = Harness.FreePort();
            using (var driver = new ConnServerDriver("Test", Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, port)))
            {
                driver.Start();
                // Set before ConnectTo, in the same order Harness.Connect uses.
                module.Once = true;
                module.ConnectTo("127.0.0.1", port);
                Assert.True(Harness.WrittenBack(module, 20000));
            }
            module.Stop();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PollingIpConnectsAgainAfterABootloaderOrSilentConnection(bool silent)
        {
            // The polling driver always dials port 10001, so each test needs a loopback address of
            // its own.
            var address = Harness.Loopback();
            var state = Harness.Sample();
            state.Bootloader.Active = true;
            var module = Harness.StandIn(state);
            var listener = new TcpListener(address, 10001); // silent: connected, never answers
            if (silent)
            {
                listener.Start();
            }
            else
            {
                module.Listen(new IPEndPoint(address, 10001));
            }
            // A single address and PingInterval 1, so a second attempt is expected within the 30 s
            // wait below.
            using (var driver = new PollingIpDriver("Test", Guid.NewGuid(), new[] { address.ToString() }) { PingInterval = 1 })
            {
                // The host part sets AccConnectInterval on each handed-over proxy; Recorder stores
                // the value it returns.
                var events = new Harness.Recorder(driver, e => e.Proxy.AccConnectInterval = 10);
                driver.Start();
                // Passes only once there are at least two Connecting infos, that is, a new attempt
                // after the first connection. The bootloader module must be handed over exactly
                // twice, and the silent one never.
                Assert.True(Harness.Until(() => events.Infos.Count(i => i == ModuleInfoEventArgs.ModuleAction.Connecting) >= 2
                    && events.Ready.Count == (silent ? 0 : 2), 30000));
            }
            listener.Stop();
            module.Stop();
        }

        /// <summary>
        /// Each row gives a crash flag, a raw status byte and the CrashState that ReadCrashDetail
        /// should return. The raw byte is only compared with ReadState().RawStatus.
        /// </summary>
        [Theory]
        [InlineData(CrashAndLedStatus.ActiveCrash, 0x0B, CrashState.ActiveCrash)]
        [InlineData(CrashAndLedStatus.PassiveCrash, 0x0B, CrashState.PassiveCrash)]
        [InlineData((CrashAndLedStatus)0, 0x03, CrashState.NoCrash)]
        public void TypeStateAndCrashDetail(CrashAndLedStatus crash, byte rawStatus, CrashState expected)
        {
            var state = Harness.Sample();
            state.Status.CrashAndLedStatus = crash;
            state.Status.RawStatus = rawStatus;
            // All four reads run inside the ConnectionReady handler, while the connection is still
            // open, and come back as one tuple.
            var result = Harness.Connect(state, e => (e.Proxy.ReadTypeAndVersion(), e.Proxy.ReadState(),
                e.Proxy.ReadExtendedState(), e.Proxy.ReadCrashDetail()), out _);

            Assert.NotNull(result.Item1);
            Assert.Equal(rawStatus, result.Item2.RawStatus);
            Assert.NotEmpty(result.Item3);
            Assert.Equal(expected, result.Item4);
        }

        [Fact]
        public void CrashWithoutTwoRelayCommandsIsPassive()
        {
            var state = Harness.Sample();
            // Type 'D' has the same active crash flag as the first row above, yet it is expected
            // to read as PassiveCrash.
            state.HybridType = (byte)'D';
            state.Status.CrashAndLedStatus = CrashAndLedStatus.ActiveCrash;
            Assert.Equal(CrashState.PassiveCrash, Harness.Connect(state, e => e.Proxy.ReadCrashDetail(), out _));
        }

        [Fact]
        public void ClockAndCounters()
        {
            var state = Harness.Sample();
            // A negative offset checks that ReadTimeDiff keeps its sign.
            state.ClockOffsetSeconds = -77;
            state.BtrCount = 1000;
            state.EffBtrCount = 400;
            var result = Harness.Connect(state, e => (e.Proxy.ReadTimeDiff(), e.Proxy.ReadBtr(), e.Proxy.ReadEffBtr()), out _);
            Assert.Equal((-77L, 1000L, 400L), result);
        }

        [Fact]
        public void MemoryPartitionAndEepromLog()
        {
            var state = Harness.Sample();
            // ReadHybridLogState is asked three times with the same date. The calls use position
            // 2042 with transponder 258, the same position with 259, and position 100 with 258.
            var result = Harness.Connect(state, e => (e.Proxy.ReadMemoryPartition(), e.Proxy.ReadLatestHybridLogEntry(false),
                e.Proxy.ReadHybridLogState(2042, new DateTime(2024, 5, 2, 13, 20, 0), 258),
                e.Proxy.ReadHybridLogState(2042, new DateTime(2024, 5, 2, 13, 20, 0), 259),
                e.Proxy.ReadHybridLogState(100, new DateTime(2024, 5, 2, 13, 20, 0), 258)), out _);

            Assert.Equal(20, result.Item1.MaxMasterCount);
            Assert.Equal(2040, result.Item2.LastLogPos);
            Assert.Equal(-133, result.Item2.LastLogTransponder);
            // the known entry is two entries before the newest
            Assert.Equal(2, result.Item3.NewLogEntries);
            Assert.Equal(5, result.Item3.TotalLogEntries);
            // not matching, and outside the range: all entries are new
            Assert.Equal(5, result.Item4.NewLogEntries);
            Assert.Equal(5, result.Item5.NewLogEntries);
        }

        [Fact]
        public void FlashLogStateOnLargeMemoryModule()
        {
            var state = Harness.Sample();
            // Type 'F' uses the flash log, filled with six records: transponders 300 to 305 at
            // 08:00 to 08:05.
            state.HybridType = (byte)'F';
            for (var i = 0; i < 6; i++)
            {
                state.FlashLog.Entries.Add(new NetManager.Devices.LogRecord { Transponder = 300 + i, Date = new DateTime(2024, 6, 1, 8, i, 0) });
            }
            state.FlashLog.LogPointer = null;
            var result = Harness.Connect(state, e => (e.Proxy.ReadLatestHybridLogEntry(false),
                e.Proxy.ReadHybridLogState(-7, new DateTime(2024, 6, 1, 8, 3, 0), 303)), out _);

            Assert.Equal(-9, result.Item1.LastLogPos);
            Assert.Equal(305, result.Item1.LastLogTransponder);
            Assert.Equal(2, result.Item2.NewLogEntries);
            Assert.Equal(6, result.Item2.TotalLogEntries);
        }

        [Fact]
        public void CrashRemoteLogAndTeachState()
        {
            var state = Harness.Sample();
            // The expected values are taken from the state object itself, not from literals.
            var result = Harness.Connect(state, e => (e.Proxy.ReadLatestCrashRemoteLogTime(),
                e.Proxy.ReadCrashRemoteLogEntryCount(new DateTime(2000, 1, 1)), e.Proxy.ReadCrashRemoteTeachState()), out _);

            var log = state.CrashRemote.Log;
            Assert.Equal(log[log.Count - 1].LogDate, result.Item1);
            // Counting from a date before every entry is expected to give one less than the log's
            // length.
            Assert.Equal(log.Count - 1, result.Item2);
            Assert.Equal(state.CrashRemote.TeachRunning, result.Item3);
        }

        [Fact]
        public void TeachStateOfModuleWithoutCrashRemoteReportsInsufficientHardware()
        {
            var state = Harness.Sample();
            // Type 'S' has no crash remote. The read returns false and raises Error instead of
            // throwing.
            state.HybridType = (byte)'S';
            var errors = new List<DriverErrorEventArgs.DriverErrorType>();
            var teaching = Harness.Connect(state, e =>
            {
                // Attached inside ConnectionReady, so only errors from the read below are
                // collected.
                e.Proxy.Error += (s, err) => errors.Add(err.ErrorType);
                return e.Proxy.ReadCrashRemoteTeachState();
            }, out _);

            Assert.False(teaching);
            Assert.Equal(new[] { DriverErrorEventArgs.DriverErrorType.InsufficientHardwareCapabilities }, errors);
        }

        [Fact]
        public void ResetAddressBlinkAndChangeBlinking()
        {
            // The first three calls must go through; only ChangeBlinking(false, 0) is captured,
            // and it must throw ArgumentOutOfRangeException.
            var refused = Harness.Connect(Harness.Sample(), e =>
            {
                e.Proxy.ResetModuleAddress();
                e.Proxy.Blink(true, false);
                e.Proxy.ChangeBlinking(true, 250);
                return Record.Exception(() => e.Proxy.ChangeBlinking(false, 0));
            }, out var written);

            Assert.IsType<ArgumentOutOfRangeException>(refused);
            // After ResetModuleAddress the written-back address is 0x1234 instead of the sample's
            // 0x1267.
            Assert.Equal(0x1234u, written.Address);
            Assert.True(written.Leds.Led1);
            Assert.False(written.Leds.Led2);
            Assert.Equal(250, written.Leds.HoldCommandFrequency);
        }
    }
}
