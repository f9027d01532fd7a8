// Stand-in for the module protocol library, part OBRELIA.Obdario.CrashRemote (IoControllerConnection: the hybrid
// connection with Crash Remote / CS-III, ACC, V6 and IO board commands), .CrashRemote, .V6 and .Firmware.
//
// ---------------------------------------------------------------------------------------------------------------
// Command list of the line protocol. Request: "Command" or "Command <json array of args>"; answer:
// "OK", "OK <json>" or "ERR <ExceptionName> <message>". JSON with OBRELIA.Obdario.Hybrid.Wire.Options (enums as
// names, DateTime ISO 8601, byte[] base64). "-> void" means the answer is "OK". "local" = not sent.
//
// HybridConnection (stubs/Hybrid.cs)
//   ReadClock                                         -> DateTime (module clock)
//   ReadConfigFromFlash [forceRead, verifyRead]       -> int (flash log pointer: next position to write, >= 4)
//   ReadLogEntryFromEEProm [position]                 -> LogEntry
//   ReadLogEntryFromFlash [position, forceRead, verifyRead] -> LogEntry   (readClockBeforeIfNeeded: the client
//                                                        sends ReadClock first if it has not read the clock yet)
//   ReadMemoryPartiton                                -> MemoryPartition
//   SetAutoHoldMode [HoldMode]                        -> void   (sent when AutoHoldMode is set)
//   SetHoldCommandFrequency [int]                     -> void   (sent when HoldCommandFrequency is set)
//   FlashBegin [kind, hybridType, hybridVersion, totalBytes, staged, startMode] -> void  (see HybridFirmwareFlasher)
//   FlashBlock [offset, base64 data]                  -> void
//   FlashEnd                                          -> void
//   GetAttribute/SetAttribute, Capabilities, ExpectAtMegaBootloader, MaxCommandTries: local
// Raw probe lines (HybridProtocol/AtMegaProtocol, written with Stream.Write by the serial drivers):
//   GetModuleAddress                                  -> uint (same as the command below)
//   AtMegaBootloaderGetVersion                        -> string (bootloader version; any answer line will do)
//
// IoControllerConnection (this file)
//   ObdarioInit                                       -> ObdarioInitResponse {ModuleAddress, HybridType,
//                                                        HybridVersion, ReadableVersion, MekmMasterEntry}
//   GetModuleAddress                                  -> uint
//   ProgramModuleAddress [uint address]               -> void
//   GetVersion                                        -> GetVersionResponse {HybridType, HybridVersion, ReadableVersion}
//   GetModuleStatus                                   -> ModuleStatus {RawStatus}
//   GetExtendedModuleStatus                           -> GetExtendedModuleStatusResponse
//   ReadClockTimeDiff                                 -> long (seconds, module clock minus the current time)
//   ReadMekmMaster                                    -> MekmMasterEntry {MekmDbId, UpdateNr, UpdateTimestamp}
//   WriteMekmMaster [MekmMasterEntry]                 -> void
//   ReadBtrCount / ReadEffBtrCount                    -> long
//   WriteClock [DateTime]                             -> void (sets the module clock)
//   WriteMemoryPartition [logSize, transponderCount, masterCount] -> void (new EEPROM partition: transponder cells
//                                                        0..transponderCount-1, the first masterCount of them
//                                                        masters, then an empty log ring of logSize entries)
//   ReadConfigByte                                    -> byte ; WriteConfigByte [byte] -> void
//   WriteRelaisTime [int] / WriteRelaisAnsTime [int]  -> void (relay time, second relay's alarm time)
//   WriteDmTimes [byte[] base64]                      -> void (Hybrid DM flash lamp times)
//   WriteBtrCount [long] / WriteEffBtrCount [long]    -> void
//   ReadConfigBlock0                                  -> ConfigBlock0 {ConfigBlock1Address, NumberOfConfigBlocks}
//   ReadConfigBlock1 [address]                        -> ConfigBlock1 {MasterCount}
//   WriteConfigBlock1 [address, ConfigBlock1]         -> void
//   WriteEEPromData12ByteTransponder [position, transponder (long), active, hasExpiry, UserType, expiry (DateTime)]
//                                                     -> void
//   WriteEventsTimer [EventsTimerConfiguration]       -> void
//   ReadMaintenanceTimerDuration [MaintenanceTimerType] -> MaintenanceTimerDurationConfig
//   WriteMaintenanceTimerDuration [MaintenanceTimerType, warning, alarm, due (long)] -> void
//   ReadMaintenanceTimerTime                          -> MaintenanceTimerTimeConfig
//   WriteMaintenanceTimerTime [warning, alarm, due (DateTime)] -> void
//   WriteModPlusConfigByte1 [ModPlusConfigByte1 (number)] -> void
//   SmartLockReadConfigByte1                          -> ConfigByte1Bits (e.g. "CfgActive, CfgFlashingLog")
//   SmartLockWriteConfigByte1 [ConfigByte1Bits]       -> void
//   SmartLockReadSerialNumber                         -> uint
//   SetRelaisAndLed [ModuleStatus, CrashAndLedStatus, battery (byte or null), repairMode] -> void
//   SpecialFunction [SpecialFunctionRequest]          -> void
//   ClearCrash                                        -> void
//   ResetHybrid                                       -> void
//   EraseFlash                                        -> bool (true = erased)
//   DetectActivatedBootloader                         -> BootloaderType ("None" when the application runs)
//   AtMegaBootloaderReadSerialNumber                  -> uint
//   DtrReset                                          -> NO answer line: the module does what a reset module does
//                                                        and sends raw what it sends then (e.g. with IO board
//                                                        "StartSystem\n" ... "IO-System ready\n\r"); the client also
//                                                        pulses DTR on a serial port
//   SelectController [SelectableController]           -> void
//   UnselectController                                -> void
//   AccGetStatus                                      -> AccGetStatusResponse {Version, IpStatus}
//   SendRawAccCommandWithDetachedResponse [string]    -> void
//   AccAkTextStartReceive [crc (ushort), numLanguages, maxTextId, departureControlCount] -> void
//   AccAkTextData [languageNr, textNr, AkTextData]    -> void
//   AccAkTextEndReceive                               -> void
//   GetStagedHybridFlashStatus                        -> StagedHybridFlashStatus {StatusCode, ModuleState, StartMode}
//   ClearStagedHybridFlashResult                      -> void
//   StartStagedHybridFlash                            -> bool (accepted)
//   SendRawIfCommand [IfEndpoints, command (int), data (string)] -> void
//   SendRawIfCommandWithDetachedResponse [IfEndpoints, command, data] -> void
//   Cs3SetClock [DateTime]                            -> void
//   Cs3ReadStatus                                     -> string (e.g. "Z;ST:1E92;MP:60;")
//   Cs3ReadModuleID                                   -> string
//   Cs3StartTeach [profileNr]                         -> string (CS-III message)
//   Cs3StopTeach [detectionLevel]                     -> string (CS-III message)
//   Cs3ReadProfile [profileNr]                        -> Cs3Profile {ProfileNr, Para1, Para2 {MicGain, Other}}
//   Cs3ReadLogEntries [from, to (DateTime), maxEntries] -> Cs3LogEntryResponse or null
//   Cs3ReadNextLogEntry                               -> Cs3LogEntryResponse or null (no more)
//   Cs3ReadLastLogEntry                               -> Cs3LogEntryResponse or null (empty log)
//   V6GetInfo                                         -> V6GetInfoResponse
//   V6GetFirmwareInfoMekHybrid                        -> V6FirmwareInfoMekHybrid {FlashStatus, StartMode}
//   V6StartFirmwareUpdateMekHybrid                    -> void
//   V6GpsGetLog [int, int]                            -> void
//   V6GpsGetLogContinue [lastGprmc (string)]          -> void
//   V6GpsReadLogStatusLine                            -> V6GpsLogStatusLine {LogEntriesInBlock} (0 = end of dump)
//   V6GpsReadNextPosition                             -> string: the raw "$GPRMC,..." sentence, or null at the end
//                                                        of the block (the client parses it; unparsable ->
//                                                        ModuleErrorException)
//   V6GpsLogAck                                       -> void
//   Sleep: local (waits)
//
// Errors: "ERR <name> <message>" with name one of ResponseTimeoutException, ConnectionClosedException,
// CommandNotSupportedException, AccNAKException, ModuleErrorException, ModuleGoneException, ModuleChangedException,
// ObdarioIOException, SubModuleNotRespondingException, OrderAbortedException, FormatException, ArgumentException
// (any other name -> ModuleErrorException). "ERR ResponseTimeoutException" stands for a module that stays silent
// (e.g. V6GetInfo on a module without V6): ResponseTimeoutException with an empty Buffer. A module in a bootloader
// answers application commands (GetModuleAddress, ObdarioInit, ...) with a line that is neither OK nor ERR (e.g.
// "BOOTLOADER"): the client times out with Buffer = that line, which makes the drivers ask DetectActivatedBootloader.
// In a bootloader the module still answers SetAutoHoldMode, SetHoldCommandFrequency, DetectActivatedBootloader,
// AtMegaBootloaderReadSerialNumber, AtMegaBootloaderGetVersion, SelectController, UnselectController, DtrReset and
// FlashBegin/FlashBlock/FlashEnd.
// ---------------------------------------------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using OBRELIA.Obdario.CrashRemote.CrashRemote;
using OBRELIA.Obdario.CrashRemote.Firmware;
using OBRELIA.Obdario.CrashRemote.V6;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.Hybrid.Firmware;
using OBRELIA.Obdario.Hybrid.MEKHybridProtocol;
using OBRELIA.SerialPort;

