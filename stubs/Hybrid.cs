// Stand-in for the module protocol library, part OBRELIA.Obdario.Hybrid (HybridConnection, the stream connection,
// the data types, capabilities and exceptions), OBRELIA.Obdario.Hybrid.Firmware (firmware bundle and flashers) and
// OBRELIA.Obdario.Hybrid.MEKHybridProtocol. The connection talks a plain line protocol with the module
// stand-in (stubs/Devices); the command list is at the top of CrashRemote.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.CrashRemote.Firmware;
using OBRELIA.SerialPort;

namespace OBRELIA.Obdario.Hybrid
{
    #region Wire

    /// <summary>
    /// The JSON options both sides of the protocol use: PascalCase names as declared, enums as names,
    /// DateTime ISO 8601, byte[] as base64, PhysicalAddress as "AA:BB:CC:DD:EE:FF".
    /// </summary>
    public static class Wire
    {
        public static readonly JsonSerializerOptions Options = CreateOptions();

        private static JsonSerializerOptions CreateOptions()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
                DefaultIgnoreCondition = JsonIgnoreCondition.Never,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver()
            };
            options.Converters.Add(new JsonStringEnumConverter());
            options.Converters.Add(new PhysicalAddressConverter());
            options.MakeReadOnly();
            return options;
        }

        private sealed class PhysicalAddressConverter : JsonConverter<PhysicalAddress>
        {
            public override PhysicalAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                if (reader.TokenType == JsonTokenType.Null)
                {
                    return null;
                }
                string text = reader.GetString();
                var hex = new StringBuilder();
                foreach (char c in text)
                {
                    if (c != ':' && c != '-' && c != '.' && c != ' ')
                    {
                        hex.Append(c);
                    }
                }
                if (hex.Length % 2 != 0)
                {
                    throw new JsonException("Invalid physical address: " + text);
                }
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = byte.Parse(hex.ToString(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
                return new PhysicalAddress(bytes);
            }

            public override void Write(Utf8JsonWriter writer, PhysicalAddress value, JsonSerializerOptions options)
            {
                if (value == null)
                {
                    writer.WriteNullValue();
                    return;
                }
                var parts = new List<string>();
                foreach (byte b in value.GetAddressBytes())
                {
                    parts.Add(b.ToString("X2", CultureInfo.InvariantCulture));
                }
                writer.WriteStringValue(string.Join(":", parts));
            }
        }
    }

    #endregion

    #region Exceptions

    // ObdarioIOException is the base of the I/O failures (timeout, closed stream, silent sub-module), so that the
    // library's catch (ObdarioIOException) around ObdarioInit and Cs3ReadStatus covers them.
    // ModuleGone/ModuleError/CommandNotSupported/AccNAK derive from Exception directly (catch order of GAPS 2).

    public class OrderAbortedException : Exception
    {
        public OrderAbortedException() : base("Order aborted")
        {
        }

        public OrderAbortedException(string message) : base(message)
        {
        }

        public OrderAbortedException(Exception inner) : base("Order aborted: " + inner?.Message, inner)
        {
        }
    }

    public class ModuleChangedException : Exception
    {
        public ModuleChangedException(string message) : base(message)
        {
        }
    }

    public class ModuleErrorException : Exception
    {
        public ModuleErrorException(string message) : base(message)
        {
        }

        public ModuleErrorException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class ModuleGoneException : Exception
    {
        public ModuleGoneException(string message) : base(message)
        {
        }
    }

    public class ObdarioIOException : Exception
    {
        public ObdarioIOException(string message) : base(message)
        {
        }

        public ObdarioIOException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>No (valid) answer in time. Buffer holds the bytes that did come (empty when nothing came).</summary>
    public class ResponseTimeoutException : ObdarioIOException
    {
        public ResponseTimeoutException() : this("No response from module", null)
        {
        }

        public ResponseTimeoutException(string message) : this(message, null)
        {
        }

        public ResponseTimeoutException(string message, byte[] buffer) : base(message)
        {
            Buffer = buffer ?? new byte[0];
        }

        public byte[] Buffer { get; }
    }

    public class ConnectionClosedException : ObdarioIOException
    {
        public ConnectionClosedException(string message) : base(message)
        {
        }

        public ConnectionClosedException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class SubModuleNotRespondingException : ObdarioIOException
    {
        public SubModuleNotRespondingException(string message) : base(message)
        {
        }
    }

    #endregion

    #region Enums

    public enum UserType : byte
    {
        Valid = 0,
        Supervisor = 1,
        FreeUser = 2
    }

    public enum HoldMode
    {
        None = 0,
        Hold,
        Blank,
        ToNextDetachResponse,
        ToNextBootloaderResponse,
        AlternatingBlinking,
        NonAlternatingBlinking,
        Controller,
        ControllerKeepReset
    }

    /// <summary>
    /// The bootloader a module runs. None: the application runs. Standard: Galnetor hybrid bootloader.
    /// SmartLock / MekHybrid: the AtMega (XBoot) bootloader of a SmartLock / MEK hybrid. Seh: the SEH AtMega
    /// bootloader of a SmartLock (no serial number). Undetermined: an AtMega bootloader of a MEK hybrid whose
    /// staged area already holds firmware (its kind was not asked).
    /// </summary>
    public enum BootloaderType
    {
        None = 0,
        Standard,
        Undetermined,
        Seh,
        SmartLock,
        MekHybrid
    }

    public static class BootloaderTypeExtensions
    {
        public static bool IsSmartLock(this BootloaderType type)
        {
            return type == BootloaderType.SmartLock || type == BootloaderType.Seh;
        }

        public static bool IsMekHybrid(this BootloaderType type)
        {
            return type == BootloaderType.MekHybrid || type == BootloaderType.Undetermined;
        }

        public static bool IsAtMega(this BootloaderType type)
        {
            return type.IsSmartLock() || type.IsMekHybrid();
        }
    }

    [Flags]
    public enum ConfigByte1Bits : byte
    {
        CfgActive = 0x01,
        CfgFlashingLog = 0x02,
        CfgLockAutoOff = 0x04,
        CfgLongFlashingLog = 0x08,
        CfgShortFlashingLog = 0x10
    }

    public enum MaintenanceTimerType
    {
        Runtime = 0,
        EffectiveRuntime = 1
    }

    public enum EventsTimerMode : byte
    {
        BinaryDirect = 1
    }

    [Flags]
    public enum CrashAndLedStatus : byte
    {
        ActiveCrash = 0x01,
        PassiveCrash = 0x02
    }

    [Flags]
    public enum SpecialFunctionRequest : byte
    {
        Led1 = 0x01,
        Led2 = 0x02
    }

    #endregion

    #region Data classes

    public class LogEntry
    {
        public long Transponder { get; set; }
        public DateTime? Date { get; set; }
        public bool EndMarker { get; set; }
        public byte[] RawData { get; set; }
        public bool IsCrashWithData { get; set; }
        public int CrashClass { get; set; }
        public int CrashClassAcceleration { get; set; }
        public int CrashClassMicrophone { get; set; }
        public double CrashIntensityAcceleration { get; set; }
        public double CrashDurationAcceleration { get; set; }
        public double CrashIntensityMicrophone { get; set; }
        public double CrashDurationMicrophone { get; set; }

        [JsonIgnore]
        public DateTime MekmCompatibleDate => Date ?? DateTime.MinValue;

        public bool IsEndMarker()
        {
            return EndMarker;
        }

        public override string ToString()
        {
            return EndMarker ? "LogEntry(end marker)" : $"LogEntry({Transponder}, {Date:s})";
        }
    }

    /// <summary>Module status byte: bit 0x01 seated, 0x02 logged on, 0x08 crash.</summary>
    public class ModuleStatus
    {
        public byte RawStatus { get; set; }

        [JsonIgnore]
        public bool IsSeated => (RawStatus & 0x01) != 0;

        [JsonIgnore]
        public bool IsLoggedOn => (RawStatus & 0x02) != 0;

        [JsonIgnore]
        public bool IsCrash => (RawStatus & 0x08) != 0;

        public override string ToString()
        {
            return $"ModuleStatus(0x{RawStatus:X2})";
        }
    }

    /// <summary>The EEPROM partition: the log ring is LowerLogBound..UpperLogBound (inclusive).</summary>
    public class MemoryPartition
    {
        public bool LogPointerValid { get; set; }
        public int NewestLogEntryPos { get; set; }
        public int OldestAndNextLogEntryPos { get; set; }
        public int LowerLogBound { get; set; }
        public int UpperLogBound { get; set; }
        public int UpperTransponderBound { get; set; }
        public int MaxMasterCount { get; set; }
        public int MaxUserCount { get; set; }

        /// <summary>Wraps a position that ran past either end of the log ring back into it.</summary>
        public int CalculateLogOverflow(int position)
        {
            int size = UpperLogBound - LowerLogBound + 1;
            if (size <= 0)
            {
                return position;
            }
            int offset = (position - LowerLogBound) % size;
            if (offset < 0)
            {
                offset += size;
            }
            return LowerLogBound + offset;
        }
    }

    public class ConfigBlock0
    {
        public int ConfigBlock1Address { get; set; }
        public int NumberOfConfigBlocks { get; set; }
    }

    public class ConfigBlock1
    {
        public byte MasterCount { get; set; }
    }

    public class MaintenanceTimerDurationConfig
    {
        public long WarningDuration { get; set; }
        public long AlarmDuration { get; set; }
        public long DueDuration { get; set; }
    }

    public class MaintenanceTimerTimeConfig
    {
        public DateTime? WarningTime { get; set; }
        public DateTime? AlarmTime { get; set; }
        public DateTime? DueTime { get; set; }
    }

    /// <summary>
    /// Events timer configuration. The 12-byte form: byte 0 mode, 1 event 1 hysteresis on, 2 event 1 hysteresis off,
    /// 3 event 2 hysteresis on, 4 event 2 hysteresis off, 5..11 reserved.
    /// </summary>
    public class EventsTimerConfiguration
    {
        /// <summary>For System.Text.Json: the module stand-in reads the configuration from the wire and its state file.</summary>
        public EventsTimerConfiguration()
        {
        }

        public EventsTimerConfiguration(byte[] config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            if (config.Length != 12)
            {
                throw new ArgumentException("The events timer configuration has 12 bytes", nameof(config));
            }
            EventMode = (EventsTimerMode)config[0];
            Event1HystOn = config[1];
            Event1HystOff = config[2];
            Event2HystOn = config[3];
            Event2HystOff = config[4];
        }

        public EventsTimerMode EventMode { get; set; }
        public byte Event1HystOn { get; set; }
        public byte Event1HystOff { get; set; }
        public byte Event2HystOn { get; set; }
        public byte Event2HystOff { get; set; }
    }

    public class GetExtendedModuleStatusResponse
    {
        public byte[] RawData { get; set; }
        public ModuleStatus ModuleStatus { get; set; }
        public byte StatusAddress { get; set; }
        public CrashAndLedStatus CrashAndLedStatus { get; set; }
        public byte? Battery { get; set; }
        public bool RepairMode { get; set; }
        public byte? MaintenanceTimerDue { get; set; }
        public byte? MaintenanceTimerBhz { get; set; }
        public byte? MaintenanceTimerEffBhz { get; set; }
        public byte D6Data { get; set; }
        public byte D7Data { get; set; }
    }

    public class GetVersionResponse
    {
        public byte HybridType { get; set; }
        public byte HybridVersion { get; set; }
        public string ReadableVersion { get; set; }

        public override string ToString()
        {
            return ReadableVersion ?? $"{HybridType}/{HybridVersion}";
        }
    }

    /// <summary>The answer to ObdarioInit: who the module is.</summary>
    public class ObdarioInitResponse
    {
        public uint ModuleAddress { get; set; }
        public byte HybridType { get; set; }
        public byte HybridVersion { get; set; }
        public string ReadableVersion { get; set; }
        public MekmMasterEntry MekmMasterEntry { get; set; }
    }

    public class AkTextCollection
    {
        public List<AkLanguage> Languages { get; set; } = new List<AkLanguage>();

        /// <summary>CRC-16/CCITT (0x1021, start 0xFFFF) over all languages' texts in order.</summary>
        public ushort CalculateCrc()
        {
            ushort crc = 0xFFFF;
            foreach (var language in Languages)
            {
                foreach (var text in language.AkTextData)
                {
                    crc = Crc(crc, new[] { (byte)(text.MekmTextId >> 8), (byte)text.MekmTextId });
                    crc = Crc(crc, Encoding.UTF8.GetBytes((text.QuestionText ?? "") + "\0" + (text.YesText ?? "") + "\0" +
                                                          (text.NoText ?? "") + "\0"));
                    crc = Crc(crc, new[] { (byte)text.ButtonMode, text.ResultMode });
                }
            }
            return crc;
        }

        private static ushort Crc(ushort crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }

    public class AkLanguage
    {
        public List<AkTextData> AkTextData { get; set; } = new List<AkTextData>();
    }

    public class AkTextData
    {
        public int MekmTextId { get; set; }
        public string QuestionText { get; set; }
        public string YesText { get; set; }
        public string NoText { get; set; }
        public int ButtonMode { get; set; }
        public byte ResultMode { get; set; }
    }

    public struct MekmMasterEntry
    {
        public MekmMasterEntry(int mekmDbId, int updateNr, DateTime updateTimestamp)
        {
            MekmDbId = mekmDbId;
            UpdateNr = updateNr;
            UpdateTimestamp = updateTimestamp;
        }

        public int MekmDbId { get; set; }
        public int UpdateNr { get; set; }
        public DateTime? UpdateTimestamp { get; set; }

        public override string ToString()
        {
            return $"MekmMasterEntry(db {MekmDbId}, update {UpdateNr}, {UpdateTimestamp:s})";
        }
    }

    #endregion

    #region Capabilities

    /// <summary>
    /// What a module can do, from its type and version (HybridType is an ASCII letter).
    /// <code>
    /// type              | kind            | large mem | master count | fixed transp. | app/0815 | 2 relays | 3-level crash | special fn | F10 | SL serial | max expiry
    /// below 'E' (0x45)  | Galnetor D, old | no        | yes          | 2             | no       | no       | no            | no         | no  | no        | 2063-12-31
    /// 'E' version < 20  | Galnetor E      | no        | yes          | 2             | no       | yes      | no            | no         | no  | no        | 2063-12-31
    /// 'E' version >= 20 | Galnetor E      | no        | yes          | 4             | yes      | yes      | no            | yes        | no  | no        | 2063-12-31
    /// 'F' (0x46), other | Galnetor F      | yes       | yes          | 4             | yes      | yes      | version >= 32 | yes        | yes | no        | 2063-12-31
    /// 'M' (0x4D)        | MEK hybrid      | yes       | yes          | 4             | yes      | yes      | yes           | yes        | yes | no        | 2099-12-31
    /// 'S' (0x53)        | SmartLock       | no        | no           | 2             | no       | no       | no            | version >= 2 | no | version >= 2 | 2099-12-31
    /// </code>
    /// "Other" means every type above 'F' that is not 'M' or 'S'. SmartLock and MEK hybrid run on an AtMega1284.
    /// </summary>
    public class HybridCapabilities
    {
        internal const byte TypeE = 0x45;
        internal const byte TypeF = 0x46;
        internal const byte TypeMekHybrid = 0x4D;
        internal const byte TypeSmartLock = 0x53;

        private readonly byte _type;
        private readonly byte _version;

        private HybridCapabilities(byte type, byte version)
        {
            _type = type;
            _version = version;
        }

        public static HybridCapabilities ForVersion(byte type, byte version)
        {
            return new HybridCapabilities(type, version);
        }

        private bool IsGalnetor => _type != TypeMekHybrid && _type != TypeSmartLock;

        private bool IsGalnetorF => IsGalnetor && _type >= TypeF;

        public DateTime MaxExpirationDate => IsGalnetor ? new DateTime(2063, 12, 31) : new DateTime(2099, 12, 31);

        public bool IsSmartLock()
        {
            return _type == TypeSmartLock;
        }

        public bool IsMEKHybrid()
        {
            return _type == TypeMekHybrid;
        }

        public bool UsesLargeMemory()
        {
            return IsGalnetorF || IsMEKHybrid();
        }

        public bool UsesMasterCount()
        {
            return !IsSmartLock();
        }

        public int GetNumberOfFixedTransponders()
        {
            return HasAppAnd0815Transponders() ? 4 : 2;
        }

        public bool SupportsSmartLockSerialNumber()
        {
            return IsSmartLock() && _version >= 2;
        }

        public bool SupportsTwoRelaisCommands()
        {
            return (IsGalnetor && _type >= TypeE) || IsMEKHybrid();
        }

        public bool SupportsThreeLevelCrashLogic()
        {
            return (IsGalnetorF && _version >= 32) || IsMEKHybrid();
        }

        public bool SupportsSpecialFunction()
        {
            return IsGalnetorF || (_type == TypeE && _version >= 20) || IsMEKHybrid() || (IsSmartLock() && _version >= 2);
        }

        public bool SupportsF10Commands()
        {
            return IsGalnetorF || IsMEKHybrid();
        }

        public bool HasAppAnd0815Transponders()
        {
            return IsGalnetorF || (_type == TypeE && _version >= 20) || IsMEKHybrid();
        }

        public override string ToString()
        {
            return $"HybridCapabilities(type 0x{_type:X2}, version {_version})";
        }
    }

    #endregion

    #region Protocol helpers

    /// <summary>Raw request lines for probing a serial line before the connection talks commands.</summary>
    public static class HybridProtocol
    {
        /// <summary>The request line "GetModuleAddress\n"; the module answers it with one line.</summary>
        public static byte[] BuildGetModuleAddressCommand()
        {
            return Encoding.UTF8.GetBytes("GetModuleAddress\n");
        }
    }

    public static class AtMegaProtocol
    {
        /// <summary>The request line "AtMegaBootloaderGetVersion\n"; the module answers it with one line.</summary>
        public static byte[] BuildBootloaderGetVersionCommand()
        {
            return Encoding.UTF8.GetBytes("AtMegaBootloaderGetVersion\n");
        }
    }

    public static class MEKConverter
    {
        /// <summary>Big-endian 16-bit value at data[offset].</summary>
        public static uint ParseUint16(byte[] data, int offset)
        {
            return (uint)((data[offset] << 8) | data[offset + 1]);
        }
    }

    #endregion

    #region Stream connection

    /// <summary>The raw byte/line stream to a module (socket or serial port).</summary>
    public interface IStreamConnection
    {
        /// <summary>Read timeout in milliseconds.</summary>
        int ReadTimeout { get; set; }

        /// <summary>The serial port under the stream, or null for a socket.</summary>
        SerialPortBase SerialPort { get; }

        void ClearInBuffer();

        string ReadLine();

        void ReadExact(byte[] buffer, int offset, int count);

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);

        void WaitFor(string text, int timeoutMs, WaitHandle abort);

        void WriteString(string text);
    }

    /// <summary>
    /// A buffered stream connection over a Socket or a SerialPortBase. A reader thread moves incoming bytes into a
    /// buffer, so raw reads, line reads and the command protocol can be mixed, timeouts are exact (ReadTimeout), and
    /// the end of the stream is seen at once (Closed). Reads throw ResponseTimeoutException (Buffer = the bytes that
    /// are waiting) when not enough came in time, and ConnectionClosedException when the stream ended.
    /// </summary>
    public class StreamConnection : IStreamConnection, IDisposable
    {
        private const int DefaultReadTimeout = 3000;

        private readonly Socket _socket;
        private readonly SerialPortBase _serialPort;
        private readonly Stream _stream;
        private readonly object _lock = new object();
        private readonly object _writeLock = new object();
        private byte[] _buffer = new byte[4096];
        private int _count;
        private bool _closed;
        private volatile bool _disposed;
        private EventHandler _closedHandlers;

        // A driver that keeps its socket may make a new connection over it for each module connection
        // (EasyPointDriver): the newest connection on a socket reads it, the older ones end (as if closed).
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Socket, StreamConnection> SocketReaders =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Socket, StreamConnection>();

        public StreamConnection(Socket socket)
        {
            _socket = socket ?? throw new ArgumentNullException(nameof(socket));
            SocketReaders.AddOrUpdate(socket, this);
            StartReader();
        }

        public StreamConnection(SerialPortBase serialPort)
        {
            _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
            _stream = serialPort.BaseStream;
            try
            {
                if (_stream.CanTimeout)
                {
                    // the reader thread wakes up now and then to notice a Dispose
                    _stream.ReadTimeout = 200;
                }
            }
            catch (Exception)
            {
                // a stream that refuses a timeout is read blocking
            }
            StartReader();
        }

        public int ReadTimeout { get; set; } = DefaultReadTimeout;

        public SerialPortBase SerialPort => _serialPort;

        /// <summary>True once the stream has ended (the buffered bytes may still be read).</summary>
        internal bool IsClosed
        {
            get
            {
                lock (_lock)
                {
                    return _closed;
                }
            }
        }

        /// <summary>Raised once when the stream ends; a handler added after that is called at once.</summary>
        internal event EventHandler Closed
        {
            add
            {
                bool callNow;
                lock (_lock)
                {
                    callNow = _closed;
                    if (!callNow)
                    {
                        _closedHandlers += value;
                    }
                }
                if (callNow)
                {
                    value?.Invoke(this, EventArgs.Empty);
                }
            }
            remove
            {
                lock (_lock)
                {
                    _closedHandlers -= value;
                }
            }
        }

        private void StartReader()
        {
            var thread = new Thread(ReaderLoop)
            {
                IsBackground = true,
                Name = "StreamConnection reader"
            };
            thread.Start();
        }

        private void ReaderLoop()
        {
            var chunk = new byte[4096];
            while (!_disposed)
            {
                int read;
                try
                {
                    if (_socket != null && !WaitForSocketData())
                    {
                        break;
                    }
                    read = _socket != null ? _socket.Receive(chunk) : _stream.Read(chunk, 0, chunk.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (IOException e) when (e.InnerException is TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    break;
                }
                if (read <= 0)
                {
                    break;
                }
                lock (_lock)
                {
                    EnsureCapacity(_count + read);
                    Array.Copy(chunk, 0, _buffer, _count, read);
                    _count += read;
                    Monitor.PulseAll(_lock);
                }
            }
            MarkClosed();
        }

        /// <summary>Waits until the socket has data or ended; false when a newer connection reads the socket.</summary>
        private bool WaitForSocketData()
        {
            while (true)
            {
                bool readable = _socket.Poll(200000, SelectMode.SelectRead);
                if (SocketReaders.TryGetValue(_socket, out var newest) && newest != this)
                {
                    return false;
                }
                if (readable || _disposed)
                {
                    return true;
                }
            }
        }

        private void MarkClosed()
        {
            EventHandler handlers;
            lock (_lock)
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
                handlers = _closedHandlers;
                _closedHandlers = null;
                Monitor.PulseAll(_lock);
            }
            handlers?.Invoke(this, EventArgs.Empty);
        }

        private void EnsureCapacity(int size)
        {
            if (size > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Max(size, _buffer.Length * 2));
            }
        }

        /// <summary>Takes count bytes from the front of the buffer (caller holds _lock).</summary>
        private byte[] Take(int count)
        {
            var result = new byte[count];
            Array.Copy(_buffer, 0, result, 0, count);
            Array.Copy(_buffer, count, _buffer, 0, _count - count);
            _count -= count;
            return result;
        }

        private byte[] Snapshot()
        {
            var result = new byte[_count];
            Array.Copy(_buffer, 0, result, 0, _count);
            return result;
        }

        private int IndexOf(byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= _count; i++)
            {
                int j = 0;
                while (j < pattern.Length && _buffer[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Waits (caller holds _lock) until ready() gives a result >= 0, the deadline passes (timeout), the stream
        /// ends with ready() still negative (closed) or abort is set (timeout).
        /// </summary>
        private int WaitUntil(Func<int> ready, int timeoutMs, WaitHandle abort, string what)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            while (true)
            {
                int result = ready();
                if (result >= 0)
                {
                    return result;
                }
                if (_closed || _disposed)
                {
                    throw new ConnectionClosedException("Connection closed while waiting for " + what);
                }
                if (abort != null && abort.WaitOne(0))
                {
                    throw new ResponseTimeoutException("Aborted while waiting for " + what, Snapshot());
                }
                int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                {
                    throw new ResponseTimeoutException("Timeout waiting for " + what, Snapshot());
                }
                Monitor.Wait(_lock, abort != null ? Math.Min(remaining, 50) : remaining);
            }
        }

        public void ClearInBuffer()
        {
            if (_serialPort != null)
            {
                try
                {
                    _serialPort.DiscardInBuffer();
                }
                catch (Exception)
                {
                    // nothing to discard on a closed port
                }
            }
            DiscardBuffered();
        }

        /// <summary>Drops what the reader has buffered (not the port's own buffer).</summary>
        internal void DiscardBuffered()
        {
            lock (_lock)
            {
                _count = 0;
            }
        }

        public string ReadLine()
        {
            return ReadLine(ReadTimeout);
        }

        /// <summary>Reads one line ending in "\n"; "\r" is removed.</summary>
        internal string ReadLine(int timeoutMs)
        {
            byte[] line;
            lock (_lock)
            {
                int end = WaitUntil(() => Array.IndexOf(_buffer, (byte)'\n', 0, _count), timeoutMs, null, "a line");
                line = Take(end + 1);
            }
            return Encoding.UTF8.GetString(line, 0, line.Length - 1).Replace("\r", "");
        }

        public void ReadExact(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                WaitUntil(() => _count >= count ? count : -1, ReadTimeout, null, count + " bytes");
                Array.Copy(Take(count), 0, buffer, offset, count);
            }
        }

        /// <summary>Reads what is there (at least one byte, at most count), waiting up to ReadTimeout for it.</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
            {
                return 0;
            }
            lock (_lock)
            {
                int n = WaitUntil(() => _count > 0 ? Math.Min(_count, count) : -1, ReadTimeout, null, "data");
                Array.Copy(Take(n), 0, buffer, offset, n);
                return n;
            }
        }

        /// <summary>Waits until text has come and consumes everything up to and including it.</summary>
        public void WaitFor(string text, int timeoutMs, WaitHandle abort)
        {
            byte[] pattern = Encoding.UTF8.GetBytes(text);
            lock (_lock)
            {
                int index = WaitUntil(() => IndexOf(pattern), timeoutMs, abort, "\"" + text + "\"");
                Take(index + pattern.Length);
            }
        }

        public void WaitFor(string text, int timeoutMs)
        {
            WaitFor(text, timeoutMs, null);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (_disposed)
            {
                throw new ConnectionClosedException("Connection disposed");
            }
            if (_serialPort != null && IsClosed)
            {
                // a hung-up port (a pty whose other end went) would keep the bytes queued and block its Close
                throw new ConnectionClosedException("Serial port closed");
            }
            try
            {
                lock (_writeLock)
                {
                    if (_socket != null)
                    {
                        int sent = 0;
                        while (sent < count)
                        {
                            sent += _socket.Send(buffer, offset + sent, count - sent, SocketFlags.None);
                        }
                    }
                    else
                    {
                        _stream.Write(buffer, offset, count);
                        _stream.Flush();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException ||
                                      e is InvalidOperationException || e is TimeoutException)
            {
                MarkClosed();
                throw new ConnectionClosedException("Connection closed while writing: " + e.Message, e);
            }
        }

        public void WriteString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                if (_socket != null)
                {
                    try
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                        // already shut down by the other side
                    }
                    _socket.Close();
                }
                else
                {
                    _serialPort.Dispose();
                }
            }
            catch (Exception)
            {
                // closing a broken stream
            }
            MarkClosed();
        }
    }

    #endregion

    #region Connection

    /// <summary>
    /// A connection to a module over the line protocol (command list at the top of CrashRemote.cs): each module command sends one request line
    /// ("Command" or "Command [json args]") and reads one answer line ("OK", "OK json", "ERR ExceptionName message").
    /// Lines that are neither (welcome lines, leftovers, a bootloader's answer) are skipped; when no answer comes
    /// within Stream.ReadTimeout, ResponseTimeoutException is thrown with Buffer = the skipped and partial bytes
    /// ("ERR ResponseTimeoutException" stands for a silent module: empty Buffer). A command is tried MaxCommandTries
    /// times (default 2), retrying on ResponseTimeoutException only.
    /// </summary>
    public class HybridConnection
    {
        /// <summary>Default of MaxCommandTries: one retry after a timeout.</summary>
        private const int DefaultMaxCommandTries = 2;

        private static readonly Dictionary<string, Func<string, byte[], Exception>> ModuleExceptions =
            new Dictionary<string, Func<string, byte[], Exception>>
            {
                { nameof(ResponseTimeoutException), (m, line) => new ResponseTimeoutException(m) },
                { nameof(ConnectionClosedException), (m, line) => new ConnectionClosedException(m) },
                { nameof(CommandNotSupportedException), (m, line) => new CommandNotSupportedException(m) },
                { nameof(AccNAKException), (m, line) => new AccNAKException(m) },
                { nameof(ModuleErrorException), (m, line) => new ModuleErrorException(m) },
                { nameof(ModuleGoneException), (m, line) => new ModuleGoneException(m) },
                { nameof(ModuleChangedException), (m, line) => new ModuleChangedException(m) },
                { nameof(ObdarioIOException), (m, line) => new ObdarioIOException(m) },
                { nameof(SubModuleNotRespondingException), (m, line) => new SubModuleNotRespondingException(m) },
                { nameof(OrderAbortedException), (m, line) => new OrderAbortedException(m) },
                { nameof(FormatException), (m, line) => new FormatException(m) },
                { nameof(ArgumentException), (m, line) => new ArgumentException(m) }
            };

        private readonly StreamConnection _stream;
        private readonly object _commandLock = new object();
        private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>();
        private readonly object _lostLock = new object();
        private EventHandler _moduleLostHandlers;
        private bool _lost;
        private bool _disposed;
        private bool _clockRead;
        private int _maxCommandTries = DefaultMaxCommandTries;
        private HoldMode _autoHoldMode = HoldMode.None;
        private int _holdCommandFrequency;

        private protected HybridConnection(StreamConnection stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _stream.Closed += (sender, e) => RaiseModuleLost();
        }

        public IStreamConnection Stream => _stream;

        /// <summary>Null until ObdarioInit (or GetVersion) told type and version.</summary>
        public HybridCapabilities Capabilities { get; private set; }

        /// <summary>Set by the driver when it expects an AtMega bootloader (kept here, not sent).</summary>
        public bool ExpectAtMegaBootloader { get; set; }

        public byte HybridType { get; private set; }

        public byte HybridVersion { get; private set; }

        public uint ModuleAddress { get; private set; }

        public string ReadableVersion { get; private set; }

        public MekmMasterEntry MekmMasterEntry { get; private set; }

        public int MaxCommandTries
        {
            get { return _maxCommandTries; }
            set { _maxCommandTries = Math.Max(1, value); }
        }

        /// <summary>
        /// Fires once when the stream closes or the connection is disposed; a handler added after that is called at once.
        /// </summary>
        public event EventHandler ModuleLost
        {
            add
            {
                bool callNow;
                lock (_lostLock)
                {
                    callNow = _lost;
                    if (!callNow)
                    {
                        _moduleLostHandlers += value;
                    }
                }
                if (callNow)
                {
                    value?.Invoke(this, EventArgs.Empty);
                }
            }
            remove
            {
                lock (_lostLock)
                {
                    _moduleLostHandlers -= value;
                }
            }
        }

        /// <summary>Hold mode; setting it tells the module (SetAutoHoldMode), best effort.</summary>
        public HoldMode AutoHoldMode
        {
            get { return _autoHoldMode; }
            set
            {
                _autoHoldMode = value;
                TellModule("SetAutoHoldMode", value);
            }
        }

        /// <summary>Toggle duration of the hold command (blinking); setting it tells the module, best effort.</summary>
        public int HoldCommandFrequency
        {
            get { return _holdCommandFrequency; }
            set
            {
                _holdCommandFrequency = value;
                TellModule("SetHoldCommandFrequency", value);
            }
        }

        public object GetAttribute(string key)
        {
            lock (_attributes)
            {
                object value;
                return _attributes.TryGetValue(key, out value) ? value : null;
            }
        }

        public void SetAttribute(string key, object value)
        {
            lock (_attributes)
            {
                _attributes[key] = value;
            }
        }

        #region Commands of the base

        public DateTime ReadClock()
        {
            var clock = Call<DateTime>("ReadClock");
            _clockRead = true;
            return clock;
        }

        /// <summary>Returns the flash log pointer.</summary>
        public int ReadConfigFromFlash(bool forceRead, bool verifyRead)
        {
            return Call<int>("ReadConfigFromFlash", forceRead, verifyRead);
        }

        public LogEntry ReadLogEntryFromEEProm(int position)
        {
            return Call<LogEntry>("ReadLogEntryFromEEProm", position);
        }

        /// <summary>readClockBeforeIfNeeded: reads the module clock first if this connection has not read it yet.</summary>
        public LogEntry ReadLogEntryFromFlash(int position, bool forceRead = false, bool verifyRead = false,
            bool readClockBeforeIfNeeded = false)
        {
            if (readClockBeforeIfNeeded && !_clockRead)
            {
                ReadClock();
            }
            return Call<LogEntry>("ReadLogEntryFromFlash", position, forceRead, verifyRead);
        }

        public MemoryPartition ReadMemoryPartiton()
        {
            return Call<MemoryPartition>("ReadMemoryPartiton");
        }

        #endregion

        /// <summary>Closes the stream; ModuleLost fires.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _stream.Dispose();
            RaiseModuleLost();
        }

        #region Protocol

        /// <summary>Keeps what the module told about itself (ObdarioInit, GetVersion).</summary>
        private protected void SetIdentity(byte hybridType, byte hybridVersion, string readableVersion)
        {
            HybridType = hybridType;
            HybridVersion = hybridVersion;
            ReadableVersion = readableVersion;
            Capabilities = HybridCapabilities.ForVersion(hybridType, hybridVersion);
        }

        private protected void SetModuleAddress(uint address)
        {
            ModuleAddress = address;
        }

        private protected void SetMekmMasterEntry(MekmMasterEntry entry)
        {
            MekmMasterEntry = entry;
        }

        /// <summary>Sends a command and returns its answer as T (up to MaxCommandTries tries on timeout).</summary>
        private protected T Call<T>(string command, params object[] args)
        {
            int tries = MaxCommandTries;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return CallOnce<T>(command, args);
                }
                catch (ResponseTimeoutException) when (attempt < tries)
                {
                    // next try
                }
            }
        }

        /// <summary>Sends a command whose answer is "OK".</summary>
        private protected void Send(string command, params object[] args)
        {
            Call<JsonElement?>(command, args);
        }

        /// <summary>Sends a request line and does not wait for an answer (the module answers raw, if at all).</summary>
        private protected void SendWithoutAnswer(string command, params object[] args)
        {
            lock (_commandLock)
            {
                _stream.DiscardBuffered();
                _stream.WriteString(BuildRequest(command, args));
            }
        }

        private static string BuildRequest(string command, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return command + "\n";
            }
            return command + " " + JsonSerializer.Serialize(args, Wire.Options) + "\n";
        }

        private T CallOnce<T>(string command, object[] args)
        {
            lock (_commandLock)
            {
                // whatever is still waiting (leftovers of an earlier exchange) is not the answer to this request
                _stream.DiscardBuffered();
                _stream.WriteString(BuildRequest(command, args));

                var skipped = new List<byte>();
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(_stream.ReadTimeout);
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    string line;
                    try
                    {
                        line = _stream.ReadLine(Math.Max(0, remaining));
                    }
                    catch (ResponseTimeoutException e)
                    {
                        skipped.AddRange(e.Buffer);
                        throw new ResponseTimeoutException("No answer to " + command, skipped.ToArray());
                    }

                    if (line.Length == 0)
                    {
                        continue;
                    }
                    if (line == "OK")
                    {
                        return default(T);
                    }
                    if (line.StartsWith("OK ", StringComparison.Ordinal))
                    {
                        return Parse<T>(command, line.Substring(3));
                    }
                    if (line.StartsWith("ERR ", StringComparison.Ordinal))
                    {
                        throw ModuleException(line);
                    }
                    skipped.AddRange(Encoding.UTF8.GetBytes(line + "\n"));
                }
            }
        }

        private static T Parse<T>(string command, string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, Wire.Options);
            }
            catch (JsonException e)
            {
                throw new ModuleErrorException("Invalid answer to " + command + ": " + json, e);
            }
        }

        private static Exception ModuleException(string line)
        {
            string rest = line.Substring(4);
            int space = rest.IndexOf(' ');
            string name = space < 0 ? rest : rest.Substring(0, space);
            string message = space < 0 ? name : rest.Substring(space + 1);
            Func<string, byte[], Exception> factory;
            if (ModuleExceptions.TryGetValue(name, out factory))
            {
                return factory(message, Encoding.UTF8.GetBytes(line + "\n"));
            }
            return new ModuleErrorException(name + ": " + message);
        }

        private void TellModule(string command, object value)
        {
            if (_disposed || _stream.IsClosed)
            {
                return;
            }
            try
            {
                CallOnce<JsonElement?>(command, new[] { value });
            }
            catch (Exception e) when (e is ObdarioIOException || e is CommandNotSupportedException)
            {
                // best effort: a module that is gone, silent or without hold modes keeps the value only here
            }
        }

        private void RaiseModuleLost()
        {
            EventHandler handlers;
            lock (_lostLock)
            {
                if (_lost)
                {
                    return;
                }
                _lost = true;
                handlers = _moduleLostHandlers;
                _moduleLostHandlers = null;
            }
            handlers?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Firmware transfer (used by the flashers)

        internal void FlashBegin(string kind, byte hybridType, byte hybridVersion, int totalBytes, bool staged,
            FirmwareStartMode? startMode)
        {
            Send("FlashBegin", kind, hybridType, hybridVersion, totalBytes, staged, startMode);
        }

        internal void FlashBlock(int offset, byte[] data)
        {
            Send("FlashBlock", offset, data);
        }

        internal void FlashEnd()
        {
            Send("FlashEnd");
        }

        #endregion
    }

    #endregion
}

