// Stand-in for the firmware of a hybrid module and its boards: answers each command of the line protocol
// (command list at the top of stubs/CrashRemote.cs) from the ModuleState and changes the state as the command says.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.CrashRemote.CrashRemote;
using OBRELIA.Obdario.CrashRemote.Firmware;
using OBRELIA.Obdario.CrashRemote.V6;
using OBRELIA.Obdario.Hybrid;

namespace NetManager.Devices
{
    /// <summary>
    /// The command handler of one connection. <see cref="Handle"/> takes a request line and returns the text to send
    /// back (answer line with "\n", raw text, or null for nothing). Errors are answered "ERR &lt;exception&gt; &lt;message&gt;".
    /// Cursors of multi-step reads (CS-III log, GPS log dump, departure texts, firmware transfer) live here, per connection.
    /// </summary>
    public class ModuleCommands
    {
        /// <summary>What a module in its bootloader answers to application commands (neither OK nor ERR).</summary>
        public const string BootloaderAnswer = "BOOTLOADER";

        private const int MaxKeptCommands = 100;

        private static readonly HashSet<string> BootloaderCommands = new HashSet<string>
        {
            "DetectActivatedBootloader", "AtMegaBootloaderReadSerialNumber", "AtMegaBootloaderGetVersion",
            "FlashBegin", "FlashBlock", "FlashEnd", "SetAutoHoldMode", "SetHoldCommandFrequency",
            "DtrReset", "SelectController", "UnselectController",
            "AccGetStatus", "SendRawAccCommandWithDetachedResponse",
            "GetStagedHybridFlashStatus", "ClearStagedHybridFlashResult", "StartStagedHybridFlash",
            "V6GetInfo", "V6GetFirmwareInfoMekHybrid", "V6StartFirmwareUpdateMekHybrid",
            "V6GpsGetLog", "V6GpsGetLogContinue", "V6GpsReadLogStatusLine", "V6GpsReadNextPosition", "V6GpsLogAck"
        };

        private readonly ModuleState _state;
        private readonly ModuleSession _session;

        // CS-III log read (Cs3ReadLogEntries / Cs3ReadNextLogEntry)
        private List<Cs3LogRecord> _cs3Pending;
        private int _cs3Next;

        // GPS log dump (V6GpsGetLog .. V6GpsLogAck)
        private bool _gpsActive;
        private int _gpsBlock;
        private int _gpsPos;

        // departure control texts being received
        private AkReceive _akReceive;

        // firmware transfer (FlashBegin .. FlashEnd)
        private FlashTransfer _flash;

        public ModuleCommands(ModuleState state, ModuleSession session)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _session = session;
        }

        /// <summary>Handles one request line; returns the text to send (with line end) or null.</summary>
        public string Handle(string line)
        {
            string name;
            JsonElement[] args;
            try
            {
                ParseRequest(line, out name, out args);
            }
            catch (JsonException e)
            {
                return Error("ArgumentException", "Bad request: " + e.Message);
            }

            try
            {
                _state.Prepare();
                if (_state.Bootloader.Active && !BootloaderCommands.Contains(name))
                {
                    return BootloaderAnswer + "\n";
                }
                return Dispatch(name, new Args(name, args));
            }
            catch (ModuleReplyException e)
            {
                return Error(e.ExceptionName, e.Message);
            }
            catch (JsonException e)
            {
                return Error("ArgumentException", "Bad arguments to " + name + ": " + e.Message);
            }
            catch (ArgumentException e)
            {
                return Error("ArgumentException", e.Message);
            }
            catch (InvalidOperationException e)
            {
                return Error("ArgumentException", "Bad arguments to " + name + ": " + e.Message);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                // e.g. an inconsistent state file: the module reports an error instead of dropping the line
                return Error("ModuleErrorException", name + " failed in the module stand-in: " + e.Message);
            }
        }