namespace OBRELIA.Obdario.CrashRemote
{
    public class CommandNotSupportedException : Exception
    {
        public CommandNotSupportedException(string message) : base(message)
        {
        }
    }

    public class AccNAKException : Exception
    {
        public AccNAKException(string message) : base(message)
        {
        }
    }

    public enum IfEndpoints
    {
        CanIO = 1
    }

    public enum SelectableController
    {
        Hybrid = 1
    }

    [Flags]
    public enum AccStatusIpStatus
    {
        ThreeLevelLogic = 0x01
    }

    public struct AccGetStatusResponse
    {
        public string Version { get; set; }
        public AccStatusIpStatus? IpStatus { get; set; }
    }

    /// <summary>A CS-III profile: number, parameter set 1 (text as the CS-III keeps it) and parameter set 2.</summary>
    public class Cs3Profile
    {
        public int ProfileNr { get; set; }
        public string Para1 { get; set; }
        public Cs3ProfilePara2 Para2 { get; set; } = new Cs3ProfilePara2();

        /// <summary>The profile's value for MEKM (the microphone gain the teach-in found), as text.</summary>
        public string CreateString(int profileNr)
        {
            return (Para2?.MicGain ?? 0).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>CS-III parameter set 2: the microphone gain and the other fields as "KEY:value;" text.</summary>
    public class Cs3ProfilePara2
    {
        public int MicGain { get; set; }
        public string Other { get; set; }

        /// <summary>The IF command text that writes this parameter set: "SetPara2:P:&lt;nr&gt;;MG:&lt;gain&gt;;&lt;other&gt;".</summary>
        public string CreateString(int profileNr)
        {
            return string.Format(CultureInfo.InvariantCulture, "SetPara2:P:{0};MG:{1};{2}", profileNr, MicGain, Other ?? "");
        }
    }

    public class V6GpsLogStatusLine
    {
        public int LogEntriesInBlock { get; set; }
    }

    public interface IGprmcData
    {
        DateTime Time { get; }
        double Latitude { get; }
        double Longitude { get; }
        double SpeedInKnots { get; }
        double Bearing { get; }
        bool IsValid { get; }
        string RawGprmcString { get; }
    }

    /// <summary>A position from a "$GPRMC" sentence (degrees, south and west negative; time UTC).</summary>
    public class V6GpsPosition : IGprmcData
    {
        public DateTime Time { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double SpeedInKnots { get; set; }
        public double Bearing { get; set; }
        public bool IsValid { get; set; }
        public string RawGprmcString { get; set; }

        /// <summary>Parses "$GPRMC,hhmmss[.ss],A|V,ddmm.mmmm,N|S,dddmm.mmmm,E|W,speed,course,ddmmyy,...[*cs]".</summary>
        internal static V6GpsPosition Parse(string sentence)
        {
            if (sentence == null || !sentence.StartsWith("$GPRMC,", StringComparison.Ordinal))
            {
                throw new FormatException("Not a GPRMC sentence: " + sentence);
            }
            string body = sentence;
            int star = body.IndexOf('*');
            if (star >= 0)
            {
                body = body.Substring(0, star);
            }
            string[] f = body.Split(',');
            if (f.Length < 10)
            {
                throw new FormatException("Too few GPRMC fields: " + sentence);
            }
            var time = DateTime.ParseExact(f[9] + f[1].Split('.')[0], "ddMMyyHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            return new V6GpsPosition
            {
                Time = time,
                IsValid = f[2] == "A",
                Latitude = ParseCoordinate(f[3], 2) * (f[4] == "S" ? -1 : 1),
                Longitude = ParseCoordinate(f[5], 3) * (f[6] == "W" ? -1 : 1),
                SpeedInKnots = ParseNumber(f[7]),
                Bearing = ParseNumber(f[8]),
                RawGprmcString = sentence
            };
        }

        private static double ParseCoordinate(string text, int degreeDigits)
        {
            if (text.Length < degreeDigits)
            {
                return 0;
            }
            double degrees = double.Parse(text.Substring(0, degreeDigits), CultureInfo.InvariantCulture);
            double minutes = ParseNumber(text.Substring(degreeDigits));
            return degrees + minutes / 60.0;
        }

        private static double ParseNumber(string text)
        {
            return text.Length == 0 ? 0 : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The connection to a hybrid module with its IO controller (Crash Remote, ACC, V6). Each method below is one
    /// command of the list at the top of this file.
    /// </summary>
    public class IoControllerConnection : HybridConnection
    {
        private const int DtrPulseMs = 100;

        public IoControllerConnection(Socket socket) : base(new StreamConnection(socket))
        {
        }

        public IoControllerConnection(SerialPortBase serialPort) : base(new StreamConnection(serialPort))
        {
        }

        #region Identity

        public void ObdarioInit()
        {
            var answer = Call<ObdarioInitResponse>("ObdarioInit");
            if (answer == null)
            {
                throw new ModuleErrorException("Empty answer to ObdarioInit");
            }
            SetModuleAddress(answer.ModuleAddress);
            SetIdentity(answer.HybridType, answer.HybridVersion, answer.ReadableVersion);
            SetMekmMasterEntry(answer.MekmMasterEntry);
        }

        public uint GetModuleAddress()
        {
            uint address = Call<uint>("GetModuleAddress");
            SetModuleAddress(address);
            return address;
        }

        public void ProgramModuleAddress(uint address)
        {
            Send("ProgramModuleAddress", address);
            SetModuleAddress(address);
        }

        public GetVersionResponse GetVersion()
        {
            var answer = Call<GetVersionResponse>("GetVersion");
            if (answer != null)
            {
                SetIdentity(answer.HybridType, answer.HybridVersion, answer.ReadableVersion);
            }
            return answer;
        }

        public MekmMasterEntry ReadMekmMaster()
        {
            var entry = Call<MekmMasterEntry>("ReadMekmMaster");
            SetMekmMasterEntry(entry);
            return entry;
        }

        public void WriteMekmMaster(MekmMasterEntry entry)
        {
            Send("WriteMekmMaster", entry);
            SetMekmMasterEntry(entry);
        }

        #endregion

        #region Status, clock, counters

        public ModuleStatus GetModuleStatus() => Call<ModuleStatus>("GetModuleStatus");

        public GetExtendedModuleStatusResponse GetExtendedModuleStatus() =>
            Call<GetExtendedModuleStatusResponse>("GetExtendedModuleStatus");

        public long ReadClockTimeDiff() => Call<long>("ReadClockTimeDiff");

        public long ReadBtrCount() => Call<long>("ReadBtrCount");

        public long ReadEffBtrCount() => Call<long>("ReadEffBtrCount");

        public void WriteBtrCount(long count) => Send("WriteBtrCount", count);

        public void WriteEffBtrCount(long count) => Send("WriteEffBtrCount", count);

        public void WriteClock(DateTime time) => Send("WriteClock", time);

        public void WriteMemoryPartition(int logSize, int transponderCount, int masterCount) =>
            Send("WriteMemoryPartition", logSize, transponderCount, masterCount);

        public byte ReadConfigByte() => Call<byte>("ReadConfigByte");

        public void WriteConfigByte(byte configByte) => Send("WriteConfigByte", configByte);

        public void WriteRelaisTime(int relaisTime) => Send("WriteRelaisTime", relaisTime);

        public void WriteRelaisAnsTime(int relaisAnsTime) => Send("WriteRelaisAnsTime", relaisAnsTime);

        public void WriteDmTimes(byte[] dmTimes) => Send("WriteDmTimes", dmTimes);

        #endregion

        #region Configuration and transponders

        public ConfigBlock0 ReadConfigBlock0() => Call<ConfigBlock0>("ReadConfigBlock0");

        public ConfigBlock1 ReadConfigBlock1(int address) => Call<ConfigBlock1>("ReadConfigBlock1", address);

        public void WriteConfigBlock1(int address, ConfigBlock1 block) => Send("WriteConfigBlock1", address, block);

        public void WriteEEPromData12ByteTransponder(int position, long transponder, bool active, bool hasExpiry,
            UserType userType, DateTime expiry) =>
            Send("WriteEEPromData12ByteTransponder", position, transponder, active, hasExpiry, userType, expiry);

        public void WriteEventsTimer(EventsTimerConfiguration config) => Send("WriteEventsTimer", config);

        public MaintenanceTimerDurationConfig ReadMaintenanceTimerDuration(MaintenanceTimerType type) =>
            Call<MaintenanceTimerDurationConfig>("ReadMaintenanceTimerDuration", type);

        public void WriteMaintenanceTimerDuration(MaintenanceTimerType type, long warning, long alarm, long due) =>
            Send("WriteMaintenanceTimerDuration", type, warning, alarm, due);

        public MaintenanceTimerTimeConfig ReadMaintenanceTimerTime() =>
            Call<MaintenanceTimerTimeConfig>("ReadMaintenanceTimerTime");

        public void WriteMaintenanceTimerTime(DateTime warning, DateTime alarm, DateTime due) =>
            Send("WriteMaintenanceTimerTime", warning, alarm, due);

        public void WriteModPlusConfigByte1(ModPlusConfigByte1 config) => Send("WriteModPlusConfigByte1", config);

        public ConfigByte1Bits SmartLockReadConfigByte1() => Call<ConfigByte1Bits>("SmartLockReadConfigByte1");

        public void SmartLockWriteConfigByte1(ConfigByte1Bits config) => Send("SmartLockWriteConfigByte1", config);

        public uint SmartLockReadSerialNumber() => Call<uint>("SmartLockReadSerialNumber");

        #endregion

        #region Relays, crash, reset

        public void SetRelaisAndLed(ModuleStatus status, CrashAndLedStatus crashAndLed, byte? battery, bool repairMode) =>
            Send("SetRelaisAndLed", status, crashAndLed, battery, repairMode);

        public void SpecialFunction(SpecialFunctionRequest request) => Send("SpecialFunction", request);

        public void ClearCrash() => Send("ClearCrash");

        public void ResetHybrid() => Send("ResetHybrid");

        public bool EraseFlash() => Call<bool>("EraseFlash");

        /// <summary>Waits here (the module is left alone meanwhile).</summary>
        public void Sleep(int milliseconds)
        {
            Thread.Sleep(Math.Max(0, milliseconds));
        }

        #endregion

        #region Bootloader and IO controller

        public BootloaderType DetectActivatedBootloader() => Call<BootloaderType>("DetectActivatedBootloader");

        public uint AtMegaBootloaderReadSerialNumber() => Call<uint>("AtMegaBootloaderReadSerialNumber");

        /// <summary>Pulses DTR (serial port) and tells the module it was reset; no answer line is awaited.</summary>
        public void DtrReset()
        {
            var port = Stream.SerialPort;
            if (port != null)
            {
                port.DtrEnable = true;
                Thread.Sleep(DtrPulseMs);
                port.DtrEnable = false;
            }
            SendWithoutAnswer("DtrReset");
        }

        public void SelectController(SelectableController controller) => Send("SelectController", controller);

        public void UnselectController() => Send("UnselectController");

        #endregion

        #region ACC

        public AccGetStatusResponse AccGetStatus() => Call<AccGetStatusResponse>("AccGetStatus");

        public void SendRawAccCommandWithDetachedResponse(string command) =>
            Send("SendRawAccCommandWithDetachedResponse", command);

        public void AccAkTextStartReceive(ushort crc, byte numLanguages, byte maxTextId, int departureControlCount) =>
            Send("AccAkTextStartReceive", crc, numLanguages, maxTextId, departureControlCount);

        public void AccAkTextData(byte languageNr, byte textNr, AkTextData text) =>
            Send("AccAkTextData", languageNr, textNr, text);

        public void AccAkTextEndReceive() => Send("AccAkTextEndReceive");

        #endregion

        #region Staged flashing

        public StagedHybridFlashStatus GetStagedHybridFlashStatus() =>
            Call<StagedHybridFlashStatus>("GetStagedHybridFlashStatus");

        public void ClearStagedHybridFlashResult() => Send("ClearStagedHybridFlashResult");

        public bool StartStagedHybridFlash() => Call<bool>("StartStagedHybridFlash");

        #endregion

        #region IF / CS-III

        public void SendRawIfCommand(IfEndpoints endpoint, int command, string data) =>
            Send("SendRawIfCommand", endpoint, command, data);

        public void SendRawIfCommandWithDetachedResponse(IfEndpoints endpoint, int command, string data) =>
            Send("SendRawIfCommandWithDetachedResponse", endpoint, command, data);

        public void Cs3SetClock(DateTime clock) => Send("Cs3SetClock", clock);

        public string Cs3ReadStatus() => Call<string>("Cs3ReadStatus");

        public string Cs3ReadModuleID() => Call<string>("Cs3ReadModuleID");

        public string Cs3StartTeach(int profileNr) => Call<string>("Cs3StartTeach", profileNr);

        public string Cs3StopTeach(int detectionLevel) => Call<string>("Cs3StopTeach", detectionLevel);

        public Cs3Profile Cs3ReadProfile(int profileNr) => Call<Cs3Profile>("Cs3ReadProfile", profileNr);

        public Cs3LogEntryResponse Cs3ReadLogEntries(DateTime from, DateTime to, int maxEntries) =>
            Call<Cs3LogEntryResponse>("Cs3ReadLogEntries", from, to, maxEntries);

        public Cs3LogEntryResponse Cs3ReadNextLogEntry() => Call<Cs3LogEntryResponse>("Cs3ReadNextLogEntry");

        public Cs3LogEntryResponse Cs3ReadLastLogEntry() => Call<Cs3LogEntryResponse>("Cs3ReadLastLogEntry");

        #endregion

        #region V6

        public V6GetInfoResponse V6GetInfo() => Call<V6GetInfoResponse>("V6GetInfo");

        public V6FirmwareInfoMekHybrid V6GetFirmwareInfoMekHybrid() =>
            Call<V6FirmwareInfoMekHybrid>("V6GetFirmwareInfoMekHybrid");

        public void V6StartFirmwareUpdateMekHybrid() => Send("V6StartFirmwareUpdateMekHybrid");

        public void V6GpsGetLog(int first, int count) => Send("V6GpsGetLog", first, count);

        public void V6GpsGetLogContinue(string lastGprmc) => Send("V6GpsGetLogContinue", lastGprmc);

        public V6GpsLogStatusLine V6GpsReadLogStatusLine() => Call<V6GpsLogStatusLine>("V6GpsReadLogStatusLine");

        /// <summary>The next position of the block, null at its end; an unparsable sentence -> ModuleErrorException.</summary>
        public IGprmcData V6GpsReadNextPosition()
        {
            string sentence = Call<string>("V6GpsReadNextPosition");
            if (sentence == null)
            {
                return null;
            }
            try
            {
                return V6GpsPosition.Parse(sentence);
            }
            catch (FormatException e)
            {
                throw new ModuleErrorException("Invalid GPS position: " + sentence, e);
            }
        }

        public void V6GpsLogAck() => Send("V6GpsLogAck");

        #endregion
    }
}

namespace OBRELIA.Obdario.CrashRemote.CrashRemote
{
    /// <summary>A CS-III log entry and how many entries remain after it.</summary>
    public class Cs3LogEntryResponse
    {
        public DateTime LogDate { get; set; }
        public int? Remaining { get; set; }
        public int? MaxClass { get; set; }
        public int? MicrophoneClassValue { get; set; }
        public int? Sensor { get; set; }
        public Dictionary<string, string> OtherFields { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return $"Cs3LogEntry({LogDate:s}, class {MaxClass}, remaining {Remaining})";
        }
    }
}

namespace OBRELIA.Obdario.CrashRemote.V6
{
    public class V6GetInfoResponse
    {
        public string ApplicationVersion { get; set; }
        public string BuildStamp { get; set; }
        public PhysicalAddress CurrentAccessPoint { get; set; }
        public int? CurrentAccessPointSignalStrengthInDb { get; set; }
        public List<V6WifiNetwork> VisibleNetworks { get; set; } = new List<V6WifiNetwork>();

        public override string ToString()
        {
            return $"V6 {ApplicationVersion} build {BuildStamp}, AP {CurrentAccessPoint} ({CurrentAccessPointSignalStrengthInDb} dB)";
        }
    }

    public class V6WifiNetwork
    {
        public PhysicalAddress MacAddress { get; set; }
        public string Ssid { get; set; }
        public int? SignalStrengthInDb { get; set; }
    }

    public class V6FirmwareInfoMekHybrid
    {
        /// <summary>E.g. "FW-REC-READY" when a staged firmware waits to be started.</summary>
        public string FlashStatus { get; set; }
        public FirmwareStartMode StartMode { get; set; }
    }
}

namespace OBRELIA.Obdario.CrashRemote.Firmware
{
    public enum FirmwareStartMode
    {
        ApplicationStartedIfIdleNoOrders = 0,
        RECHSTART = 1,
        BALD = 2,
        BATT_GETT = 3,
        NoStart = 255
    }

    /// <summary>STATUS_CODE_NONE: no staged flash result (added to the library's values).</summary>
    public enum HybFwStatusCode
    {
        STATUS_CODE_NONE = 0,
        STATUS_CODE_SET_READY = 1,
        STATUS_CODE_SET_FINISHED = 2,
        STATUS_CODE_SET_ERROR = 3
    }

    /// <summary>STAGED_FW_RUNNING: the module runs normally, not just powered on (added to the library's values).</summary>
    public enum StagedFirmwareModuleState
    {
        STAGED_FW_RUNNING = 0,
        STAGED_FW_AFTER_POWERON = 1
    }

    public class StagedHybridFlashStatus
    {
        public HybFwStatusCode StatusCode { get; set; }
        public StagedFirmwareModuleState ModuleState { get; set; }
        public FirmwareStartMode StartMode { get; set; }
    }

    /// <summary>Sends a Galnetor image to the IO controller's staged area; started later with StartMode.</summary>
    public class IoStagedHybridFirmwareFlasher : GalnetorHybridFlasher
    {
        public FirmwareStartMode StartMode { get; set; }

        internal override bool Staged => true;

        internal override FirmwareStartMode? StagedStartMode => StartMode;
    }

    /// <summary>Sends an AtMega image to the V6 board's staged area of a MEK hybrid; started with StartMode.</summary>
    public class V6StagedMekHybridFirmwareFlasher : HybridFirmwareFlasher
    {
        public FirmwareStartMode StartMode { get; set; }

        internal override bool Staged => true;

        internal override FirmwareStartMode? StagedStartMode => StartMode;

        internal override FirmwareImage SelectImage()
        {
            return SelectAtMegaImage();
        }
    }
}