namespace OBRELIA.Obdario.Hybrid.Firmware
{
    /// <summary>One firmware image: the type and version it brings, and its data.</summary>
    internal class FirmwareImage
    {
        public string Kind;
        public byte HybridType;
        public byte HybridVersion;
        public byte[] Data;
    }

    /// <summary>
    /// The firmware images of an order, one per kind. File format (own): first line "NMFW &lt;hybridType&gt;
    /// &lt;hybridVersion&gt;" (decimal), then the image data up to the end.
    /// </summary>
    public class FirmwareBundle
    {
        internal const string KindF = "F";
        internal const string KindDNew = "DNew";
        internal const string KindDOld = "DOld";
        internal const string KindSmartLockV1 = "SmartLockV1";
        internal const string KindAtMega1284 = "AtMega1284";

        private readonly Dictionary<string, FirmwareImage> _images = new Dictionary<string, FirmwareImage>();

        public void LoadFirmwareF(Stream firmware)
        {
            Load(KindF, firmware);
        }

        public void LoadFirmwareDNew(Stream firmware)
        {
            Load(KindDNew, firmware);
        }

        public void LoadFirmwareDOld(Stream firmware)
        {
            Load(KindDOld, firmware);
        }

        public void LoadFirmwareSmartLockV1(Stream firmware)
        {
            Load(KindSmartLockV1, firmware);
        }

