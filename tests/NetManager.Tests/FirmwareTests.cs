using System;
using System.IO;
using System.Text;
using MekmDataSetDa;
using NetManager.Devices;
using OBRELIA.Obdario.CrashRemote.Firmware;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;
using Xunit;

namespace NetManager.Tests
{
    /// <summary>Firmware flashing (direct, staged), the staged flash start after the hand-over, bootloader connections.</summary>
    public class FirmwareTests
    {
        /// <summary>
        /// Kept as ints because Order takes the order type as an int.
        /// </summary>
        private const int FlashF = (int)OrderTypes.FlashHybridFOrSmartLock;
        private const int ReadLog = (int)OrderTypes.ReadLog;

        /// <summary>
        /// Builds a one-row DataSetDa order: order 9, not done, naming the module by HybridID,
        /// DatabaseID and type, with an update Timing and ReadMaxCount 100. The defaults 4711 and
        /// 42 name the sample module, so overriding hybridId or dbId makes the order name another
        /// module.
        /// </summary>
        private static string Order(int type, int hybridType = 69, long hybridId = 4711, int dbId = 42, int timing = 0) =>
            $"<DataSetDa><DaOrders><OrderID>9</OrderID><OrderType>{type}</OrderType><OrderDone>0</OrderDone></DaOrders>" +
            $"<DaState><HybridID>{hybridId}</HybridID><DatabaseID>{dbId}</DatabaseID><HybridType>{hybridType}</HybridType></DaState>" +
            $"<DaUpdate><Timing>{timing}</Timing></DaUpdate><DaReadLog><ReadMaxCount>100</ReadMaxCount></DaReadLog></DataSetDa>";

        /// <summary>A firmware file: "NMFW type version" and 700 bytes.</summary>
        private static Stream Image(int type, int version)
        {
            var data = new MemoryStream();
            // The header carries the type and version the module reports after flashing; for
            // example, Image(70, 34) turns it into type 70, version 34. The 700 zero bytes give
            // the length checked after a direct flash.
            data.Write(Encoding.ASCII.GetBytes($"NMFW {type} {version}\n"));
            data.Write(new byte[700]);
            // Rewound so that the loader reads from the header.
            data.Position = 0;
            return data;
        }

        private static DataSetDa.DaStateRow State(OrderResult result)
        {
            var dataSet = new DataSetDa();
            // DataXml is the order's dataset after execution; its first DaState row holds the
            // module's type and version.
            dataSet.ReadXml(new StringReader(result.DataXml));
            return dataSet.DaState[0];
        }

        private static OrderResult FlashDirect(ConnectionReadyEventArgs e, string order)
        {
            // Staging is turned off so that the order writes the image and restarts the module
            // itself.
            e.Proxy.ShouldUseStagedHybridFlashing = false;
            e.Proxy.LoadFirmwareF(Image(70, 34));
            return e.Proxy.ExecuteOrder(order);
        }

        [Theory]
        [InlineData(68, 1)] // D to F: the flash log is erased
        [InlineData(69, 0)] // E to F: kept
        public void DirectFlashRestartsTheModuleWithTheImage(byte oldType, int erased)
        {
            var state = Harness.Sample();
            state.HybridType = oldType;
            // A fresh configuration, so the values asserted below show the defaults of the new
            // type written by the flash.
            state.EventsTimer = new EventsTimerConfiguration();
            var result = Harness.Connect(state, e => FlashDirect(e, Order(FlashF)), out var written);

            Assert.True(result.Success, result.Reason?.ToString());
            // The order's DaState and the module both report the image header's type 70, version
            // 34.
            Assert.Equal((70, 34), (State(result).HybridType, State(result).HybridVersion));
            Assert.Equal((70, 34), (written.HybridType, written.HybridVersion));
            Assert.False(written.Firmware.Flashed.Staged);
            Assert.Equal(700, written.Firmware.Flashed.Length);
            // default events timer of the new type
            Assert.Equal((EventsTimerMode.BinaryDirect, 60, 30),
                (written.EventsTimer.EventMode, (int)written.EventsTimer.Event1HystOff, (int)written.EventsTimer.Event2HystOff));
            // One erase of the flash log when coming from 'D', none when coming from 'E'.
            Assert.Equal(erased, written.FlashLog.EraseCount);
        }