        private static void ParseRequest(string line, out string name, out JsonElement[] args)
        {
            int space = line.IndexOf(' ');
            if (space < 0)
            {
                name = line.Trim();
                args = new JsonElement[0];
                return;
            }
            name = line.Substring(0, space);
            string json = line.Substring(space + 1).Trim();
            if (json.Length == 0)
            {
                args = new JsonElement[0];
                return;
            }
            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    throw new JsonException("the arguments are not a JSON array");
                }
                var list = new List<JsonElement>();
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    list.Add(element.Clone());
                }
                args = list.ToArray();
            }
        }

        private string Dispatch(string name, Args a)
        {
            switch (name)
            {
                // identity
                case "ObdarioInit":
                    return Ok(new ObdarioInitResponse
                    {
                        ModuleAddress = _state.Address,
                        HybridType = _state.HybridType,
                        HybridVersion = _state.HybridVersion,
                        ReadableVersion = _state.EffectiveReadableVersion,
                        MekmMasterEntry = _state.MekmMaster
                    });
                case "GetModuleAddress":
                    return Ok(_state.Address);
                case "ProgramModuleAddress":
                    _state.Address = a.Get<uint>(0);
                    return Ok();
                case "GetVersion":
                    return Ok(new GetVersionResponse
                    {
                        HybridType = _state.HybridType,
                        HybridVersion = _state.HybridVersion,
                        ReadableVersion = _state.EffectiveReadableVersion
                    });
                case "ReadMekmMaster":
                    return Ok(_state.MekmMaster);
                case "WriteMekmMaster":
                    _state.MekmMaster = a.Get<MekmMasterEntry>(0);
                    return Ok();

                // status, clock, counters
                case "GetModuleStatus":
                    return Ok(new ModuleStatus { RawStatus = _state.Status.RawStatus });
                case "GetExtendedModuleStatus":
                    return Ok(BuildExtendedStatus());
                case "ReadClock":
                    return Ok(ReadClock());
                case "ReadClockTimeDiff":
                    return Ok(_state.ClockOffsetSeconds);
                case "ReadBtrCount":
                    return Ok(_state.BtrCount);
                case "ReadEffBtrCount":
                    return Ok(_state.EffBtrCount);
                case "WriteBtrCount":
                    _state.BtrCount = CheckCounter(a.Get<long>(0));
                    return Ok();
                case "WriteClock":
                    _state.ClockOffsetSeconds = (long)Math.Round((a.Get<DateTime>(0) - DateTime.UtcNow).TotalSeconds);
                    _state.ClockValid = true;
                    return Ok();
                case "WriteEffBtrCount":
                    _state.EffBtrCount = CheckCounter(a.Get<long>(0));
                    return Ok();

                // logs and memory
                case "ReadMemoryPartiton":
                    return Ok(BuildMemoryPartition());
                case "ReadLogEntryFromEEProm":
                    return Ok(ReadEepromLog(a.Get<int>(0)));
                case "ReadConfigFromFlash":
                    RequireLargeMemory(name);
                    return Ok(_state.FlashLog.LogPointer.Value);
                case "ReadLogEntryFromFlash":
                    return Ok(ReadFlashLog(a.Get<int>(0)));
                case "EraseFlash":
                    RequireLargeMemory(name);
                    _state.FlashLog.Entries.Clear();
                    _state.FlashLog.LogPointer = ModuleState.FlashFirstPos;
                    _state.FlashLog.EraseCount++;
                    return Ok(true);

                case "WriteMemoryPartition":
                    // large memory too: transponders and masters (its log lies in the flash, see BuildMemoryPartition)
                    WriteMemoryPartition(a.Get<int>(0), a.Get<int>(1), a.Get<int>(2));
                    return Ok();

                // configuration and transponders
                case "ReadConfigByte":
                    return Ok(_state.ConfigByte);
                case "WriteConfigByte":
                    _state.ConfigByte = a.Get<byte>(0);
                    return Ok();
                case "WriteRelaisTime":
                    _state.RelaisTime = a.Get<int>(0);
                    return Ok();
                case "WriteRelaisAnsTime":
                    Require(_state.Capabilities.SupportsTwoRelaisCommands(), name);
                    _state.RelaisAnsTime = a.Get<int>(0);
                    return Ok();
                case "WriteDmTimes":
                    _state.DmTimes = a.Get<byte[]>(0);
                    return Ok();
                case "ReadConfigBlock0":
                    return Ok(_state.ConfigBlock0);
                case "ReadConfigBlock1":
                    CheckConfigBlock1Address(a.Get<int>(0));
                    return Ok(_state.ConfigBlock1);
                case "WriteConfigBlock1":
                    CheckConfigBlock1Address(a.Get<int>(0));
                    _state.ConfigBlock1 = a.Get<ConfigBlock1>(1) ?? throw new ArgumentException("No config block 1 given");
                    return Ok();
                case "WriteEEPromData12ByteTransponder":
                    WriteTransponder(a);
                    return Ok();
                case "WriteEventsTimer":
                    _state.EventsTimer = a.Get<EventsTimerConfiguration>(0) ?? throw new ArgumentException("No events timer configuration given");
                    return Ok();
                case "ReadMaintenanceTimerDuration":
                    Require(_state.Capabilities.SupportsF10Commands(), name);
                    return Ok(MaintenanceDurations(a.Get<MaintenanceTimerType>(0)));
                case "WriteMaintenanceTimerDuration":
                    Require(_state.Capabilities.SupportsF10Commands(), name);
                    WriteMaintenanceDurations(a);
                    return Ok();
                case "ReadMaintenanceTimerTime":
                    Require(_state.Capabilities.SupportsF10Commands(), name);
                    return Ok(_state.Maintenance.Uvv);
                case "WriteMaintenanceTimerTime":
                    Require(_state.Capabilities.SupportsF10Commands(), name);
                    _state.Maintenance.Uvv = new MaintenanceTimerTimeConfig
                    {
                        WarningTime = a.Get<DateTime>(0),
                        AlarmTime = a.Get<DateTime>(1),
                        DueTime = a.Get<DateTime>(2)
                    };
                    return Ok();
                case "WriteModPlusConfigByte1":
                    Require(_state.Capabilities.IsMEKHybrid(), name);
                    _state.ModPlusConfigByte1 = a.Get<byte>(0);
                    return Ok();
                case "SmartLockReadConfigByte1":
                    Require(_state.Capabilities.IsSmartLock(), name);
                    return Ok(_state.SmartLock.ConfigByte1);
                case "SmartLockWriteConfigByte1":
                    Require(_state.Capabilities.IsSmartLock(), name);
                    _state.SmartLock.ConfigByte1 = a.Get<ConfigByte1Bits>(0);
                    return Ok();
                case "SmartLockReadSerialNumber":
                    Require(_state.Capabilities.SupportsSmartLockSerialNumber(), name);
                    return Ok(_state.SmartLock.SerialNumber);

                // relays, LEDs, crash, reset
                case "SetRelaisAndLed":
                    SetRelaisAndLed(a);
                    return Ok();
                case "SpecialFunction":
                    SpecialFunction(a.Get<SpecialFunctionRequest>(0));
                    return Ok();
                case "ClearCrash":
                    _state.Status.RawStatus = (byte)(_state.Status.RawStatus & ~0x08);
                    _state.Status.CrashAndLedStatus &= ~(CrashAndLedStatus.ActiveCrash | CrashAndLedStatus.PassiveCrash);
                    return Ok();
                case "ResetHybrid":
                    _state.ResetCount++;
                    return Ok();
                case "SetAutoHoldMode":
                    _state.Leds.AutoHoldMode = a.Get<HoldMode>(0);
                    return Ok();
                case "SetHoldCommandFrequency":
                    _state.Leds.HoldCommandFrequency = a.Get<int>(0);
                    return Ok();

                // bootloader and IO board
                case "DetectActivatedBootloader":
                    return Ok(DetectBootloader());
                case "AtMegaBootloaderReadSerialNumber":
                    Require(_state.Bootloader.Active && _state.Bootloader.Type.IsAtMega() &&
                            _state.Bootloader.Type != BootloaderType.Seh, name);
                    return Ok(_state.Bootloader.SerialNumber);
                case "AtMegaBootloaderGetVersion":
                    Require(_state.Bootloader.Active && _state.Bootloader.Type.IsAtMega(), name);
                    return Ok(_state.Bootloader.Version);
                case "DtrReset":
                    return DtrReset();
                case "SelectController":
                case "UnselectController":
                    RequireIoBoard();
                    return Ok();

                // ACC
                case "AccGetStatus":
                    RequireAcc(name);
                    return Ok(new AccGetStatusResponse { Version = _state.Acc.Version, IpStatus = _state.Acc.IpStatus });
                case "SendRawAccCommandWithDetachedResponse":
                    RequireAcc(name);
                    ReceiveAccCommand(a.Get<string>(0));
                    return Ok();
                case "AccAkTextStartReceive":
                    RequireAcc(name);
                    AkStart(a);
                    return Ok();
                case "AccAkTextData":
                    RequireAcc(name);
                    AkData(a);
                    return Ok();
                case "AccAkTextEndReceive":
                    RequireAcc(name);
                    AkEnd();
                    return Ok();

                // staged flashing and firmware transfer
                case "GetStagedHybridFlashStatus":
                    RequireStagedFlash(name);
                    if (_state.StagedFlash.RejectStatusRequest)
                    {
                        throw new ModuleReplyException("AccNAKException", "Staged flash status request rejected");
                    }
                    return Ok(new StagedHybridFlashStatus
                    {
                        StatusCode = _state.StagedFlash.StatusCode,
                        ModuleState = _state.StagedFlash.ModuleState,
                        StartMode = _state.StagedFlash.StartMode
                    });
                case "ClearStagedHybridFlashResult":
                    RequireStagedFlash(name);
                    if (_state.StagedFlash.StatusCode == HybFwStatusCode.STATUS_CODE_SET_FINISHED ||
                        _state.StagedFlash.StatusCode == HybFwStatusCode.STATUS_CODE_SET_ERROR)
                    {
                        _state.StagedFlash.StatusCode = HybFwStatusCode.STATUS_CODE_NONE;
                    }
                    return Ok();
                case "StartStagedHybridFlash":
                    RequireStagedFlash(name);
                    return Ok(StartStagedImage());
                case "FlashBegin":
                    FlashBegin(a);
                    return Ok();
                case "FlashBlock":
                    FlashBlock(a.Get<int>(0), a.Get<byte[]>(1));
                    return Ok();
                case "FlashEnd":
                    FlashEnd();
                    return Ok();

                // CS-III over the IF bus
                case "SendRawIfCommand":
                case "SendRawIfCommandWithDetachedResponse":
                    RequireCs3(name);
                    ReceiveIfCommand(a.Get<IfEndpoints>(0), a.Get<int>(1), a.Get<string>(2));
                    return Ok();
                case "Cs3SetClock":
                    RequireCs3(name);
                    _state.CrashRemote.ClockOffsetSeconds = (long)Math.Round((a.Get<DateTime>(0) - DateTime.UtcNow).TotalSeconds);
                    return Ok();
                case "Cs3ReadStatus":
                    RequireCs3(name);
                    return Ok(Cs3Status());
                case "Cs3ReadModuleID":
                    RequireCs3(name);
                    return Ok(_state.CrashRemote.ModuleId);
                case "Cs3StartTeach":
                    RequireCs3(name);
                    return Ok(Cs3StartTeach(a.Get<int>(0)));
                case "Cs3StopTeach":
                    RequireCs3(name);
                    return Ok(Cs3StopTeach(a.Get<int>(0)));
                case "Cs3ReadProfile":
                    RequireCs3(name);
                    return Ok(Cs3ReadProfile(a.Get<int>(0)));
                case "Cs3ReadLogEntries":
                    RequireCs3(name);
                    return Ok(Cs3ReadLogEntries(a.Get<DateTime>(0), a.Get<DateTime>(1), a.Get<int>(2)));
                case "Cs3ReadNextLogEntry":
                    RequireCs3(name);
                    return Ok(Cs3NextPending());
                case "Cs3ReadLastLogEntry":
                    RequireCs3(name);
                    return Ok(Cs3ReadLast());

                // V6
                case "V6GetInfo":
                    RequireV6(name);
                    return Ok(BuildV6Info());
                case "V6GetFirmwareInfoMekHybrid":
                    RequireV6(name);
                    return Ok(new V6FirmwareInfoMekHybrid
                    {
                        FlashStatus = StagedImageReady() ? "FW-REC-READY" : "FW-REC-IDLE",
                        StartMode = _state.StagedFlash.StartMode
                    });
                case "V6StartFirmwareUpdateMekHybrid":
                    RequireV6(name);
                    if (!StartStagedImage())
                    {
                        throw new ModuleReplyException("ModuleErrorException", "No staged firmware to start");
                    }
                    return Ok();
                case "V6GpsGetLog":
                    RequireV6(name);
                    _gpsActive = true;
                    _gpsBlock = 0;
                    _gpsPos = 0;
                    return Ok();
                case "V6GpsGetLogContinue":
                    RequireV6(name);
                    GpsContinue(a.Get<string>(0));
                    return Ok();
                case "V6GpsReadLogStatusLine":
                    RequireV6(name);
                    return Ok(GpsStatusLine());
                case "V6GpsReadNextPosition":
                    RequireV6(name);
                    return Ok(GpsNextPosition());
                case "V6GpsLogAck":
                    RequireV6(name);
                    GpsAck();
                    return Ok();

                default:
                    throw new ModuleReplyException("CommandNotSupportedException", name);
            }
        }

        #region Answers

        private static string Ok()
        {
            return "OK\n";
        }

        private static string Ok(object value)
        {
            string json = value == null ? "null" : JsonSerializer.Serialize(value, value.GetType(), Wire.Options);
            return "OK " + json + "\n";
        }

        private static string Error(string exceptionName, string message)
        {
            string text = (message ?? "").Replace("\r", " ").Replace("\n", " ");
            return "ERR " + exceptionName + " " + text + "\n";
        }

        private void Require(bool condition, string command)
        {
            if (!condition)
            {
                throw new ModuleReplyException("CommandNotSupportedException",
                    command + " not supported by " + _state.EffectiveReadableVersion);
            }
        }

        private void RequireLargeMemory(string command)
        {
            Require(_state.Capabilities.UsesLargeMemory(), command);
        }

        private void RequireIoBoard()
        {
            if (!_state.IoBoard)
            {
                // no IO board on the line: nobody answers
                throw new ModuleReplyException("ResponseTimeoutException", "No IO board");
            }
        }

        private void RequireAcc(string command)
        {
            Require(_state.Acc.Fitted, command + " (no ACC)");
        }

        private void RequireCs3(string command)
        {
            Require(!_state.Capabilities.IsSmartLock(), command);
            if (!_state.CrashRemote.Fitted)
            {
                throw new ModuleReplyException("SubModuleNotRespondingException", "Crash Remote not responding");
            }
        }

        private void RequireV6(string command)
        {
            if (!_state.V6.Fitted)
            {
                // no V6 board: the request stays unanswered
                throw new ModuleReplyException("ResponseTimeoutException", "No answer to " + command + " (no V6 board)");
            }
        }

        private bool StagedFlashSupported()
        {
            var caps = _state.Capabilities;
            if (caps.IsSmartLock())
            {
                return false;
            }
            return caps.IsMEKHybrid() ? _state.V6.Fitted : _state.Acc.Fitted;
        }

        private void RequireStagedFlash(string command)
        {
            Require(StagedFlashSupported(), command + " (no staged flash)");
        }

        private static long CheckCounter(long value)
        {
            if (value < 0 || value > ModuleState.MaxCounter)
            {
                throw new ModuleReplyException("ModuleErrorException", "Counter value out of range: " + value);
            }
            return value;
        }

        #endregion

        #region Status and clock

        private GetExtendedModuleStatusResponse BuildExtendedStatus()
        {
            var status = _state.Status;
            bool reports = status.Battery != null;
            byte? due = reports ? status.MaintenanceTimerDue ?? ComputeUvvState() : null;
            byte? bhz = reports ? status.MaintenanceTimerBhz ?? ComputeDurationState(_state.BtrCount, _state.Maintenance.Runtime) : null;
            byte? effBhz = reports ? status.MaintenanceTimerEffBhz ?? ComputeDurationState(_state.EffBtrCount, _state.Maintenance.EffectiveRuntime) : null;
            byte statusAddress = (byte)(_state.Address & 0xFF);
            var raw = new byte[]
            {
                status.RawStatus,
                statusAddress,
                (byte)status.CrashAndLedStatus,
                status.Battery ?? 0xFF,
                (byte)((status.RepairMode ? 0x80 : 0) | ((due ?? 0) & 0x0F)),
                (byte)(((bhz ?? 0) << 4) | ((effBhz ?? 0) & 0x0F)),
                status.D6Data,
                status.D7Data
            };
            return new GetExtendedModuleStatusResponse
            {
                RawData = raw,
                ModuleStatus = new ModuleStatus { RawStatus = status.RawStatus },
                StatusAddress = statusAddress,
                CrashAndLedStatus = status.CrashAndLedStatus,
                Battery = status.Battery,
                RepairMode = reports && status.RepairMode,
                MaintenanceTimerDue = due,
                MaintenanceTimerBhz = bhz,
                MaintenanceTimerEffBhz = effBhz,
                D6Data = status.D6Data,
                D7Data = status.D7Data
            };
        }

        /// <summary>0 none, 1 warning, 2 alarm, 3 due (null when the module has no maintenance timers).</summary>
        private byte? ComputeDurationState(long counter, MaintenanceTimerDurationConfig durations)
        {
            if (!_state.Capabilities.SupportsF10Commands())
            {
                return null;
            }
            if (durations.DueDuration > 0 && counter >= durations.DueDuration)
            {
                return 3;
            }
            if (durations.AlarmDuration > 0 && counter >= durations.AlarmDuration)
            {
                return 2;
            }
            if (durations.WarningDuration > 0 && counter >= durations.WarningDuration)
            {
                return 1;
            }
            return 0;
        }

        private byte? ComputeUvvState()
        {
            if (!_state.Capabilities.SupportsF10Commands())
            {
                return null;
            }
            var now = ModuleClock();
            var uvv = _state.Maintenance.Uvv;
            if (uvv.DueTime != null && now >= uvv.DueTime.Value)
            {
                return 3;
            }
            if (uvv.AlarmTime != null && now >= uvv.AlarmTime.Value)
            {
                return 2;
            }
            if (uvv.WarningTime != null && now >= uvv.WarningTime.Value)
            {
                return 1;
            }
            return 0;
        }

        private DateTime ModuleClock()
        {
            var now = DateTime.UtcNow.AddSeconds(_state.ClockOffsetSeconds);
            now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
            return now;
        }

        private DateTime ReadClock()
        {
            if (!_state.ClockValid)
            {
                throw new ModuleReplyException("FormatException", "Hybrid time format");
            }
            return ModuleClock();
        }

        private void SetRelaisAndLed(Args a)
        {
            Require(_state.Capabilities.SupportsTwoRelaisCommands(), "SetRelaisAndLed");
            var status = a.Get<ModuleStatus>(0);
            var crashAndLed = a.Get<CrashAndLedStatus>(1);
            var battery = a.Get<byte?>(2);
            bool repairMode = a.Get<bool>(3);
            if (status != null)
            {
                _state.Status.RawStatus = status.RawStatus;
            }
            _state.Status.CrashAndLedStatus = crashAndLed;
            if (battery != null)
            {
                _state.Status.Battery = battery;
            }
            _state.Status.RepairMode = repairMode;
        }

        private void SpecialFunction(SpecialFunctionRequest request)
        {
            Require(_state.Capabilities.SupportsSpecialFunction(), "SpecialFunction");
            _state.Leds.Led1 = (request & SpecialFunctionRequest.Led1) != 0;
            _state.Leds.Led2 = (request & SpecialFunctionRequest.Led2) != 0;
            _state.Leds.SpecialFunctionCount++;
        }

        private string DtrReset()
        {
            _state.ResetCount++;
            // no answer line; an IO board announces its restart
            return _state.IoBoard ? "StartSystem\nIO-System ready\n\r" : null;
        }

        #endregion

        #region Logs and memory

        private MemoryPartition BuildMemoryPartition()
        {
            var p = _state.MemoryPartition;
            var result = new MemoryPartition
            {
                LogPointerValid = p.LogPointerValid,
                UpperTransponderBound = p.UpperTransponderBound,
                MaxMasterCount = p.MaxMasterCount,
                MaxUserCount = p.MaxUserCount
            };
            if (_state.Capabilities.UsesLargeMemory())
            {
                // large memory: the log lies in the flash (4..65535, growing upwards)
                int pointer = _state.FlashLog.LogPointer.Value;
                result.LowerLogBound = ModuleState.FlashFirstPos;
                result.UpperLogBound = ModuleState.FlashLastPos;
                result.NewestLogEntryPos = pointer == ModuleState.FlashFirstPos ? ModuleState.FlashLastPos : pointer - 1;
                result.OldestAndNextLogEntryPos = pointer;
            }
            else
            {
                result.LowerLogBound = p.LowerLogBound;
                result.UpperLogBound = p.UpperLogBound;
                result.NewestLogEntryPos = _state.NewestEepromLogPos;
                result.OldestAndNextLogEntryPos = _state.OldestAndNextEepromLogPos;
            }
            return result;
        }

        private void WriteMemoryPartition(int logSize, int transponderCount, int masterCount)
        {
            var block0 = _state.ConfigBlock0;
            int dataCells = block0.ConfigBlock1Address + 1 - block0.NumberOfConfigBlocks;
            if (logSize < 2 || masterCount > transponderCount || transponderCount + logSize > dataCells)
            {
                throw new ModuleReplyException("ModuleErrorException", string.Format(CultureInfo.InvariantCulture,
                    "Partition {0} transponders + {1} log entries does not fit {2} cells", transponderCount, logSize, dataCells));
            }
            var p = _state.MemoryPartition;
            p.LogPointerValid = true;
            p.UpperTransponderBound = transponderCount - 1;
            p.LowerLogBound = transponderCount;
            p.UpperLogBound = transponderCount + logSize - 1;
            p.MaxMasterCount = masterCount;
            p.MaxUserCount = transponderCount - masterCount;
            _state.EepromLog.Clear();
            _state.Transponders.RemoveAll(c => c.Position >= transponderCount);
        }

        private LogEntry ReadEepromLog(int position)
        {
            Require(!_state.Capabilities.UsesLargeMemory(), "ReadLogEntryFromEEProm");
            var p = _state.MemoryPartition;
            if (position < p.LowerLogBound || position > p.UpperLogBound)
            {
                throw new ModuleReplyException("ModuleErrorException",
                    string.Format(CultureInfo.InvariantCulture, "Log position {0:X4} outside {1:X4}..{2:X4}",
                        position, p.LowerLogBound, p.UpperLogBound));
            }
            return ToLogEntry(_state.EepromLogAt(position));
        }

        private LogEntry ReadFlashLog(int position)
        {
            RequireLargeMemory("ReadLogEntryFromFlash");
            if (position < ModuleState.FlashFirstPos || position > ModuleState.FlashLastPos)
            {
                throw new ModuleReplyException("ModuleErrorException",
                    string.Format(CultureInfo.InvariantCulture, "Flash position {0:X4} outside {1:X4}..{2:X4}",
                        position, ModuleState.FlashFirstPos, ModuleState.FlashLastPos));
            }
            return ToLogEntry(_state.FlashLogAt(position));
        }

        /// <summary>The entry as the connection gets it; null or an end marker record: an end marker.</summary>
        public static LogEntry ToLogEntry(LogRecord record)
        {
            if (record == null || record.EndMarker)
            {
                return new LogEntry
                {
                    EndMarker = true,
                    Transponder = -1,
                    Date = null,
                    RawData = record?.RawData ?? EndMarkerBytes()
                };
            }
            var entry = new LogEntry
            {
                Transponder = record.Transponder,
                Date = record.Date,
                RawData = record.RawData ?? EncodeLogRecord(record)
            };
            if (record.Crash != null)
            {
                entry.IsCrashWithData = true;
                entry.CrashClass = record.Crash.Class;
                entry.CrashClassAcceleration = record.Crash.ClassAcceleration;
                entry.CrashClassMicrophone = record.Crash.ClassMicrophone;
                entry.CrashIntensityAcceleration = record.Crash.IntensityAcceleration;
                entry.CrashDurationAcceleration = record.Crash.DurationAcceleration;
                entry.CrashIntensityMicrophone = record.Crash.IntensityMicrophone;
                entry.CrashDurationMicrophone = record.Crash.DurationMicrophone;
            }
            return entry;
        }

        private static byte[] EndMarkerBytes()
        {
            var raw = new byte[12];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = 0xFF;
            }
            return raw;
        }

        /// <summary>
        /// The stand-in's own 12-byte layout: bytes 0-4 transponder (40-bit two's complement, big-endian),
        /// 5-10 year-2000, month, day, hour, minute, second (all 0xFF: invalid date), 11 crash class (0: none).
        /// </summary>
        public static byte[] EncodeLogRecord(LogRecord record)
        {
            var raw = new byte[12];
            long t = record.Transponder;
            for (int i = 4; i >= 0; i--)
            {
                raw[i] = (byte)(t & 0xFF);
                t >>= 8;
            }
            if (record.Date != null)
            {
                var d = record.Date.Value;
                raw[5] = (byte)(d.Year - 2000);
                raw[6] = (byte)d.Month;
                raw[7] = (byte)d.Day;
                raw[8] = (byte)d.Hour;
                raw[9] = (byte)d.Minute;
                raw[10] = (byte)d.Second;
            }
            else
            {
                for (int i = 5; i <= 10; i++)
                {
                    raw[i] = 0xFF;
                }
            }
            raw[11] = (byte)(record.Crash?.Class ?? 0);
            return raw;
        }

        #endregion

        #region Configuration and transponders

        private void CheckConfigBlock1Address(int address)
        {
            if (address != _state.ConfigBlock0.ConfigBlock1Address)
            {
                throw new ModuleReplyException("ModuleErrorException",
                    "No config block 1 at address " + address + " (it is at " + _state.ConfigBlock0.ConfigBlock1Address + ")");
            }
        }

        private void WriteTransponder(Args a)
        {
            int position = a.Get<int>(0);
            var cell = new TransponderCell
            {
                Position = position,
                Transponder = a.Get<long>(1),
                Active = a.Get<bool>(2),
                HasExpiry = a.Get<bool>(3),
                UserType = a.Get<UserType>(4),
                Expiry = a.Get<DateTime>(5)
            };
            if (position < 0 || position > _state.MemoryPartition.UpperTransponderBound)
            {
                throw new ModuleReplyException("ModuleErrorException",
                    "Transponder position " + position + " outside 0.." + _state.MemoryPartition.UpperTransponderBound);
            }
            _state.Transponders.RemoveAll(c => c.Position == position);
            _state.Transponders.Add(cell);
            _state.Transponders.Sort((x, y) => x.Position.CompareTo(y.Position));
        }

        private MaintenanceTimerDurationConfig MaintenanceDurations(MaintenanceTimerType type)
        {
            return type == MaintenanceTimerType.EffectiveRuntime ? _state.Maintenance.EffectiveRuntime : _state.Maintenance.Runtime;
        }

        private void WriteMaintenanceDurations(Args a)
        {
            var type = a.Get<MaintenanceTimerType>(0);
            var config = new MaintenanceTimerDurationConfig
            {
                WarningDuration = CheckCounter(a.Get<long>(1)),
                AlarmDuration = CheckCounter(a.Get<long>(2)),
                DueDuration = CheckCounter(a.Get<long>(3))
            };
            if (type == MaintenanceTimerType.EffectiveRuntime)
            {
                _state.Maintenance.EffectiveRuntime = config;
            }
            else
            {
                _state.Maintenance.Runtime = config;
            }
        }

        #endregion

        #region ACC and departure control

        private void ReceiveAccCommand(string command)
        {
            command = command ?? "";
            _state.Acc.Commands.Add(command);
            if (_state.Acc.Commands.Count > MaxKeptCommands)
            {
                _state.Acc.Commands.RemoveRange(0, _state.Acc.Commands.Count - MaxKeptCommands);
            }
            var fields = SplitFields(command);
            if (fields.ContainsKey("Mode"))
            {
                _state.Acc.Config = fields;
            }
        }

        /// <summary>"KEY:value;KEY:value;" into a dictionary (fields without ':' are skipped).</summary>
        public static Dictionary<string, string> SplitFields(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (var part in (text ?? "").Split(';'))
            {
                int colon = part.IndexOf(':');
                if (colon > 0)
                {
                    result[part.Substring(0, colon).Trim()] = part.Substring(colon + 1);
                }
            }
            return result;
        }

        private void AkStart(Args a)
        {
            var receive = new AkReceive
            {
                Crc = a.Get<ushort>(0),
                NumLanguages = a.Get<byte>(1),
                MaxTextId = a.Get<byte>(2),
                DepartureControlCount = a.Get<int>(3)
            };
            receive.Texts = new AkTextData[receive.NumLanguages, receive.MaxTextId];
            _akReceive = receive;
        }

        private void AkData(Args a)
        {
            if (_akReceive == null)
            {
                throw new ModuleReplyException("AccNAKException", "No departure text transfer started");
            }
            int language = a.Get<byte>(0);
            int text = a.Get<byte>(1);
            var data = a.Get<AkTextData>(2);
            if (language < 1 || language > _akReceive.NumLanguages || text < 1 || text > _akReceive.MaxTextId || data == null)
            {
                throw new ModuleReplyException("AccNAKException", "Departure text " + language + "/" + text + " out of range");
            }
            _akReceive.Texts[language - 1, text - 1] = data;
        }

        private void AkEnd()
        {
            var receive = _akReceive;
            _akReceive = null;
            if (receive == null)
            {
                throw new ModuleReplyException("AccNAKException", "No departure text transfer started");
            }
            var collection = new AkTextCollection();
            for (int l = 0; l < receive.NumLanguages; l++)
            {
                var language = new AkLanguage();
                for (int t = 0; t < receive.MaxTextId; t++)
                {
                    var text = receive.Texts[l, t];
                    if (text == null)
                    {
                        throw new ModuleReplyException("AccNAKException", "Departure text " + (l + 1) + "/" + (t + 1) + " missing");
                    }
                    language.AkTextData.Add(text);
                }
                collection.Languages.Add(language);
            }
            if (collection.CalculateCrc() != receive.Crc)
            {
                throw new ModuleReplyException("AccNAKException", "Departure texts CRC mismatch");
            }
            _state.DepartureControl = new DepartureControlState
            {
                Crc = receive.Crc,
                MaxTextId = receive.MaxTextId,
                DepartureControlCount = receive.DepartureControlCount,
                Languages = collection.Languages,
                ReceivedAt = DateTime.UtcNow
            };
        }

        #endregion

        #region Staged flashing and firmware transfer

        private bool IsAtMegaModule()
        {
            if (_state.Bootloader.Active)
            {
                return _state.Bootloader.Type.IsAtMega();
            }
            return _state.Capabilities.IsSmartLock() || _state.Capabilities.IsMEKHybrid();
        }

        private void FlashBegin(Args a)
        {
            var transfer = new FlashTransfer
            {
                Kind = a.Get<string>(0),
                HybridType = a.Get<byte>(1),
                HybridVersion = a.Get<byte>(2),
                Length = a.Get<int>(3),
                Staged = a.Get<bool>(4),
                StartMode = a.Get<FirmwareStartMode?>(5)
            };
            bool atMegaImage = transfer.Kind == "AtMega1284" || transfer.Kind == "SmartLockV1";
            bool galnetorImage = transfer.Kind == "F" || transfer.Kind == "DNew" || transfer.Kind == "DOld";
            if (!atMegaImage && !galnetorImage)
            {
                throw new ModuleReplyException("ModuleErrorException", "Unknown firmware kind " + transfer.Kind);
            }
            if (atMegaImage != IsAtMegaModule())
            {
                throw new ModuleReplyException("ModuleErrorException",
                    "Firmware kind " + transfer.Kind + " does not fit " + _state.EffectiveReadableVersion);
            }
            if (transfer.Staged)
            {
                RequireStagedFlash("FlashBegin (staged)");
            }
            if (transfer.Length < 0 || transfer.Length > 16 * 1024 * 1024)
            {
                throw new ModuleReplyException("ModuleErrorException", "Bad firmware length " + transfer.Length);
            }
            transfer.Data = new byte[transfer.Length];
            transfer.Received = new bool[transfer.Length];
            _flash = transfer;
        }

        private void FlashBlock(int offset, byte[] data)
        {
            if (_flash == null)
            {
                throw new ModuleReplyException("ModuleErrorException", "FlashBlock without FlashBegin");
            }
            data = data ?? new byte[0];
            if (offset < 0 || offset + data.Length > _flash.Length)
            {
                throw new ModuleReplyException("ModuleErrorException", "Firmware block at " + offset + " outside the image");
            }
            Array.Copy(data, 0, _flash.Data, offset, data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                _flash.Received[offset + i] = true;
            }
        }

        private void FlashEnd()
        {
            var transfer = _flash;
            _flash = null;
            if (transfer == null)
            {
                throw new ModuleReplyException("ModuleErrorException", "FlashEnd without FlashBegin");
            }
            if (Array.IndexOf(transfer.Received, false) >= 0)
            {
                throw new ModuleReplyException("ModuleErrorException", "Firmware image incomplete");
            }
            var info = new FirmwareInfo
            {
                Kind = transfer.Kind,
                HybridType = transfer.HybridType,
                HybridVersion = transfer.HybridVersion,
                Length = transfer.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(transfer.Data)),
                Staged = transfer.Staged,
                StartMode = transfer.StartMode,
                ReceivedAt = DateTime.UtcNow
            };
            _state.Firmware.History.Add(info);
            if (transfer.Staged)
            {
                _state.StagedFlash.Image = info;
                _state.StagedFlash.StatusCode = HybFwStatusCode.STATUS_CODE_SET_READY;
                _state.StagedFlash.StartMode = transfer.StartMode ?? FirmwareStartMode.NoStart;
            }
            else
            {
                RunImage(info);
            }
        }

        /// <summary>
        /// The running bootloader; a MEK hybrid's AtMega bootloader while its V6 holds a staged image ready (the V6
        /// is flashing it) answers without its kind: Undetermined.
        /// </summary>
        private BootloaderType DetectBootloader()
        {
            if (!_state.Bootloader.Active)
            {
                return BootloaderType.None;
            }
            return _state.Bootloader.Type == BootloaderType.MekHybrid && StagedImageReady()
                ? BootloaderType.Undetermined
                : _state.Bootloader.Type;
        }

        /// <summary>
        /// What the IO controller does once no connection runs: a staged image with start mode
        /// ApplicationStartedIfIdleNoOrders is started (the module restarts with it).
        /// </summary>
        public void WhenIdle()
        {
            _state.Prepare();
            if (_state.StagedFlash.StartMode == FirmwareStartMode.ApplicationStartedIfIdleNoOrders)
            {
                StartStagedImage();
            }
        }

        private bool StagedImageReady()
        {
            return _state.StagedFlash.Image != null && _state.StagedFlash.StatusCode == HybFwStatusCode.STATUS_CODE_SET_READY;
        }

        /// <summary>Starts the staged image (the module restarts with it); false when none is ready.</summary>
        private bool StartStagedImage()
        {
            if (!StagedImageReady())
            {
                return false;
            }
            var image = _state.StagedFlash.Image;
            _state.StagedFlash.Image = null;
            _state.StagedFlash.StatusCode = HybFwStatusCode.STATUS_CODE_SET_FINISHED;
            RunImage(image);
            return true;
        }

        /// <summary>The module restarts and runs the image: it takes the image's type and version.</summary>
        private void RunImage(FirmwareInfo info)
        {
            info.StartedAt = DateTime.UtcNow;
            _state.Firmware.Flashed = info;
            _state.HybridType = info.HybridType;
            _state.HybridVersion = info.HybridVersion;
            _state.ReadableVersion = null;
            _state.Bootloader.Active = false;
        }

        #endregion

        #region CS-III

        private string Cs3Status()
        {
            var cs = _state.CrashRemote;
            int flags = (cs.StatusFlags & ~0x01) | (cs.TeachRunning ? 0x01 : 0);
            // "Z;ST:1E92;MP:60;" (stubs/CrashRemote.cs)
            string extra = cs.StatusExtra ?? "";
            if (extra.Length > 0 && !extra.EndsWith(";", StringComparison.Ordinal))
            {
                extra += ";";
            }
            return string.Format(CultureInfo.InvariantCulture, "Z;ST:{0:X4};{1}", flags, extra);
        }

        private string Cs3StartTeach(int profileNr)
        {
            var cs = _state.CrashRemote;
            if (cs.TeachRunning)
            {
                return string.Format(CultureInfo.InvariantCulture, "TEACH RUNNING P:{0}", cs.TeachProfileNr);
            }
            cs.TeachRunning = true;
            cs.TeachProfileNr = profileNr;
            return string.Format(CultureInfo.InvariantCulture, "TEACH STARTED P:{0}", profileNr);
        }

        private string Cs3StopTeach(int detectionLevel)
        {
            var cs = _state.CrashRemote;
            if (!cs.TeachRunning)
            {
                return "TEACH NOT RUNNING";
            }
            cs.TeachRunning = false;
            var profile = Cs3Profile(cs.TeachProfileNr == 0 ? detectionLevel : cs.TeachProfileNr, true);
            if (cs.TeachMicGain != null)
            {
                var para2 = ParsePara2(profile.Para2);
                para2.MicGain = cs.TeachMicGain.Value;
                profile.Para2 = "MG:" + para2.MicGain.ToString(CultureInfo.InvariantCulture) + ";" + (para2.Other ?? "");
            }
            return string.Format(CultureInfo.InvariantCulture, "TEACH STOPPED P:{0} L:{1} MG:{2}",
                profile.ProfileNr, detectionLevel, ParsePara2(profile.Para2).MicGain);
        }

        private Cs3ProfileState Cs3Profile(int profileNr, bool create)
        {
            foreach (var profile in _state.CrashRemote.Profiles)
            {
                if (profile.ProfileNr == profileNr)
                {
                    return profile;
                }
            }
            var result = new Cs3ProfileState { ProfileNr = profileNr, Text = "", Para1 = "", Para2 = "" };
            if (create)
            {
                _state.CrashRemote.Profiles.Add(result);
                _state.CrashRemote.Profiles.Sort((x, y) => x.ProfileNr.CompareTo(y.ProfileNr));
            }
            return result;
        }

        private Cs3Profile Cs3ReadProfile(int profileNr)
        {
            var profile = Cs3Profile(profileNr, false);
            return new Cs3Profile
            {
                ProfileNr = profile.ProfileNr,
                Para1 = profile.Para1,
                Para2 = ParsePara2(profile.Para2)
            };
        }

        /// <summary>"MG:12;TH:40;" into MicGain 12 and Other "TH:40;".</summary>
        public static Cs3ProfilePara2 ParsePara2(string text)
        {
            var result = new Cs3ProfilePara2 { Other = "" };
            var other = new StringBuilder();
            foreach (var part in (text ?? "").Split(';'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                int value;
                if (part.StartsWith("MG:", StringComparison.Ordinal) &&
                    int.TryParse(part.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    result.MicGain = value;
                }
                else
                {
                    other.Append(part).Append(';');
                }
            }
            result.Other = other.ToString();
            return result;
        }

        private void ReceiveIfCommand(IfEndpoints endpoint, int command, string data)
        {
            data = data ?? "";
            var cs = _state.CrashRemote;
            cs.IfCommands.Add(string.Format(CultureInfo.InvariantCulture, "{0} 0x{1:X3} {2}", endpoint, command, data));
            if (cs.IfCommands.Count > MaxKeptCommands)
            {
                cs.IfCommands.RemoveRange(0, cs.IfCommands.Count - MaxKeptCommands);
            }
            if (data.StartsWith("SaveData", StringComparison.Ordinal))
            {
                cs.SaveCount++;
                return;
            }
            // "<Name>:P:<nr>;<rest>"
            int colon = data.IndexOf(':');
            if (colon < 0 || !data.Substring(colon).StartsWith(":P:", StringComparison.Ordinal))
            {
                return;
            }
            string name = data.Substring(0, colon);
            int semicolon = data.IndexOf(';', colon + 3);
            string nrText = semicolon < 0 ? data.Substring(colon + 3) : data.Substring(colon + 3, semicolon - colon - 3);
            int profileNr;
            if (!int.TryParse(nrText, NumberStyles.Integer, CultureInfo.InvariantCulture, out profileNr))
            {
                throw new ModuleReplyException("ModuleErrorException", "Bad profile number in " + data);
            }
            string rest = semicolon < 0 ? "" : data.Substring(semicolon + 1);
            switch (name)
            {
                case "SetText":
                    Cs3Profile(profileNr, true).Text = rest;
                    break;
                case "SetPara1":
                    Cs3Profile(profileNr, true).Para1 = rest;
                    break;
                case "SetPara2":
                    Cs3Profile(profileNr, true).Para2 = rest;
                    break;
            }
        }

        private Cs3LogEntryResponse Cs3ReadLogEntries(DateTime from, DateTime to, int maxEntries)
        {
            DateTime newest = from >= to ? from : to;
            DateTime oldest = from >= to ? to : from;
            var list = new List<Cs3LogRecord>();
            var log = _state.CrashRemote.Log;
            for (int i = log.Count - 1; i >= 0 && list.Count < Math.Max(0, maxEntries); i--)
            {
                if (log[i].LogDate <= newest && log[i].LogDate >= oldest)
                {
                    list.Add(log[i]);
                }
            }
            _cs3Pending = list;
            _cs3Next = 0;
            return Cs3NextPending();
        }

        private Cs3LogEntryResponse Cs3NextPending()
        {
            if (_cs3Pending == null || _cs3Next >= _cs3Pending.Count)
            {
                return null;
            }
            var record = _cs3Pending[_cs3Next++];
            return ToCs3Response(record, _cs3Pending.Count - _cs3Next);
        }

        private Cs3LogEntryResponse Cs3ReadLast()
        {
            var log = _state.CrashRemote.Log;
            return log.Count == 0 ? null : ToCs3Response(log[log.Count - 1], log.Count - 1);
        }

        private static Cs3LogEntryResponse ToCs3Response(Cs3LogRecord record, int remaining)
        {
            return new Cs3LogEntryResponse
            {
                LogDate = record.LogDate,
                Remaining = remaining,
                MaxClass = record.MaxClass,
                MicrophoneClassValue = record.MicrophoneClassValue,
                Sensor = record.Sensor,
                OtherFields = record.OtherFields == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(record.OtherFields)
            };
        }

        #endregion

        #region V6

        private V6GetInfoResponse BuildV6Info()
        {
            var v6 = _state.V6;
            var result = new V6GetInfoResponse
            {
                ApplicationVersion = v6.ApplicationVersion,
                BuildStamp = v6.BuildStamp,
                CurrentAccessPoint = ParseMac(v6.CurrentAccessPoint),
                CurrentAccessPointSignalStrengthInDb = v6.CurrentAccessPointSignalStrengthInDb,
                VisibleNetworks = new List<V6WifiNetwork>()
            };
            foreach (var network in v6.VisibleNetworks)
            {
                result.VisibleNetworks.Add(new V6WifiNetwork
                {
                    MacAddress = ParseMac(network.MacAddress),
                    Ssid = network.Ssid,
                    SignalStrengthInDb = network.SignalStrengthInDb
                });
            }
            return result;
        }

        /// <summary>"AA:BB:CC:DD:EE:FF" (also '-' or no separators) to a PhysicalAddress; null stays null.</summary>
        public static PhysicalAddress ParseMac(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var hex = new StringBuilder();
            foreach (char c in text)
            {
                if (Uri.IsHexDigit(c))
                {
                    hex.Append(c);
                }
                else if (c != ':' && c != '-' && c != '.' && c != ' ')
                {
                    throw new ModuleReplyException("ModuleErrorException", "Bad MAC address in the module state: " + text);
                }
            }
            if (hex.Length != 12)
            {
                throw new ModuleReplyException("ModuleErrorException", "Bad MAC address in the module state: " + text);
            }
            return new PhysicalAddress(Convert.FromHexString(hex.ToString()));
        }

        private void GpsContinue(string lastGprmc)
        {
            _gpsActive = true;
            _gpsBlock = 0;
            _gpsPos = 0;
            var blocks = _state.V6.GpsLogBlocks;
            for (int b = 0; b < blocks.Count; b++)
            {
                int index = blocks[b].IndexOf(lastGprmc);
                if (index >= 0)
                {
                    _gpsBlock = b;
                    _gpsPos = index + 1;
                    return;
                }
            }
        }

        private V6GpsLogStatusLine GpsStatusLine()
        {
            if (!_gpsActive)
            {
                throw new ModuleReplyException("ModuleErrorException", "No GPS log dump requested");
            }
            var blocks = _state.V6.GpsLogBlocks;
            while (_gpsBlock < blocks.Count && blocks[_gpsBlock].Count == 0)
            {
                blocks.RemoveAt(_gpsBlock);
            }
            int entries = _gpsBlock < blocks.Count ? blocks[_gpsBlock].Count : 0;
            if (entries == 0)
            {
                _gpsActive = false;
            }
            return new V6GpsLogStatusLine { LogEntriesInBlock = entries };
        }

        private string GpsNextPosition()
        {
            var blocks = _state.V6.GpsLogBlocks;
            if (!_gpsActive || _gpsBlock >= blocks.Count)
            {
                throw new ModuleReplyException("ModuleErrorException", "No GPS log block open");
            }
            var block = blocks[_gpsBlock];
            return _gpsPos < block.Count ? block[_gpsPos++] : null;
        }

        private void GpsAck()
        {
            var blocks = _state.V6.GpsLogBlocks;
            if (!_gpsActive || _gpsBlock >= blocks.Count)
            {
                throw new ModuleReplyException("ModuleErrorException", "No GPS log block to acknowledge");
            }
            // the acknowledged block is dropped; the next one follows
            blocks.RemoveAt(_gpsBlock);
            _gpsPos = 0;
        }

        #endregion

        #region Helpers

        /// <summary>The JSON arguments of a request.</summary>
        private sealed class Args
        {
            private readonly string _command;
            private readonly JsonElement[] _args;

            public Args(string command, JsonElement[] args)
            {
                _command = command;
                _args = args;
            }

            public T Get<T>(int index)
            {
                if (index >= _args.Length)
                {
                    throw new ArgumentException(_command + " needs argument " + (index + 1) + " of " + typeof(T).Name);
                }
                return _args[index].Deserialize<T>(Wire.Options);
            }
        }

        private sealed class AkReceive
        {
            public ushort Crc;
            public byte NumLanguages;
            public byte MaxTextId;
            public int DepartureControlCount;
            public AkTextData[,] Texts;
        }

        private sealed class FlashTransfer
        {
            public string Kind;
            public byte HybridType;
            public byte HybridVersion;
            public int Length;
            public bool Staged;
            public FirmwareStartMode? StartMode;
            public byte[] Data;
            public bool[] Received;
        }

        #endregion
    }

    /// <summary>Makes the stand-in answer "ERR &lt;ExceptionName&gt; &lt;message&gt;".</summary>
    public class ModuleReplyException : Exception
    {
        public ModuleReplyException(string exceptionName, string message) : base(message)
        {
            ExceptionName = exceptionName;
        }

        /// <summary>Simple name of the exception class the connection throws.</summary>
        public string ExceptionName { get; }
    }
}
