// Stand-in for a hybrid module's memory and board state: the JSON file the module stand-in answers from and writes
// back after every connection (documented by sample-module.json).

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.CrashRemote.Firmware;
using OBRELIA.Obdario.Hybrid;

namespace NetManager.Devices
{
    /// <summary>
    /// Everything a module keeps: identity, status, clock, counters, EEPROM (partition, transponder cells, log ring,
    /// config blocks), flash log, timers and config bytes, and the boards (Crash Remote, ACC, V6, IO board).
    /// Optional parts may be null in the file; <see cref="Normalize"/> fills them in.
    /// </summary>
    public class ModuleState
    {
        /// <summary>First flash log position (ReadUniversalHybridLog).</summary>
        public const int FlashFirstPos = 4;

        /// <summary>Flash log positions are FlashFirstPos..FlashLastPos.</summary>
        public const int FlashLastPos = 65535;

        /// <summary>Flash pages (erased as a whole).</summary>
        public const int FlashPageSize = 4096;

        /// <summary>Hybrid type letters (see HybridCapabilities).</summary>
        public const byte TypeMekHybrid = 0x4D;

        public const byte TypeSmartLock = 0x53;

        /// <summary>Largest BTR counter value (40 bits).</summary>
        public const long MaxCounter = 1099511627775L;

        private static readonly JsonSerializerOptions FileOptions = CreateFileOptions();

        /// <summary>Module address (GetModuleAddress, ObdarioInit; ProgramModuleAddress writes it).</summary>
        public uint Address { get; set; }

        /// <summary>Hybrid type, an ASCII letter: 68 'D', 69 'E', 70 'F' (Galnetor), 77 'M' (MEK hybrid), 83 'S' (SmartLock).</summary>
        public byte HybridType { get; set; }

        public byte HybridVersion { get; set; }

        /// <summary>Readable version; null: built from type and version.</summary>
        public string ReadableVersion { get; set; }

        public BootloaderState Bootloader { get; set; }

        /// <summary>MEKM master entry: database id, update number, update time.</summary>
        public MekmMasterEntry MekmMaster { get; set; }

        public StatusState Status { get; set; }

        /// <summary>Module clock minus PC clock (UTC), in seconds.</summary>
        public long ClockOffsetSeconds { get; set; }

        /// <summary>False: the module's clock holds an invalid time (ReadClock answers FormatException).</summary>
        public bool ClockValid { get; set; } = true;

        public long BtrCount { get; set; }

        public long EffBtrCount { get; set; }

        /// <summary>Number of ResetHybrid commands the module got.</summary>
        public int ResetCount { get; set; }

        public PartitionState MemoryPartition { get; set; }

        /// <summary>
        /// EEPROM log ring, oldest entry first. The stand-in places entry i (0-based) at UpperLogBound-1-i, wrapping
        /// from LowerLogBound to UpperLogBound (the log grows downwards, as ReadHybridLog reads it); entries beyond the
        /// ring size overwrite the oldest ones (dropped on load).
        /// </summary>
        public List<LogRecord> EepromLog { get; set; }

        public FlashLogState FlashLog { get; set; }

        /// <summary>Transponder cells (WriteEEPromData12ByteTransponder), sorted by position.</summary>
        public List<TransponderCell> Transponders { get; set; }

        public ConfigBlock0 ConfigBlock0 { get; set; }

        public ConfigBlock1 ConfigBlock1 { get; set; }

        public MaintenanceState Maintenance { get; set; }

        /// <summary>Events timer configuration (WriteEventsTimer); null: never written.</summary>
        public EventsTimerConfiguration EventsTimer { get; set; }

        public SmartLockState SmartLock { get; set; }

        /// <summary>MEK plus config byte 1 (WriteModPlusConfigByte1), as a number.</summary>
        public byte ModPlusConfigByte1 { get; set; }

        /// <summary>Configuration byte, relay time, second relay's alarm time and DM times (WriteConfig order part).</summary>
        public byte ConfigByte { get; set; }

        public int RelaisTime { get; set; }

        public int RelaisAnsTime { get; set; }

        public byte[] DmTimes { get; set; }

        public LedState Leds { get; set; }

        public DepartureControlState DepartureControl { get; set; }

        public CrashRemoteState CrashRemote { get; set; }