        [Theory]
        [InlineData(4712, 42, typeof(WrongModuleFlashedException))]
        [InlineData(0, 0, typeof(UnknownModuleFlashedException))]
        public void FlashedModuleIsVerified(long hybridId, int dbId, Type expected)
        {
            var result = Harness.Connect(Harness.Sample(), e => FlashDirect(e, Order(FlashF, hybridId: hybridId, dbId: dbId)),
                out var written);

            Assert.False(result.Success);
            Assert.IsType(expected, result.Reason);
            // The sample already reports version 34 here, the same version as the image.
            Assert.Equal(34, written.HybridVersion);
            var dataSet = new DataSetDa();
            dataSet.ReadXml(new StringReader(result.DataXml));
            // The bits selected by 0xC000 in OrderDone must stay zero when verification fails.
            Assert.Equal(0, dataSet.DaOrders[0].OrderDone & 0xC000);
        }

        [Fact]
        public void FlashOrderWithoutFirmwareIsRefused()
        {
            // No image is loaded. ExecuteOrder returns a failed result rather than throwing, and
            // nothing reaches the firmware history.
            var result = Harness.Connect(Harness.Sample(), e => e.Proxy.ExecuteOrder(Order(FlashF)), out var written);

            Assert.False(result.Success);
            Assert.IsType<InvalidOperationException>(result.Reason);
            Assert.Empty(written.Firmware.History);
        }

        /// <summary>
        /// Timing 1 stages with NoStart, and timing 0 stages with ApplicationStartedIfIdleNoOrders.
        /// </summary>
        [Theory]
        [InlineData(1, FirmwareStartMode.NoStart)]
        [InlineData(0, FirmwareStartMode.ApplicationStartedIfIdleNoOrders)]
        public void NetworkDriverStagesTheImage(int timing, FirmwareStartMode startMode)
        {
            var state = Harness.Sample();
            // The module is already type 70 at version 32, and unlike FlashDirect,
            // ShouldUseStagedHybridFlashing is not changed. The image is expected to be staged, so
            // the reported version stays 32.
            state.HybridType = 70;
            state.HybridVersion = 32;
            var result = Harness.Connect(state, e =>
            {
                e.Proxy.LoadFirmwareF(Image(70, 34));
                return e.Proxy.ExecuteOrder(Order(FlashF, 70, timing: timing));
            }, out var written);

            Assert.True(result.Success, result.Reason?.ToString());
            Assert.Equal(32, State(result).HybridVersion);
            var image = Assert.Single(written.Firmware.History);
            Assert.True(image.Staged);
            Assert.Equal((70, 34, startMode), ((int)image.HybridType, (int)image.HybridVersion, image.StartMode.Value));
        }

        /// <summary>
        /// In these rows the image starts for RECHSTART, including type 77, and for BALD only after
        /// power on. It never starts for BATT_GETT, nor when the module is logged on, nor when no
        /// log was read during the hand-over.
        /// </summary>
        [Theory]
        [InlineData(FirmwareStartMode.RECHSTART, false, false, true, 69, true)]
        [InlineData(FirmwareStartMode.RECHSTART, false, false, true, 77, true)] // MEK hybrid: started through the V6
        [InlineData(FirmwareStartMode.BALD, true, false, true, 69, true)]
        [InlineData(FirmwareStartMode.BALD, false, false, true, 69, false)] // not after power on
        [InlineData(FirmwareStartMode.BATT_GETT, true, false, true, 69, false)]
        [InlineData(FirmwareStartMode.RECHSTART, false, true, true, 69, false)] // logged on
        [InlineData(FirmwareStartMode.RECHSTART, false, false, false, 69, false)] // log not read
        public void PendingStagedFlashStartsAfterTheHandOver(FirmwareStartMode mode, bool afterPowerOn, bool loggedOn,
            bool readLog, byte type, bool started)
        {
            var state = Harness.Sample();
            state.HybridType = type;
            // The loggedOn column maps to raw status 0x03 (logged on) or 0x01.
            state.Status.RawStatus = (byte)(loggedOn ? 0x03 : 0x01);
            state.StagedFlash.StatusCode = HybFwStatusCode.STATUS_CODE_SET_READY;
            state.StagedFlash.StartMode = mode;
            state.StagedFlash.ModuleState = afterPowerOn
                ? StagedFirmwareModuleState.STAGED_FW_AFTER_POWERON
                : StagedFirmwareModuleState.STAGED_FW_RUNNING;
            // Staged at version 99, so a start shows as HybridVersion 99 in place of the sample's
            // 20.
            state.StagedFlash.Image = new FirmwareInfo { Kind = "F", HybridType = type, HybridVersion = 99, Staged = true };
            // With readLog the host runs a ReadLog order during ConnectionReady; otherwise it
            // returns true at once, so ok holds in every row.
            var ok = Harness.Connect(state, e => !readLog || e.Proxy.ExecuteOrder(Order(ReadLog, type)).Success, out var written);

            Assert.True(ok);
            Assert.Equal(started ? 99 : 20, written.HybridVersion);
            // A started image also moves the status to FINISHED; without a start it stays READY.
            Assert.Equal(started ? HybFwStatusCode.STATUS_CODE_SET_FINISHED : HybFwStatusCode.STATUS_CODE_SET_READY,
                written.StagedFlash.StatusCode);
        }