        public void LoadFirmwareAtMega1284(Stream firmware)
        {
            Load(KindAtMega1284, firmware);
        }

        internal bool Has(string kind)
        {
            lock (_images)
            {
                return _images.ContainsKey(kind);
            }
        }

        internal FirmwareImage Get(string kind)
        {
            lock (_images)
            {
                FirmwareImage image;
                if (!_images.TryGetValue(kind, out image))
                {
                    throw new InvalidOperationException("No firmware image of kind " + kind +
                                                        " was loaded (LoadFirmware" + kind + ")");
                }
                return image;
            }
        }

        private void Load(string kind, Stream firmware)
        {
            if (firmware == null)
            {
                throw new ArgumentNullException(nameof(firmware));
            }
            var all = new MemoryStream();
            firmware.CopyTo(all);
            byte[] bytes = all.ToArray();

            int end = Array.IndexOf(bytes, (byte)'\n');
            string header = Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end).TrimEnd('\r');
            string[] parts = header.Split(' ');
            byte type, version;
            if (end < 0 || parts.Length != 3 || parts[0] != "NMFW" ||
                !byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out type) ||
                !byte.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out version))
            {
                throw new InvalidDataException("Not a firmware file of kind " + kind +
                                               ": the first line must be \"NMFW <hybridType> <hybridVersion>\"");
            }
            var data = new byte[bytes.Length - end - 1];
            Array.Copy(bytes, end + 1, data, 0, data.Length);
            lock (_images)
            {
                _images[kind] = new FirmwareImage { Kind = kind, HybridType = type, HybridVersion = version, Data = data };
            }
        }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int progress, int total)
        {
            Progress = progress;
            Total = total;
        }

        public int Progress { get; }

        public int Total { get; }
    }

    /// <summary>
    /// Sends a firmware image of the bundle to the module with three commands:
    /// <code>
    /// FlashBegin [kind, hybridType, hybridVersion, totalBytes, staged, startMode]  -> OK
    ///     kind: "F" | "DNew" | "DOld" | "SmartLockV1" | "AtMega1284"; type/version: what the image brings (its
    ///     NMFW header); staged: true = store in the staged area (started later by StartStagedHybridFlash /
    ///     V6StartFirmwareUpdateMekHybrid with startMode), false = flash directly; startMode: a FirmwareStartMode
    ///     name for staged flashes, null for direct ones.
    /// FlashBlock [offset, data]  -> OK      data: base64 of up to 256 bytes at byte offset (a repeated block is
    ///     written again at the same offset).
    /// FlashEnd  -> OK       direct: the module restarts running the image's type and version; staged: the staged
    ///     flash status becomes STATUS_CODE_SET_READY with startMode. A module in the wrong state answers ERR.
    /// </code>
    /// Progress fires after each block (Progress = blocks sent, Total = block count).
    /// </summary>
    public abstract class HybridFirmwareFlasher
    {
        internal const int BlockSize = 256;

        public HybridConnection Connection { get; set; }

        public FirmwareBundle FirmwareBundle { get; set; }

        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>The image this flasher sends (throws when the bundle lacks it).</summary>
        internal abstract FirmwareImage SelectImage();

        internal virtual bool Staged => false;

        internal virtual FirmwareStartMode? StagedStartMode => null;

        public void Flash()
        {
            if (Connection == null)
            {
                throw new InvalidOperationException("The flasher has no connection");
            }
            if (FirmwareBundle == null)
            {
                throw new InvalidOperationException("The flasher has no firmware bundle");
            }
            FirmwareImage image = SelectImage();
            int blocks = (image.Data.Length + BlockSize - 1) / BlockSize;
            Connection.FlashBegin(image.Kind, image.HybridType, image.HybridVersion, image.Data.Length, Staged,
                StagedStartMode);
            for (int i = 0; i < blocks; i++)
            {
                int offset = i * BlockSize;
                var block = new byte[Math.Min(BlockSize, image.Data.Length - offset)];
                Array.Copy(image.Data, offset, block, 0, block.Length);
                Connection.FlashBlock(offset, block);
                Progress?.Invoke(this, new ProgressEventArgs(i + 1, blocks));
            }
            Connection.FlashEnd();
        }

        /// <summary>
        /// AtMega image: a SmartLock V1 (type 'S', version 1) takes SmartLockV1, every other module AtMega1284;
        /// a module of unknown type (bootloader connection, type 0) takes AtMega1284 unless only SmartLockV1 is loaded.
        /// </summary>
        internal FirmwareImage SelectAtMegaImage()
        {
            byte type = Connection.HybridType;
            if (type == HybridCapabilities.TypeSmartLock && Connection.HybridVersion == 1)
            {
                return FirmwareBundle.Get(FirmwareBundle.KindSmartLockV1);
            }
            if (type == 0 && !FirmwareBundle.Has(FirmwareBundle.KindAtMega1284) &&
                FirmwareBundle.Has(FirmwareBundle.KindSmartLockV1))
            {
                return FirmwareBundle.Get(FirmwareBundle.KindSmartLockV1);
            }
            return FirmwareBundle.Get(FirmwareBundle.KindAtMega1284);
        }
    }

    /// <summary>
    /// Flashes a Galnetor hybrid: FlashTypeF selects the F image; otherwise the D image, DOld for modules of
    /// version 1..15 (old D hardware), DNew for all others.
    /// </summary>
    public abstract class GalnetorHybridFlasher : HybridFirmwareFlasher
    {
        public bool FlashTypeF { get; set; }

        internal override FirmwareImage SelectImage()
        {
            if (FlashTypeF)
            {
                return FirmwareBundle.Get(FirmwareBundle.KindF);
            }
            byte version = Connection.HybridVersion;
            return FirmwareBundle.Get(version >= 1 && version <= 15 ? FirmwareBundle.KindDOld : FirmwareBundle.KindDNew);
        }
    }

    /// <summary>Flashes a Galnetor hybrid directly (selected over the serial line).</summary>
    public class DirectHybridFirmwareFlasher : GalnetorHybridFlasher
    {
    }

    /// <summary>Flashes an AtMega module (SmartLock, MEK hybrid) directly.</summary>
    public class DirectAtMegaFirmwareFlasher : HybridFirmwareFlasher
    {
        internal override FirmwareImage SelectImage()
        {
            return SelectAtMegaImage();
        }
    }
}

namespace OBRELIA.Obdario.Hybrid.MEKHybridProtocol
{
    /// <summary>The MEK plus config byte 1, written as it comes from MEKM.</summary>
    [Flags]
    public enum ModPlusConfigByte1 : byte
    {
    }
}