        public AccState Acc { get; set; }

        public V6State V6 { get; set; }

        /// <summary>An IO board between line and hybrid (SelectController, DtrReset answers "StartSystem").</summary>
        public bool IoBoard { get; set; }

        public StagedFlashState StagedFlash { get; set; }

        public FirmwareState Firmware { get; set; }

        /// <summary>What the module sends before the protocol (password prompt, DTINFO, cellular welcome); null: nothing.</summary>
        public PreambleState Preamble { get; set; }

        /// <summary>Capabilities of the module's type and version (the connection's rule).</summary>
        [JsonIgnore]
        public HybridCapabilities Capabilities => HybridCapabilities.ForVersion(HybridType, HybridVersion);

        /// <summary>The readable version the module reports.</summary>
        [JsonIgnore]
        public string EffectiveReadableVersion => ReadableVersion ?? BuildReadableVersion(HybridType, HybridVersion);

        #region Load / save

        public static ModuleState Load(string path)
        {
            var state = FromJson(File.ReadAllText(path));
            return state;
        }

        public static ModuleState FromJson(string json)
        {
            var state = JsonSerializer.Deserialize<ModuleState>(json, FileOptions);
            if (state == null)
            {
                throw new InvalidDataException("The module state file is empty");
            }
            state.Normalize();
            return state;
        }

        public string ToJson()
        {
            Normalize();
            return JsonSerializer.Serialize(this, FileOptions);
        }

        /// <summary>Writes the state (indented JSON) through a temporary file.</summary>
        public void Save(string path)
        {
            string json = ToJson();
            string full = Path.GetFullPath(path);
            string temp = full + ".tmp";
            File.WriteAllText(temp, json + Environment.NewLine);
            File.Move(temp, full, true);
        }