        [Theory]
        [InlineData(HybFwStatusCode.STATUS_CODE_SET_FINISHED, true)]
        [InlineData(HybFwStatusCode.STATUS_CODE_SET_ERROR, false)]
        public void StagedFlashResultIsReportedAndCleared(HybFwStatusCode status, bool success)
        {
            var state = Harness.Sample();
            state.StagedFlash.StatusCode = status;
            // FlashedSuccessfully reports the staged result: true for FINISHED, false for ERROR.
            // In both cases the written state shows the status reset to NONE.
            var flashed = Harness.Connect(state, e => e.FlashedSuccessfully, out var written);

            Assert.Equal(success, flashed);
            Assert.Equal(HybFwStatusCode.STATUS_CODE_NONE, written.StagedFlash.StatusCode);
        }

        /// <summary>
        /// Every row's state has SerialNumber 98765, but SmartLockSerialNumber is expected only for
        /// SmartLock and MekHybrid.
        /// </summary>
        [Theory]
        [InlineData(BootloaderType.SmartLock, 83, 98765u, false, true)] // direct AtMega flash, restart, verify
        [InlineData(BootloaderType.Seh, 83, null, false, true)]
        [InlineData(BootloaderType.MekHybrid, 77, 98765u, true, true)] // staged through the V6 and started
        [InlineData(BootloaderType.Standard, 70, null, true, false)] // staged in the IO controller
        public void ModuleInItsBootloaderIsHandedOverAndFlashed(BootloaderType kind, byte type, uint? serialNumber,
            bool staged, bool running)
        {
            var state = Harness.Sample();
            state.HybridType = type;
            state.Bootloader = new BootloaderState { Active = true, Type = kind, SerialNumber = 98765 };
            // polling is true because the PollingIpDriver hands bootloader connections over. Both
            // images are loaded, so whichever the bootloader takes is present.
            var (ready, result) = Harness.Connect(state, e =>
            {
                e.Proxy.LoadFirmwareF(Image(type, 50));
                e.Proxy.LoadFirmwareAtMega1284(Image(type, 50));
                return ((e.IsBootloaderActive, e.DetectedBootloader, e.SmartLockSerialNumber),
                    e.Proxy.ExecuteOrder(Order(FlashF, type, timing: 1)));
            }, out var written, polling: true);

            Assert.Equal((true, kind, serialNumber), ready);
            Assert.True(result.Success, result.Reason?.ToString());
            // Exactly one image reaches the history; Staged tells whether it went to staging
            // rather than a direct flash.
            Assert.Equal(staged, Assert.Single(written.Firmware.History).Staged);
            // Running means the module has left its bootloader and reports the image's version 50.
            Assert.Equal(running, !written.Bootloader.Active && written.HybridVersion == 50);
        }

        [Fact]
        public void MekHybridBootloaderWithStagedFirmwareIsUndeterminedAndNotStartedAgain()
        {
            // A MekHybrid bootloader that already holds a READY staged AtMega1284 image at version
            // 49.
            var state = Harness.Sample();
            state.HybridType = 77;
            state.Bootloader = new BootloaderState { Active = true, Type = BootloaderType.MekHybrid };
            state.StagedFlash.StatusCode = HybFwStatusCode.STATUS_CODE_SET_READY;
            state.StagedFlash.Image = new FirmwareInfo { Kind = "AtMega1284", HybridType = 77, HybridVersion = 49 };
            var (detected, result) = Harness.Connect(state, e =>
            {
                e.Proxy.LoadFirmwareAtMega1284(Image(77, 50));
                return (e.DetectedBootloader, e.Proxy.ExecuteOrder(Order(FlashF, 77, timing: 1)));
            }, out var written, polling: true);

            // With a staged image present the driver reports Undetermined rather than MekHybrid.
            Assert.Equal(BootloaderType.Undetermined, detected);
            Assert.True(result.Success, result.Reason?.ToString());
            // The order replaces the staged image with version 50, but the module stays in its
            // bootloader instead of being started again.
            Assert.Equal(50, written.StagedFlash.Image.HybridVersion);
            Assert.True(written.Bootloader.Active);
        }
    }
}
