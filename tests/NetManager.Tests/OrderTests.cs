/*
 * Runs every order type through ConnectionProxy.ExecuteOrder on a sample ModuleState. The order
 * XML is built with Xml and T, the result XML is parsed back into a DataSetDa, and assertions
 * check both the result tables and the module state written back. Some tests chain runs by passing
 * the returned module state, or a partial result's DataXml, into the next Run. This covers
 * resuming an aborted read and stepping through a teach cycle. The last two tests check
 * OrderBuilder part selection and ReadHybridLogRetryState on their own, without a connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MekmDataSetDa;
using NetManager.Devices;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;
using OBRELIA.Obdario.NetManager.Orders.OrderParts.Util;
using OBRELIA.Obdario.NetManager.Util;
using Xunit;
using Level = OBRELIA.Obdario.NetManager.Driver.DriverErrorEventArgs.DriverErrorLevel;

namespace NetManager.Tests
{
    /// <summary>Every order type through ConnectionProxy.ExecuteOrder on the module stand-in, then the rules they rest on.</summary>
    public class OrderTests
    {
        /// <summary>
        /// The default DaState row, module 4711 with database id 42, used as the table set of most
        /// orders.
        /// </summary>
        private const string St = "<DaState><HybridID>4711</HybridID><DatabaseID>42</DatabaseID></DaState>";
        /// <summary>
        /// Base time for the dates made by Entries.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 6, 1, 6, 0, 0);

        /// <summary>The order XML: the DaOrders row, then the tables.</summary>
        private static string Xml(OrderTypes type, string tables = St, bool cs3 = false) =>
            $"<DataSetDa><DaOrders><OrderID>7</OrderID><OrderType>{(int)type}</OrderType><OrderDone>0</OrderDone>" +
            (cs3 ? "<CSIII>true</CSIII>" : "") + "</DaOrders>" + tables + "</DataSetDa>";

        /// <summary>One row: T("DaUpdate", "UpdateNr=18 NeedUpdateNr=17").</summary>
        private static string T(string table, string fields) => $"<{table}>" + string.Concat(fields.Split(' ')
            .Select(f => f.Split('=', 2)).Select(f => $"<{f[0]}>{f[1]}</{f[0]}>")) + $"</{table}>";

        /// <summary>
        /// Builds a DaUpdate row; MasterCount defaults to 3. For example, Update(18, 17, 4) gives
        /// UpdateNr 18, NeedUpdateNr 17, MasterCount 4.
        /// </summary>
        private static string Update(int nr, int need, int masters = 3) => T("DaUpdate", $"UpdateNr={nr} NeedUpdateNr={need} MasterCount={masters}");

        /// <summary>
        /// The id text can be swapped, as FirstInit does with HybridID 4712 and DatabaseID 43 to
        /// give the module a new address and database id. A counter value of -1 is used to leave a
        /// counter as it is.
        /// </summary>
        private static string Counters(long runtime, long effective, string id = "HybridID=4711 DatabaseID=42") =>
            T("DaState", $"{id} RuntimeCounter={runtime} EffectiveCounter={effective}");

        /// <summary>
        /// St plus a DaReadLog row. By default Done=false; extra fields such as
        /// LastLogEntryPosition can be passed.
        /// </summary>
        private static string ReadLog(string fields = "Done=false") => St + T("DaReadLog", fields);

        /// <summary>
        /// The type character is stored as its byte value, so the default 'E' shows up as
        /// HybridType 69 in the status test.
        /// </summary>
        private static ModuleState Module(char type = 'E', byte version = 20, byte rawStatus = 11)
        {
            var state = Harness.Sample();
            state.HybridType = (byte)type;
            state.HybridVersion = version;
            state.Status.RawStatus = rawStatus;
            return state;
        }

        /// <summary>
        /// Entry i gets Transponder 1000 + i and a date 7 minutes after the previous one. For
        /// example, Entries(3) gives 1000 at 06:00, 1001 at 06:07 and 1002 at 06:14.
        /// </summary>
        private static List<LogRecord> Entries(int count) =>
            Enumerable.Range(0, count).Select(i => new LogRecord { Transponder = 1000 + i, Date = Day.AddMinutes(7 * i) }).ToList();

        /// <summary>
        /// Runs before on the proxy first, so a test can set attributes or hook events, then
        /// executes the order on the same connection. Success must equal the expected value, with
        /// the failure reason as the assertion message. The returned tuple holds the result, its
        /// parsed tables and the module state written back.
        /// </summary>
        private static (OrderResult R, DataSetDa D, ModuleState M) Run(ModuleState state, string xml, Action<ConnectionProxy> before = null,
            bool success = true)
        {
            var result = Harness.Connect(state, e =>
            {
                before?.Invoke(e.Proxy);
                return e.Proxy.ExecuteOrder(xml);
            }, out var written);
            var data = new DataSetDa();
            data.ReadXml(new StringReader(result.DataXml));
            Assert.True(result.Success == success, result.Reason?.ToString());
            return (result, data, written);
        }

        /// <summary>
        /// MemPos of every DaLog row, in the order the result lists them.
        /// </summary>
        private static int[] Positions(DataSetDa d) => d.DaLog.Select(r => r.MemPos).ToArray();

        [Fact]
        public void StatusGivesStateBeforeAndAfterFlagsExtendedStatusVersionMemoryAndPosition()
        {
            // The GPS attribute set before the order must show up at the start of
            // DaState.Position.
            var (_, d, _) = Run(Module(), Xml(OrderTypes.GetStatus), p => p.Connection.SetAttribute(ConnectionAttribute.GpsPosition,
                GprmcData.FromString("$GPRMC,081836,A,5231.1234,N,01323.5678,E,0.0,0.0,030524,,,A*6C")));
            var s = d.DaState[0];

            // OrderDone holds the order type value, and the DaState row is marked Done.
            Assert.Equal(((int)OrderTypes.GetStatus, true), (d.DaOrders[0].OrderDone, s.Done));
            Assert.Equal((4, 4, 0x23), (s.HybridStateBefore, s.HybridStateAfter, s.HybridStateFlags)); // passive crash, seated, logged on
            Assert.Equal((11, 0x67, 2, 3), ((int)s.HWStateD0, (int)s.HWStateD1, (int)s.HWStateD2, (int)s.BatteryState));
            Assert.Equal(("ACC-WL:3.41;V6:6.2.0", 69, 20, 2042), (s.DeviceVersion, s.HybridType, s.HybridVersion, s.HybridMemSize));
            Assert.StartsWith("52.518723;13.392797;2024-05-03 08:18:36", s.Position);
            // PcTime minus HybridTime must lie between 11 and 14 seconds for the sample module.
            Assert.InRange((s.PcTime - s.HybridTime).TotalSeconds, 11, 14);
        }

        [Theory]
        [InlineData(OrderTypes.FirstInit, 'F', 1000L)]
        [InlineData(OrderTypes.ModuleChange | OrderTypes.ReadLog, 'E', -1L)] // counters -1: BTR left as it is; log read backwards
        public void FirstInitAndModuleChangeMakeTheModuleMekmsOwn(OrderTypes type, char hybridType, long counters)
        {
            var state = Module(hybridType, 32);
            state.FlashLog.Entries = Entries(5);
            // The transponder list is emptied so that only the transponders written by the init
            // remain, expected as 256, 258 and 259.
            state.Transponders.Clear();
            var (_, d, m) = Run(state, Xml(type, Counters(counters, counters, "HybridID=4712 DatabaseID=43") + Update(5, 4) +
                T("DaReadLog", "ReadMaxCount=3")));

            Assert.Equal((int)type, d.DaOrders[0].OrderDone);
            // The module's UpdateNr is expected as 4, the NeedUpdateNr of Update(5, 4).
            Assert.Equal(counters == -1 ? (123456L, 65432L) : (counters, counters), (m.BtrCount, m.EffBtrCount));
            Assert.InRange(m.ClockOffsetSeconds, -1, 1);
            // Only the 'F' module has its flash log erased once; the 'E' module keeps its five
            // entries.
            Assert.Equal(hybridType == 'F' ? (1, 0) : (0, 5), (m.FlashLog.EraseCount, m.FlashLog.Entries.Count));
            Assert.Equal((4712u, 43, 4), (m.Address, m.MekmMaster.MekmDbId, m.MekmMaster.UpdateNr));
            Assert.Equal(new[] { 256L, 258, 259 }, m.Transponders.Select(c => c.Transponder));
            Assert.Equal((3, 2), ((int)m.Status.RawStatus, d.DaState[0].HybridStateBefore)); // crash cleared before the status
            // ReadMaxCount=3 limits the 'E' read to three rows, at 2040, 2041 and 2042; the 'F'
            // module returns none. LogNr must then run 1, 2, 3.
            Assert.Equal(hybridType == 'E' ? new[] { 2040, 2041, 2042 } : new int[0], Positions(d));
            Assert.Equal(Enumerable.Range(1, d.DaLog.Count), d.DaLog.Select(r => r.LogNr));
        }

        [Fact]
        public void ReadLogContinuesFromTheLastKnownEntryAndReadsTheCrashRemoteLog()
        {
            // Continuing from position 2042 with value 258, the read goes backwards: 2042, 2041,
            // 2040. LogNr runs -1, -2, -3. The cs3 flag adds the single DaCsLog row from the crash
            // remote.
            var (_, d, _) = Run(Module(), Xml(OrderTypes.ReadLog,
                ReadLog("LastLogEntryPosition=2042 LastLogEntryTime=2024-05-02T13:20:00 LastLogEntryValue=258"), true));

            Assert.Equal(new[] { 2042, 2041, 2040 }, Positions(d));
            Assert.Equal(new[] { -1, -2, -3 }, d.DaLog.Select(r => r.LogNr));
            Assert.Equal((-133L, 3, 812), (d.DaLog[2].LogValue, d.DaLog[2].CSClass, d.DaLog[2].CSValueSensor));
            var cs = d.DaCsLog.Single();
            Assert.Equal((812, 37, 120, "X:7"), (cs.CSValue, cs.CSValueQV, cs.CSDuration, cs.CSDetails.Trim()));
            Assert.True(d.DaReadLog[0].Done);
        }

        /// <summary>EEPROM ring of 10 (1024..1033) holding the newest 10 of 13 entries: the newest lies at 1033.</summary>
        [Theory]
        [InlineData(13, -1, true, 10)]
        [InlineData(13, 6, true, 4)]
        [InlineData(13, 6, false, 10)]
        [InlineData(5, -1, true, 6)] // ring not full: UpperLogBound's end marker comes first
        public void EepromLogReadWrapsAroundAndContinuesOnlyFromAMatchingEntry(int count, int known, bool match, int rows)
        {
            // Rows: no known entry gives all 10 ring rows. A matching known entry gives only the 4
            // expected rows. A known entry whose value is off by one is not trusted and gives 10
            // rows again.
            var state = Module(rawStatus: 9);
            state.MemoryPartition.LowerLogBound = 1024;
            state.MemoryPartition.UpperLogBound = 1033;
            state.EepromLog = Entries(count);
            state.Normalize();
            // Math.Max keeps the index valid for the -1 row, where the picked entry is not used.
            var e = state.EepromLog[Math.Max(0, known)];
            var (_, d, _) = Run(state, Xml(OrderTypes.ReadLog, known < 0 ? ReadLog() : ReadLog($"LastLogEntryPosition={e.Position} " +
                $"LastLogEntryTime={e.Date:s} LastLogEntryValue={e.Transponder + (match ? 0 : 1)}")));

            Assert.Equal(rows, d.DaLog.Count);
            Assert.Equal(state.EepromLog.Last().Transponder, d.DaLog.Last().LogValue);
            // Dates must come out ascending even though the ring wraps from 1033 back to 1024.
            Assert.Equal(d.DaLog.Select(r => r.LogDate).OrderBy(t => t), d.DaLog.Select(r => r.LogDate));
            Assert.Empty(d.DaError);
        }

        [Fact]
        public void InvalidDateInTheEepromLogResetsTheRetryState()
        {
            var state = Module(rawStatus: 9);
            state.EepromLog = Entries(4);
            // Entry 2 has no date, and entry 3 at 06:03 is earlier than entry 1 at 06:07.
            state.EepromLog[2].Date = null;
            state.EepromLog[3].Date = Day.AddMinutes(3); // before its predecessor: a retry without the reset

            var (_, d, _) = Run(state, Xml(OrderTypes.ReadLog, ReadLog()));
            // Five rows and no DaError are expected, so the date going back after the null date
            // causes no retry error.
            Assert.Equal(5, d.DaLog.Count);
            Assert.Empty(d.DaError);
        }

        /// <summary>Flash log wrapped (newest at 9, the oldest at 65535): pages 4096.. start with end markers and are skipped.</summary>
        [Theory]
        [InlineData(0, new[] { -4, -5, -6, -7, -8, -9 })]
        [InlineData(-6, new[] { -6, -7, -8, -9 })]
        [InlineData(-9, new[] { -9 })]
        public void FlashLogSkipsEmptyPagesAndContinuesFromTheLastKnownEntry(int known, int[] positions)
        {
            var state = Module('F', 32, 1);
            state.FlashLog.LogPointer = 10;
            state.FlashLog.Entries = Entries(7);
            // For known -6 the index is Max(0, 6 - 3) = 3, so entry 3's date and value describe
            // the known entry. The read must return -6 through -9, starting with the known entry
            // itself.
            var e = state.FlashLog.Entries[Math.Max(0, -known - 3)]; // entry i lies at 3 + i
            var (_, d, _) = Run(state, Xml(OrderTypes.ReadLog, known == 0 ? ReadLog() :
                ReadLog($"LastLogEntryPosition={known} LastLogEntryTime={e.Date:s} LastLogEntryValue={e.Transponder}")));

            Assert.Equal(positions, Positions(d));
            Assert.Equal((int)OrderTypes.ReadLog, d.DaOrders[0].OrderDone);
        }

        [Fact]
        public void ProgressAbortSecondOrderRefusedAndContinueFromThePartialResult()
        {
            var state = Module(rawStatus: 9);
            state.EepromLog = Entries(600);
            var percents = new List<int>();
            Exception second = null;
            // The handler records each percent, and once tries to start a GetStatus while the read
            // runs. At 30 percent or more it aborts, so Run expects Success false.
            var (r, d, m) = Run(state, Xml(OrderTypes.ReadLog, ReadLog()), p => p.OrderProgress += (s, e) =>
            {
                percents.Add(e.PercentDone);
                // The ?? stops the second order being tried again once the first refusal is
                // recorded.
                second = second ?? Record.Exception(() => p.ExecuteOrder(Xml(OrderTypes.GetStatus)));
                if (e.PercentDone >= 30)
                {
                    p.AbortOrder();
                }
            }, false);

            Assert.Equal("Another order is already running", second.Message);
            Assert.IsType<OrderAbortedException>(r.Reason);
            // More than 100 progress events and a last percent between 30 and 99 show that the
            // read stopped partway.
            Assert.True(percents.Count > 100 && percents.Last() >= 30 && percents.Last() < 100);
            Assert.InRange(d.DaLog.Count, 100, 300);
            // After the abort, OrderDone stays 0 and DaReadLog Done stays false, so the partial
            // result can be sent again as an order.
            Assert.Equal((0, false), (d.DaOrders[0].OrderDone, d.DaReadLog[0].Done));

            // The partial result is executed again on the module state written back. It must end
            // with 601 rows numbered -1 to -601 and no position read twice.
            var (_, all, _) = Run(m, r.DataXml);
            Assert.Equal(Enumerable.Range(1, 601).Select(n => -n), all.DaLog.Select(x => x.LogNr));
            Assert.Equal(601, Positions(all).Distinct().Count());
        }

        [Theory]
        [InlineData(OrderTypes.ReadBtr, 0L, 0L, 123456L, 65432L)]
        [InlineData(OrderTypes.SetBtr, 3600L, -70000L, 127056L, 0L)]
        public void ReadAndShiftBtr(OrderTypes type, long shift, long effShift, long btr, long effBtr)
        {
            // Counters carries the shifts. SetBtr adds 3600 to 123456, giving 127056. The
            // effective counter would give 65432 - 70000 = -4568, but 0 is expected.
            var (_, d, m) = Run(Module(), Xml(type, Counters(shift, effShift)));
            Assert.Equal((btr, effBtr), (m.BtrCount, m.EffBtrCount));
            Assert.Equal((btr, effBtr), (d.DaState[0].RuntimeCounter, d.DaState[0].EffectiveCounter));
            Assert.Equal((int)type, d.DaOrders[0].OrderDone);
        }

        [Fact]
        public void TimeSyncSetsTheHybridAndCrashRemoteClocks()
        {
            // The cs3 flag makes the crash remote clock get set along with the hybrid clock. Both
            // offsets must end within one second.
            var (_, d, m) = Run(Module(), Xml(OrderTypes.TimeSync, St, true));
            Assert.InRange(m.ClockOffsetSeconds, -1, 1);
            Assert.InRange(m.CrashRemote.ClockOffsetSeconds, -1, 1);
            Assert.InRange((d.DaState[0].PcTime - d.DaState[0].HybridTime).TotalSeconds, -2, 2);
        }

        [Fact]
        public void ConfigAndConfigAlarmWriteBytesRelayEventAndMaintenanceTimersMasterCountAndCommitTheUpdate()
        {
            var config = T("DaConfiguration", "ConfigByte=5 RelaisTime=30 RelaisAnsTime=10 DmTimes=AQID EventsTimerConfig=AQU8BR4AAAAAAAAA " +
                "MEK_KonfigByte1=3 BtrWarning=100 BtrAlarm=200 BtrOverdue=300 EffWarning=10 EffAlarm=20 EffOverdue=90000 " +
                "UvvWarning=2030-01-01T00:00:00 UvvAlarm=2030-02-01T00:00:00 UvvOverdue=2030-03-01T00:00:00");
            // A version 3 'M' module takes both configuration parts, and the update with
            // MasterCount 4 is committed as UpdateNr 18.
            var (_, d, m) = Run(Module('M', 3, 1), Xml(OrderTypes.Config | OrderTypes.ConfigAlarm, St + Update(18, 17, 4) + config));

            // DmTimes must come back as the same base64 text that was sent.
            Assert.Equal((5, 30, 10, "AQID"), ((int)m.ConfigByte, m.RelaisTime, m.RelaisAnsTime, Convert.ToBase64String(m.DmTimes)));
            var t = m.EventsTimer;
            Assert.Equal(new byte[] { 1, 5, 60, 5, 30 }, new[] { (byte)t.EventMode, t.Event1HystOn, t.Event1HystOff, t.Event2HystOn, t.Event2HystOff });
            // ResetCount 1 is expected from the configuration writes.
            Assert.Equal((3, 6, 18, 1), ((int)m.ModPlusConfigByte1, (int)m.ConfigBlock1.MasterCount, m.MekmMaster.UpdateNr, m.ResetCount));
            var a = m.Maintenance;
            // Only the warning and due durations are compared for both runtime counters, and only
            // the due time for the UVV dates.
            Assert.Equal((100L, 300L, 10L, 90000L), (a.Runtime.WarningDuration, a.Runtime.DueDuration, a.EffectiveRuntime.WarningDuration,
                a.EffectiveRuntime.DueDuration));
            Assert.Equal(new DateTime(2030, 3, 1), a.Uvv.DueTime);
            Assert.Equal((3, 2), ((int)d.DaState[0].BtrAlarmState, (int)d.DaState[0].EffAlarmState)); // 123456 BTR due, 65432 EFF in alarm
            // Done on the DaUpdate row marks the update as committed.
            Assert.True(d.DaUpdate[0].Done);
        }

        [Fact]
        public void ConfigWritesSmartLockV2ConfigWithoutMasterCount()
        {
            var state = Module('S', 2, 1);
            // The module starts with only CfgActive set. After the order, only CfgLockAutoOff and
            // CfgLongFlashingLog must be set.
            state.SmartLock.ConfigByte1 = ConfigByte1Bits.CfgActive;
            var (_, _, m) = Run(state, Xml(OrderTypes.Config, St + Update(18, 17, 4) +
                T("DaConfiguration", "SmartLockV2Cfg=2 UseSleepMode=false ActivePassive=2")));

            Assert.Equal(ConfigByte1Bits.CfgLockAutoOff | ConfigByte1Bits.CfgLongFlashingLog, m.SmartLock.ConfigByte1);
            // The MasterCount of 4 in the update is not written; the module keeps 5, while the
            // update is still committed as 18.
            Assert.Equal((5, 18), ((int)m.ConfigBlock1.MasterCount, m.MekmMaster.UpdateNr));
        }

        [Theory]
        [InlineData('E', 1546, 1545)]
        [InlineData('F', 2036, 2035)] // large memory: fixed EEPROM log of 10, the flash log untouched
        public void PartitionEepromKeepsTheUnreadLogEntries(char type, int lower, int upperTransponder)
        {
            var state = Module(type, 32, 1);
            state.FlashLog.Entries = Entries(3);
            // LogSize 500 is asked of each module type. Both rows expect the log to start one
            // above the transponder area: 1545 + 1 = 1546 and 2035 + 1 = 2036.
            var (_, d, m) = Run(state, Xml(OrderTypes.PartitionEeprom, St + Update(18, 17, 6) + T("DaConfiguration", "LogSize=500")));

            var p = m.MemoryPartition;
            Assert.Equal((lower, upperTransponder, 8, 8), (p.LowerLogBound, p.UpperTransponderBound, p.MaxMasterCount,
                (int)m.ConfigBlock1.MasterCount));
            // The 'E' module returns its 6 unread EEPROM entries as log rows before
            // repartitioning, and its EEPROM log is then empty. The 'F' module returns none and
            // keeps its 3 flash entries.
            Assert.Equal((type == 'E' ? 6 : 0, 0, 3), (d.DaLog.Count, m.EepromLog.Count, m.FlashLog.Entries.Count));
            Assert.Equal(18, m.MekmMaster.UpdateNr);
        }

        /// <summary>The module holds update #17.</summary>
        [Theory]
        [InlineData(OrderTypes.CellsFull, 18, 0, true, null)]
        [InlineData(OrderTypes.CellsDiff, 18, 17, true, null)]
        [InlineData(OrderTypes.CellsQuick, 0, 99, true, null)] // update 0: always
        [InlineData(OrderTypes.CellsDiff, 16, 15, false, null)] // obsolete
        [InlineData(OrderTypes.CellsQuick, 19, 18, false, typeof(MekmDependencyException))]
        public void CellsAreWrittenUnlessObsoleteOrTheirDependencyIsMissing(OrderTypes type, int nr, int need, bool written, Type reason)
        {
            var state = Module();
            // Transponder 0 is set to 999 so the test can see whether the order rewrites it; only
            // CellsFull is expected to put back 256.
            state.Transponders[0].Transponder = 999;
            // Cell 1 is still to be written. Cell 0 is marked Done and must be skipped, so
            // position 4 keeps UserType.Valid.
            var cells = T("DaCells", "CellNr=1 CellValue=100000888 CellDate=2099-12-31T00:00:00 CellByte=0 Done=false") +
                        T("DaCells", "CellNr=0 CellValue=100000001 CellDate=2030-12-31T00:00:00 CellByte=1 Done=true");
            // Only the row with a dependency refusal expects Success false. The obsolete row still
            // succeeds, reporting an error row instead.
            var (result, d, m) = Run(state, Xml(type, St + Update(nr, need) + cells), null, reason == null);

            Assert.Equal(reason, result.Reason?.GetType());
            var cell = m.Transponders.Single(c => c.Position == 5);
            // The test expects cell 1 at position 5, with the sent value and an expiry of
            // 2063-12-31, not the sent 2099-12-31.
            Assert.Equal(written, cell.Transponder == 100000888 && cell.Expiry == new DateTime(2063, 12, 31));
            Assert.Equal(UserType.Valid, m.Transponders.Single(c => c.Position == 4).UserType); // done rows are skipped
            // A refused or obsolete order leaves the module at update 17.
            Assert.Equal(written ? nr : 17, m.MekmMaster.UpdateNr);
            Assert.Equal(type == OrderTypes.CellsFull ? 256 : 999, m.Transponders[0].Transponder); // crash master
            var obsolete = 0x20000 + (int)DriverErrorEventArgs.DriverErrorType.CellsOrderObsolete;
            // The error code is 0x20000 plus the CellsOrderObsolete value. Exactly one such row is
            // expected, and only when nothing was written and no exception was raised.
            Assert.Equal(written || reason != null ? 0 : 1, d.DaError.Count(x => x.ErrorCode == obsolete));
        }

        [Fact]
        public void ResumedCellsOrderWithEveryCellDoneCommitsTheUpdate()
        {
            // Every cell row is already Done, so position 5 keeps the sample's 100000777 while the
            // update is still committed as 18.
            var (_, d, m) = Run(Module(), Xml(OrderTypes.CellsDiff, St + Update(18, 17) +
                T("DaCells", "CellNr=1 CellValue=100000888 CellDate=2099-12-31T00:00:00 CellByte=0 Done=true")));
            Assert.Equal(((int)OrderTypes.CellsDiff, 18, 100000777L), (d.DaOrders[0].OrderDone, m.MekmMaster.UpdateNr,
                m.Transponders.Single(c => c.Position == 5).Transponder));
        }

        [Fact]
        public void DepartureControlTextsReachTheAcc()
        {
            var row = "Text1=Brakes Text2=Bremsen Positiv1=Yes Positiv2=Ja Negativ1=No Negativ2=Nein Vital=true ButtonOrder=1 TextNr=";
            // Two text rows, TextNr 1 and 2, come from the appended number. The DaUpdate row gives
            // Languages=3 and DepartureControlCount=2.
            var (_, _, m) = Run(Module(), Xml(OrderTypes.DepartureControl, St + T("DaUpdate", "UpdateNr=0 Languages=3 DepartureControlCount=2") +
                T("DaDepartureControl", row + 1) + T("DaDepartureControl", row + 2)));

            var dc = m.DepartureControl;
            Assert.Equal((2, 2, 2), (dc.Languages.Count, (int)dc.MaxTextId, dc.DepartureControlCount));
            // The second language must hold the Text2 value of both rows.
            Assert.Equal(new[] { "Bremsen", "Bremsen" }, dc.Languages[1].AkTextData.Select(t => t.QuestionText));
            Assert.Equal((1, 1), ((int)dc.Languages[0].AkTextData[0].ResultMode, dc.Languages[0].AkTextData[0].ButtonMode));
        }

        [Theory]
        [InlineData(OrderTypes.SetRepairMode, false, true)]
        [InlineData(OrderTypes.ClearRepairMode, true, false)]
        public void RepairMode(OrderTypes type, bool before, bool after)
        {
            // The same 'F' module flips the repair mode flag. The module and the DaState row must
            // both show the value expected after the order.
            var state = Module('F', 32);
            state.Status.RepairMode = before;
            var (_, d, m) = Run(state, Xml(type));
            Assert.Equal((after, after), (m.Status.RepairMode, d.DaState[0].RepairMode));
        }

        [Fact]
        public void ClearCrashEndsThePassiveCrash()
        {
            // The sample's raw status 11 must become 3 and its crash and LED bits 0.
            var (_, d, m) = Run(Module(), Xml(OrderTypes.ClearCrash));
            Assert.Equal((3, (CrashAndLedStatus)0), ((int)m.Status.RawStatus, m.Status.CrashAndLedStatus));
            Assert.Equal((4, 5), (d.DaState[0].HybridStateBefore, d.DaState[0].HybridStateAfter)); // passive crash, crash reset
        }

        [Fact]
        public void TeachStartTeachStopWithTheProfileReadAndConfigCs()
        {
            // Teach start with profile 9 needs the CSIII flag. The module must be teaching with
            // profile Para2 "MG:9;FL:2;".
            var (_, d, m) = Run(Module(), Xml(OrderTypes.CsIIITeachStart, T("DaState", "HybridID=4711 CSIII_Profile=9"), true));
            Assert.Equal((true, "MG:9;FL:2;"), (m.CrashRemote.TeachRunning, m.CrashRemote.Profiles[0].Para2));
            Assert.Equal(("TEACH STARTED P:1", true), (d.DaState[0].CSIII_Message, d.DaState[0].CSIII_TeachRunning));

            var profiles = St + T("DaCsProfile", "ProfileNr=2 SetText=Crane Para1=TH:60; Para2=MG:8;");
            // The ConfigCs order sent during teaching must leave the single profile as it is.
            var (_, _, skipped) = Run(m, Xml(OrderTypes.ConfigCs, profiles, true));
            Assert.Single(skipped.CrashRemote.Profiles); // not while teaching

            (_, d, m) = Run(skipped, Xml(OrderTypes.CsIIITeachStop, St, true));
            Assert.Equal((false, "MG:14;FL:2;"), (m.CrashRemote.TeachRunning, m.CrashRemote.Profiles[0].Para2));
            // Teach stop must learn MG 14, shown in the profile, the message and CSIII_Profile.
            Assert.Equal(("TEACH STOPPED P:1 L:1 MG:14", "14"), (d.DaState[0].CSIII_Message, d.DaState[0].CSIII_Profile));

            (_, _, m) = Run(m, Xml(OrderTypes.ConfigCs, profiles, true));
            var written = m.CrashRemote.Profiles[1];
            // The same ConfigCs sent after stopping writes profile 2 as the second entry, and
            // SaveCount becomes 1.
            Assert.Equal(("Crane", "TH:60;", "MG:8;", 1), (written.Text, written.Para1, written.Para2, m.CrashRemote.SaveCount));
        }

        [Theory]
        [InlineData(OrderTypes.None, "", false, typeof(IndexOutOfRangeException))] // no DaOrders row
        [InlineData(OrderTypes.None, null, false, typeof(ArgumentNullException))] // empty XML
        [InlineData(OrderTypes.ReadLog, "", false, typeof(ArgumentException))]
        [InlineData(OrderTypes.Config, "", false, typeof(ArgumentException))]
        [InlineData(OrderTypes.CsIIITeachStart, "", false, typeof(ArgumentException))]
        [InlineData(OrderTypes.CsIIITeachStart | OrderTypes.CsIIITeachStop, "", true, typeof(ArgumentException))]
        [InlineData(OrderTypes.Config, "<DaConfiguration><SmartLockV2Cfg>1</SmartLockV2Cfg></DaConfiguration>", false, typeof(ArgumentException))]
        public void RefusedOrdersThrowAndLeaveTheConnectionFreeForTheNext(OrderTypes type, string tables, bool cs3, Type refusal)
        {
            // Null tables give an empty order string. OrderTypes.None gives a DataSetDa with only
            // the St row and no DaOrders row. Other rows build a normal order with St plus the
            // given tables.
            var order = tables == null ? "" : type == OrderTypes.None ? "<DataSetDa>" + St + "</DataSetDa>" : Xml(type, St + tables, cs3);
            // Both orders run inside one callback on the same connection. The GetStatus after the
            // refused order must succeed.
            var (thrown, next) = Harness.Connect(Module(), e => (Record.Exception(() => e.Proxy.ExecuteOrder(order)),
                e.Proxy.ExecuteOrder(Xml(OrderTypes.GetStatus))), out _);

            // IsType needs the exact exception type, not a subclass.
            Assert.IsType(refusal, thrown);
            Assert.True(next.Success);
        }

        /// <summary>The parts besides GetStatus, ReadHybridStateFlags, ReadTime and GetExtendedStatus.</summary>
        [Theory]
        [InlineData(OrderTypes.ReadLog, false, false, true, true, "GetCs3Version,ReadHybridLog,ReadCs3Log,SetReadLogDoneFlag,GetCs3Status")]
        [InlineData(OrderTypes.ReadLog, true, false, false, true, "ReadUniversalHybridLog,SetReadLogDoneFlag")]
        [InlineData(OrderTypes.ReadLog | OrderTypes.FirstInit, false, false, false, true, "SetBtr,ResetHybrid,SyncTime,SetModuleAddress," +
            "WriteMekmCrashMaster,InitMekmIdentTransponder,WritePredefinedTransponders,ClearCrash,ReadHybridLogBackwards,SetReadLogDoneFlag")]
        [InlineData(OrderTypes.Config | OrderTypes.ClearCrash, false, true, false, true,
            "ClearCrash,WriteConfig,ResetHybrid,WriteModPlusConfigByte1,WriteMasterCount,CommitUpdate")]
        [InlineData(OrderTypes.CellsQuick | OrderTypes.FirstInit, true, false, false, false, "SetBtr,ResetHybrid,SyncTime,EraseUniversalHybridLog," +
            "SetModuleAddress,WriteMekmCrashMaster,InitMekmIdentTransponder,WritePredefinedTransponders,ClearCrash,Update,CommitUpdate")]
        public void OrderBuilderChoosesTheParts(OrderTypes type, bool largeMemory, bool mek, bool cs3, bool masterCount, string parts)
        {
            // The table set holds counters, update, configuration and read log rows, so each order
            // type finds the tables its parts need.
            var data = new DataSetDa();
            var tables = Counters(0, -1) + Update(1, 0) + T("DaConfiguration", "ConfigByte=1") + T("DaReadLog", "Done=false");
            data.ReadXml(new StringReader(Xml(type, tables, cs3)));
            // The module kind is given through builder flags instead of a connected module.
            var builder = new OrderBuilder { OrderType = type, IsLargeMemHybrid = largeMemory, IsMekHybrid = mek, UsesMasterCount = masterCount };
            builder.SetDataSet(data);

            var always = new[] { "GetStatus", "ReadHybridStateFlags", "ReadTime", "GetExtendedStatus" };
            // The four parts every order has are filtered out. string.Join keeps BuildOrderParts'
            // order, so the order of the parts is asserted as well.
            Assert.Equal(parts, string.Join(",", builder.BuildOrderParts().Select(p => p.GetType().Name).Where(n => !always.Contains(n))));
        }

        [Fact]
        public void RetryStateConfirmsDatesGoingBackAndGivesUpOnUnstableReads()
        {
            var errors = new List<Level>();
            // Each DriverError raised by the retry state is recorded by its level.
            var retry = new ReadHybridLogRetryState(false);
            retry.DriverError += (s, e) => errors.Add(e.ErrorLevel);
            retry.ReportEntry(Day.AddDays(1));
            retry.ReportEntry(Day); // back in time: read thrice
            // A date earlier than the one before must be read again before it is accepted.
            Assert.True(retry.MustRetryCurrentEntry());
            retry.ReportEntry(Day);
            retry.ReportEntry(Day);
            // After three reads with the same date the entry is accepted, with a single WARNING.
            Assert.False(retry.MustRetryCurrentEntry());
            Assert.Equal(new[] { Level.WARNING }, errors);

            retry.ReportEntry(Day.AddDays(-1));
            // The read at day minus one counts as the first read. The cap of 100 only stops an
            // endless loop if the retry state never gives up.
            var reads = 1;
            while (retry.MustRetryCurrentEntry() && reads < 100)
            {
                retry.ReportEntry(Day.AddMinutes(reads++)); // never the same twice
            }
            Assert.Equal((45, Level.ERROR), (reads, errors.Last())); // 15 bursts of three reads, then given up
        }
    }
}