        private static JsonSerializerOptions CreateFileOptions()
        {
            return new JsonSerializerOptions(Wire.Options)
            {
                WriteIndented = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
        }

        #endregion

        #region Normalize

        /// <summary>
        /// Fills in missing parts, drops log entries the rings cannot hold and writes the informational positions
        /// (LogRecord.Position, MemoryPartition.NewestLogEntryPos / OldestAndNextLogEntryPos). Idempotent.
        /// </summary>
        public void Normalize()
        {
            Prepare();
            var p = MemoryPartition;
            for (int i = 0; i < EepromLog.Count; i++)
            {
                EepromLog[i].Position = WrapEeprom(p.UpperLogBound - 1 - i);
            }
            p.NewestLogEntryPos = NewestEepromLogPos;
            p.OldestAndNextLogEntryPos = OldestAndNextEepromLogPos;
            int pointer = FlashLog.LogPointer.Value;
            int count = FlashLog.Entries.Count;
            for (int i = 0; i < count; i++)
            {
                FlashLog.Entries[i].Position = WrapFlash(pointer - count + i);
            }
        }

        /// <summary>Fills in missing parts and drops log entries the rings cannot hold (cheap; before every command).</summary>
        public void Prepare()
        {
            Bootloader = Bootloader ?? new BootloaderState();
            Status = Status ?? new StatusState();
            MemoryPartition = MemoryPartition ?? new PartitionState();
            EepromLog = EepromLog ?? new List<LogRecord>();
            FlashLog = FlashLog ?? new FlashLogState();
            FlashLog.Entries = FlashLog.Entries ?? new List<LogRecord>();
            Transponders = Transponders ?? new List<TransponderCell>();
            ConfigBlock0 = ConfigBlock0 ?? new ConfigBlock0 { ConfigBlock1Address = 2047, NumberOfConfigBlocks = 2 };
            ConfigBlock1 = ConfigBlock1 ?? new ConfigBlock1();
            Maintenance = Maintenance ?? new MaintenanceState();
            Maintenance.Runtime = Maintenance.Runtime ?? new MaintenanceTimerDurationConfig();
            Maintenance.EffectiveRuntime = Maintenance.EffectiveRuntime ?? new MaintenanceTimerDurationConfig();
            Maintenance.Uvv = Maintenance.Uvv ?? new MaintenanceTimerTimeConfig();
            SmartLock = SmartLock ?? new SmartLockState();
            Leds = Leds ?? new LedState();
            DepartureControl = DepartureControl ?? new DepartureControlState();
            DepartureControl.Languages = DepartureControl.Languages ?? new List<AkLanguage>();
            CrashRemote = CrashRemote ?? new CrashRemoteState();
            CrashRemote.Profiles = CrashRemote.Profiles ?? new List<Cs3ProfileState>();
            CrashRemote.Log = CrashRemote.Log ?? new List<Cs3LogRecord>();
            CrashRemote.IfCommands = CrashRemote.IfCommands ?? new List<string>();
            Acc = Acc ?? new AccState();
            Acc.Commands = Acc.Commands ?? new List<string>();
            Acc.Config = Acc.Config ?? new Dictionary<string, string>();
            V6 = V6 ?? new V6State();
            V6.VisibleNetworks = V6.VisibleNetworks ?? new List<V6NetworkState>();
            V6.GpsLogBlocks = V6.GpsLogBlocks ?? new List<List<string>>();
            StagedFlash = StagedFlash ?? new StagedFlashState();
            Firmware = Firmware ?? new FirmwareState();
            Firmware.History = Firmware.History ?? new List<FirmwareInfo>();

            RemoveNulls(EepromLog);
            RemoveNulls(FlashLog.Entries);
            RemoveNulls(Transponders);
            RemoveNulls(CrashRemote.Profiles);
            RemoveNulls(CrashRemote.Log);
            RemoveNulls(V6.VisibleNetworks);
            RemoveNulls(V6.GpsLogBlocks);
            if (!IsSorted(Transponders, (a, b) => a.Position.CompareTo(b.Position)))
            {
                Transponders.Sort((a, b) => a.Position.CompareTo(b.Position));
            }
            if (!IsSorted(CrashRemote.Log, (a, b) => a.LogDate.CompareTo(b.LogDate)))
            {
                CrashRemote.Log.Sort((a, b) => a.LogDate.CompareTo(b.LogDate));
            }

            var p = MemoryPartition;
            if (p.UpperLogBound < p.LowerLogBound)
            {
                throw new InvalidDataException("MemoryPartition: UpperLogBound below LowerLogBound");
            }
            if (EepromLog.Count > EepromLogSize)
            {
                EepromLog.RemoveRange(0, EepromLog.Count - EepromLogSize);
            }

            if (FlashLog.LogPointer == null)
            {
                FlashLog.LogPointer = WrapFlash(FlashFirstPos + FlashLog.Entries.Count);
            }
            int pointer = FlashLog.LogPointer.Value;
            if (pointer < FlashFirstPos || pointer > FlashLastPos)
            {
                throw new InvalidDataException("FlashLog.LogPointer must be in " + FlashFirstPos + ".." + FlashLastPos);
            }
            int capacity = FlashCapacity;
            if (FlashLog.Entries.Count > capacity)
            {
                FlashLog.Entries.RemoveRange(0, FlashLog.Entries.Count - capacity);
            }
        }

        private static void RemoveNulls<T>(List<T> list) where T : class
        {
            if (list.Contains(null))
            {
                list.RemoveAll(item => item == null);
            }
        }

        private static bool IsSorted<T>(List<T> list, Comparison<T> comparison)
        {
            for (int i = 1; i < list.Count; i++)
            {
                if (comparison(list[i - 1], list[i]) > 0)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region EEPROM log geometry

        [JsonIgnore]
        public int EepromLogSize => MemoryPartition.UpperLogBound - MemoryPartition.LowerLogBound + 1;

        /// <summary>Position of the newest EEPROM log entry (UpperLogBound when the log is empty).</summary>
        [JsonIgnore]
        public int NewestEepromLogPos => EepromLog.Count == 0
            ? MemoryPartition.UpperLogBound
            : WrapEeprom(MemoryPartition.UpperLogBound - EepromLog.Count);

        /// <summary>Position the next entry is written to (the oldest entry once the ring is full).</summary>
        [JsonIgnore]
        public int OldestAndNextEepromLogPos => WrapEeprom(NewestEepromLogPos - 1);

        public int WrapEeprom(int position)
        {
            int lower = MemoryPartition.LowerLogBound;
            int size = EepromLogSize;
            int offset = (position - lower) % size;
            if (offset < 0)
            {
                offset += size;
            }
            return lower + offset;
        }

        /// <summary>The entry written at an EEPROM log position, or null (unwritten: reads as end marker).</summary>
        public LogRecord EepromLogAt(int position)
        {
            // entry i lies at UpperLogBound-1-i (wrapped)
            int index = WrapEeprom(MemoryPartition.UpperLogBound - 1 - position + MemoryPartition.LowerLogBound) -
                        MemoryPartition.LowerLogBound;
            return index < EepromLog.Count ? EepromLog[index] : null;
        }

        #endregion

        #region Flash log geometry

        public static int FlashRingSize => FlashLastPos - FlashFirstPos + 1;

        /// <summary>Entries the flash ring holds: the rest of the log pointer's page is erased.</summary>
        [JsonIgnore]
        public int FlashCapacity => FlashRingSize - (FlashPageSize - FlashLog.LogPointer.Value % FlashPageSize);

        public static int WrapFlash(int position)
        {
            int offset = (position - FlashFirstPos) % FlashRingSize;
            if (offset < 0)
            {
                offset += FlashRingSize;
            }
            return FlashFirstPos + offset;
        }

        /// <summary>The entry at a flash log position, or null (erased: reads as end marker).</summary>
        public LogRecord FlashLogAt(int position)
        {
            // the newest entry lies at LogPointer-1, entry count-d at LogPointer-d
            int distance = WrapFlash(FlashLog.LogPointer.Value - position + FlashFirstPos) - FlashFirstPos;
            int count = FlashLog.Entries.Count;
            return distance >= 1 && distance <= count ? FlashLog.Entries[count - distance] : null;
        }

        #endregion

        public static string BuildReadableVersion(byte type, byte version)
        {
            string kind;
            switch (type)
            {
                case TypeMekHybrid:
                    kind = "MEK hybrid";
                    break;
                case TypeSmartLock:
                    kind = "SmartLock";
                    break;
                default:
                    kind = "Galnetor hybrid";
                    break;
            }
            char letter = type >= 0x20 && type < 0x7F ? (char)type : '?';
            return kind + " " + letter + " V" + version;
        }
    }

    public class BootloaderState
    {
        /// <summary>True: the module runs its bootloader (only bootloader, flash and board commands are answered).</summary>
        public bool Active { get; set; }

        /// <summary>Which bootloader runs when Active: Standard (Galnetor), SmartLock, Seh, MekHybrid, Undetermined.</summary>
        public BootloaderType Type { get; set; } = BootloaderType.Standard;

        /// <summary>Serial number the AtMega bootloader reports (AtMegaBootloaderReadSerialNumber).</summary>
        public uint SerialNumber { get; set; }

        /// <summary>Version text the AtMega bootloader reports (AtMegaBootloaderGetVersion).</summary>
        public string Version { get; set; } = "XBoot 1.7";
    }

    public class StatusState
    {
        /// <summary>Status byte: 0x01 seated, 0x02 logged on, 0x08 crash.</summary>
        public byte RawStatus { get; set; }

        /// <summary>Crash relays and LEDs (ActiveCrash, PassiveCrash).</summary>
        public CrashAndLedStatus CrashAndLedStatus { get; set; }

        /// <summary>Battery state; null: the module does not report one (no repair mode / maintenance states then).</summary>
        public byte? Battery { get; set; }

        public bool RepairMode { get; set; }

        public byte? MaintenanceTimerDue { get; set; }

        public byte? MaintenanceTimerBhz { get; set; }

        public byte? MaintenanceTimerEffBhz { get; set; }

        public byte D6Data { get; set; }

        public byte D7Data { get; set; }
    }

    public class PartitionState
    {
        public bool LogPointerValid { get; set; } = true;

        public int LowerLogBound { get; set; } = 1024;

        public int UpperLogBound { get; set; } = 2045;

        /// <summary>Highest transponder cell position (WriteEEPromData12ByteTransponder).</summary>
        public int UpperTransponderBound { get; set; } = 1023;

        public int MaxMasterCount { get; set; } = 20;

        public int MaxUserCount { get; set; } = 1000;

        /// <summary>Newest EEPROM log entry: written by the stand-in for information, ignored when loading.</summary>
        public int? NewestLogEntryPos { get; set; }

        /// <summary>Next EEPROM log write position: written by the stand-in for information, ignored when loading.</summary>
        public int? OldestAndNextLogEntryPos { get; set; }
    }

    /// <summary>A log entry as the module keeps it (EEPROM or flash).</summary>
    public class LogRecord
    {
        /// <summary>Written by the stand-in (where the entry lies); ignored when loading.</summary>
        public int? Position { get; set; }

        /// <summary>Transponder or event code: 1 / 2 active / passive crash, -132 / -133 the same with crash data.</summary>
        public long Transponder { get; set; }

        /// <summary>Null: the entry's date is invalid.</summary>
        public DateTime? Date { get; set; }

        /// <summary>True: an end marker written at this position.</summary>
        public bool EndMarker { get; set; }

        /// <summary>Crash data; null: none.</summary>
        public CrashData Crash { get; set; }

        /// <summary>The 12 raw bytes; null: built from the fields (see ModuleCommands.EncodeLogRecord).</summary>
        public byte[] RawData { get; set; }
    }

    public class CrashData
    {
        public int Class { get; set; }

        public int ClassAcceleration { get; set; }

        public int ClassMicrophone { get; set; }

        public double IntensityAcceleration { get; set; }

        public double DurationAcceleration { get; set; }

        public double IntensityMicrophone { get; set; }

        public double DurationMicrophone { get; set; }
    }

    /// <summary>The large-memory flash log: positions 4..65535, growing upwards.</summary>
    public class FlashLogState
    {
        /// <summary>Next position to write (ReadConfigFromFlash); null: 4 + number of entries.</summary>
        public int? LogPointer { get; set; }

        /// <summary>Oldest first; the newest lies at LogPointer-1.</summary>
        public List<LogRecord> Entries { get; set; }

        /// <summary>Number of EraseFlash commands the module got.</summary>
        public int EraseCount { get; set; }
    }

    public class TransponderCell
    {
        public int Position { get; set; }

        public long Transponder { get; set; }

        public bool Active { get; set; } = true;

        public bool HasExpiry { get; set; } = true;

        public UserType UserType { get; set; }

        public DateTime Expiry { get; set; }
    }

    public class MaintenanceState
    {
        public MaintenanceTimerDurationConfig Runtime { get; set; }

        public MaintenanceTimerDurationConfig EffectiveRuntime { get; set; }

        /// <summary>UVV dates (ReadMaintenanceTimerTime / WriteMaintenanceTimerTime).</summary>
        public MaintenanceTimerTimeConfig Uvv { get; set; }
    }

    public class SmartLockState
    {
        public ConfigByte1Bits ConfigByte1 { get; set; }

        public uint SerialNumber { get; set; }
    }

    public class LedState
    {
        /// <summary>LEDs switched by the last SpecialFunction command.</summary>
        public bool Led1 { get; set; }

        public bool Led2 { get; set; }

        public int SpecialFunctionCount { get; set; }

        /// <summary>Hold mode the connection set (blinking: AlternatingBlinking / NonAlternatingBlinking).</summary>
        public HoldMode AutoHoldMode { get; set; }

        /// <summary>Toggle duration the connection set for blinking.</summary>
        public int HoldCommandFrequency { get; set; }
    }

    /// <summary>Departure control texts as the ACC received them (AccAkTextStartReceive .. AccAkTextEndReceive).</summary>
    public class DepartureControlState
    {
        public ushort Crc { get; set; }

        public byte MaxTextId { get; set; }

        public int DepartureControlCount { get; set; }

        /// <summary>Texts per language (language 1 first, text 1 first).</summary>
        public List<AkLanguage> Languages { get; set; }

        public DateTime? ReceivedAt { get; set; }
    }

    public class CrashRemoteState
    {
        public bool Fitted { get; set; }

        /// <summary>Cs3ReadModuleID answer; " * " separates the short version from the rest.</summary>
        public string ModuleId { get; set; } = "CS-III V2.10 * SN 0001";

        /// <summary>ST status bits except bit 0x01 (teach running), which follows TeachRunning.</summary>
        public int StatusFlags { get; set; }

        /// <summary>Further status fields after ST, e.g. "MP:60;".</summary>
        public string StatusExtra { get; set; } = "";

        public bool TeachRunning { get; set; }

        public int TeachProfileNr { get; set; }

        /// <summary>Microphone gain a teach-in finds (written to the teach profile's Para2 at Cs3StopTeach); null: none.</summary>
        public int? TeachMicGain { get; set; }

        /// <summary>CS-III clock minus PC clock (UTC), in seconds.</summary>
        public long ClockOffsetSeconds { get; set; }

        public List<Cs3ProfileState> Profiles { get; set; }

        /// <summary>CS-III log, oldest first.</summary>
        public List<Cs3LogRecord> Log { get; set; }

        /// <summary>Raw IF commands received ("0x001 SetText:P:1;...").</summary>
        public List<string> IfCommands { get; set; }

        public int SaveCount { get; set; }
    }

    public class Cs3ProfileState
    {
        public int ProfileNr { get; set; }

        public string Text { get; set; }

        public string Para1 { get; set; }

        /// <summary>Parameter set 2 as "KEY:value;" text; MG is the microphone gain.</summary>
        public string Para2 { get; set; }
    }

    public class Cs3LogRecord
    {
        public DateTime LogDate { get; set; }

        public int MaxClass { get; set; }

        public int MicrophoneClassValue { get; set; }

        public int Sensor { get; set; }

        /// <summary>Further fields; ReadCs3Log needs R (value), QV or V (volume) and T (duration).</summary>
        public Dictionary<string, string> OtherFields { get; set; }
    }

    public class AccState
    {
        public bool Fitted { get; set; }

        /// <summary>AccGetStatus version: 4 characters firmware version, then the device (WL, BT, IPWL, IPV6, IP3G).</summary>
        public string Version { get; set; } = "3.41WL";

        public AccStatusIpStatus? IpStatus { get; set; }

        /// <summary>Raw ACC commands received (SendRawAccCommandWithDetachedResponse), oldest first (last 100).</summary>
        public List<string> Commands { get; set; }

        /// <summary>The last ACC configuration received, "KEY:value;" split (Mode, T1, T2, Evt, ReadLog).</summary>
        public Dictionary<string, string> Config { get; set; }
    }

    public class V6State
    {
        public bool Fitted { get; set; }

        public string ApplicationVersion { get; set; } = "6.2.0";

        public string BuildStamp { get; set; } = "20240101-1200";

        /// <summary>MAC of the access point the module is associated with ("AA:BB:CC:DD:EE:FF"), or null.</summary>
        public string CurrentAccessPoint { get; set; }

        public int? CurrentAccessPointSignalStrengthInDb { get; set; }

        public List<V6NetworkState> VisibleNetworks { get; set; }

        /// <summary>GPS log: blocks of "$GPRMC,..." sentences, oldest first; a block is removed when acknowledged.</summary>
        public List<List<string>> GpsLogBlocks { get; set; }
    }

    public class V6NetworkState
    {
        public string MacAddress { get; set; }

        public string Ssid { get; set; }

        public int? SignalStrengthInDb { get; set; }
    }

    public class StagedFlashState
    {
        public HybFwStatusCode StatusCode { get; set; }

        public StagedFirmwareModuleState ModuleState { get; set; }

        public FirmwareStartMode StartMode { get; set; } = FirmwareStartMode.NoStart;

        /// <summary>True: the IO controller rejects GetStagedHybridFlashStatus (AccNAKException).</summary>
        public bool RejectStatusRequest { get; set; }

        /// <summary>The image waiting in the staged area, or null.</summary>
        public FirmwareInfo Image { get; set; }
    }

    public class FirmwareState
    {
        /// <summary>The image flashed last (the module runs it), or null.</summary>
        public FirmwareInfo Flashed { get; set; }

        /// <summary>All images the module received, oldest first.</summary>
        public List<FirmwareInfo> History { get; set; }
    }

    public class FirmwareInfo
    {
        /// <summary>F, DNew, DOld, SmartLockV1, AtMega1284.</summary>
        public string Kind { get; set; }

        public byte HybridType { get; set; }

        public byte HybridVersion { get; set; }

        public int Length { get; set; }

        /// <summary>SHA-256 of the image data (hex).</summary>
        public string Sha256 { get; set; }

        public bool Staged { get; set; }

        public FirmwareStartMode? StartMode { get; set; }

        public DateTime ReceivedAt { get; set; }

        /// <summary>When the module started running it; null: not (yet).</summary>
        public DateTime? StartedAt { get; set; }
    }
}
