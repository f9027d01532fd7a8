// Stand-in for FTDI's D2XX driver and its managed wrapper (FTD2XX_NET.FTDI).
// The FTDI devices come from the environment variable NETMANAGER_FTDI_DEVICES, a ';'-separated list of
// "COMNAME,locationId,deviceType,host:port" (deviceType: an FT_DEVICE name without "FT_DEVICE_", e.g. 232R).
// A device is the cable; the module stand-in listening at host:port is what hangs on it. The first write after
// opening dials host:port; reads and writes go over that socket. Without a module (nothing listening, or the module
// went) the cable stays usable: what is written goes nowhere (each write dials again), reads time out. Line settings
// (baud rate, data characteristics, flow control, DTR, RTS) are kept on the device and not sent. The EEPROM strings
// are kept per location id for the life of the process, and in the JSON file NETMANAGER_FTDI_EEPROM names, if set.
// The connection stand-in reads with a thread per connection, and the serial drivers make a new connection on the
// same device for each try without closing the old one: the device gives its input to the thread that began reading
// last, an earlier reader gets FT_IO_ERROR (its connection ends), as if the one caller that waits for an answer read.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace FTD2XX_NET
{
    /// <summary>
    /// Holds each opened device's state in a process-wide table keyed by location id and guarded by
    /// StatesLock, while each FTDI instance holds at most one opened device and its socket. The
    /// device list is parsed again from the environment on every enumerating or opening call, so an
    /// open by index follows the variable's order at that moment.
    /// </summary>
    public class FTDI
    {
        internal const string DevicesVariable = "NETMANAGER_FTDI_DEVICES";
        private const string EepromVariable = "NETMANAGER_FTDI_EEPROM";

        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_BM = 0,
            FT_DEVICE_UNKNOWN = 3,
            FT_DEVICE_2232 = 4,
            FT_DEVICE_232R = 5,
            FT_DEVICE_2232H = 6,
            FT_DEVICE_4232H = 7,
            FT_DEVICE_232H = 8,
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_7 = 7;
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 1;
        }

        public class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_NONE = 0;
        }

        /// <summary>
        /// Here the node carries only Flags. The real wrapper's node also has the device type, id,
        /// location id, serial number, description and handle, which this stub leaves out.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            /// <summary>Bit 0 set: the device is opened by someone.</summary>
            public uint Flags;
        }

        /// <summary>
        /// Here it holds only three strings. The wrapper's EEPROM structures also hold vendor and
        /// product ids, a serial number and many chip-specific settings, none of which exist here.
        /// </summary>
        public class FT_EEPROM_DATA
        {
            public string Manufacturer = "";
            public string ManufacturerID = "";
            public string Description = "";
        }

        public class FT232B_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
        }

        public class FT2232_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
        }

        public class FT232R_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
        }

        public class FT2232H_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
        }

        public class FT4232H_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
        }

        public class FT232H_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
        }

        /// <summary>One configured device (a line of NETMANAGER_FTDI_DEVICES).</summary>
        internal class DeviceConfig
        {
            public string ComName;
            public uint LocationId;
            public FT_DEVICE Type;
            public string Host;
            public int Port;
        }

        /// <summary>What a device keeps while the process lives: opened flag, line settings and EEPROM strings.</summary>
        private class DeviceState
        {
            public bool Opened;
            public uint BaudRate = 9600;
            public byte DataBits = FT_DATA_BITS.FT_BITS_8;
            public byte StopBits = FT_STOP_BITS.FT_STOP_BITS_1;
            public byte Parity = FT_PARITY.FT_PARITY_NONE;
            public ushort FlowControl = FT_FLOW_CONTROL.FT_FLOW_NONE;
            public bool Dtr;
            public bool Rts;
            public string Manufacturer = "FTDI";
            public string ManufacturerID = "FT";
            public string Description;
        }

        private static readonly object StatesLock = new object();
        private static readonly Dictionary<uint, DeviceState> States = new Dictionary<uint, DeviceState>();

        private DeviceConfig _device;
        private Socket _socket;
        private uint _readTimeout;
        private uint _writeTimeout;
        private readonly HashSet<int> _readers = new HashSet<int>();
        private int _reader;

        /// <summary>
        /// Unlike the real wrapper, this constructor loads no native ftd2xx library, so it does
        /// nothing and cannot fail.
        /// </summary>
        public FTDI()
        {
        }

        /// <summary>Reads NETMANAGER_FTDI_DEVICES; malformed entries are skipped.</summary>
        internal static List<DeviceConfig> ReadDevices()
        {
            List<DeviceConfig> devices = new List<DeviceConfig>();
            string setting = Environment.GetEnvironmentVariable(DevicesVariable);
            if (string.IsNullOrWhiteSpace(setting))
            {
                return devices;
            }

            foreach (string entry in setting.Split(';'))
            {
                string[] fields = entry.Split(',');
                if (fields.Length != 4)
                {
                    continue;
                }

                uint locId;
                if (!uint.TryParse(fields[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out locId))
                {
                    continue;
                }

                string endPoint = fields[3].Trim();
                int colon = endPoint.LastIndexOf(':');
                int port;
                if (colon <= 0 || !int.TryParse(endPoint.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                {
                    continue;
                }

                FT_DEVICE type;
                if (!Enum.TryParse("FT_DEVICE_" + fields[2].Trim(), true, out type))
                {
                    type = FT_DEVICE.FT_DEVICE_UNKNOWN;
                }

                devices.Add(new DeviceConfig
                {
                    ComName = fields[0].Trim(),
                    LocationId = locId,
                    Type = type,
                    Host = endPoint.Substring(0, colon).Trim('[', ']'),
                    Port = port
                });
            }
            return devices;
        }

        private static DeviceState StateOf(DeviceConfig device)
        {
            DeviceState state;
            if (!States.TryGetValue(device.LocationId, out state))
            {
                string typeName = device.Type.ToString().Substring("FT_DEVICE_".Length);
                state = new DeviceState { Description = "FT" + typeName + " USB UART" };
                string[] saved;
                if (ReadEepromFile().TryGetValue(device.LocationId.ToString(CultureInfo.InvariantCulture), out saved) && saved.Length == 3)
                {
                    state.Manufacturer = saved[0];
                    state.ManufacturerID = saved[1];
                    state.Description = saved[2];
                }
                States[device.LocationId] = state;
            }
            return state;
        }

        /// <summary>The EEPROM file: location id → [Manufacturer, ManufacturerID, Description]; empty without one.</summary>
        private static Dictionary<string, string[]> ReadEepromFile()
        {
            string path = Environment.GetEnvironmentVariable(EepromVariable);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return new Dictionary<string, string[]>();
            }
            return JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path)) ?? new Dictionary<string, string[]>();
        }

        private static void WriteEepromFile(uint locationId, DeviceState state)
        {
            string path = Environment.GetEnvironmentVariable(EepromVariable);
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            Dictionary<string, string[]> all = ReadEepromFile();
            all[locationId.ToString(CultureInfo.InvariantCulture)] = new[] { state.Manufacturer, state.ManufacturerID, state.Description };
            File.WriteAllText(path, JsonSerializer.Serialize(all, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)ReadDevices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<DeviceConfig> devices = ReadDevices();
            int count = Math.Min(devices.Count, devicelist.Length);
            lock (StatesLock)
            {
                for (int i = 0; i < count; i++)
                {
                    devicelist[i] = new FT_DEVICE_INFO_NODE { Flags = StateOf(devices[i]).Opened ? 1u : 0u };
                }
            }
            return devicelist.Length < devices.Count ? FT_STATUS.FT_INSUFFICIENT_RESOURCES : FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            List<DeviceConfig> devices = ReadDevices();
            if (index >= devices.Count)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            return Open(devices[(int)index]);
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            foreach (DeviceConfig device in ReadDevices())
            {
                if (device.LocationId == location)
                {
                    return Open(device);
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        private FT_STATUS Open(DeviceConfig device)
        {
            if (_device != null)
            {
                Close();
            }

            lock (StatesLock)
            {
                DeviceState state = StateOf(device);
                if (state.Opened)
                {
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                }
                state.Opened = true;
            }

            lock (_readers)
            {
                _readers.Clear();
                _reader = 0;
            }
            _device = device;
            return FT_STATUS.FT_OK;
        }

        /// <summary>Connects to the module at the device's endpoint; no module there: no socket.</summary>
        private Socket Dial()
        {
            DeviceConfig device = _device;
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.NoDelay = true;
                socket.Connect(device.Host, device.Port);
                socket.ReceiveTimeout = (int)Math.Min(_readTimeout, int.MaxValue);
                socket.SendTimeout = (int)Math.Min(_writeTimeout, int.MaxValue);
            }
            catch (Exception)
            {
                socket.Dispose();
                return null;
            }
            _socket = socket;
            return socket;
        }

        /// <summary>The module went: the cable has nobody at its end.</summary>
        private void Hangup(Socket socket)
        {
            Interlocked.CompareExchange(ref _socket, null, socket);
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            socket.Dispose();
        }

        public FT_STATUS Close()
        {
            Socket socket = _socket;
            DeviceConfig device = _device;
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }

            _socket = null;
            _device = null;
            if (socket != null)
            {
                Hangup(socket);
            }
            lock (StatesLock)
            {
                StateOf(device).Opened = false;
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>Runs an action on the state of the opened device, or answers FT_INVALID_HANDLE.</summary>
        private FT_STATUS WithState(Func<DeviceState, FT_STATUS> action)
        {
            DeviceConfig device = _device;
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            lock (StatesLock)
            {
                return action(StateOf(device));
            }
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            DeviceConfig device = _device;
            ComPortName = device == null ? string.Empty : device.ComName;
            return device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceType(ref FT_DEVICE DeviceType)
        {
            DeviceConfig device = _device;
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            DeviceType = device.Type;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            if (BaudRate < 183 || BaudRate > 3000000)
            {
                return _device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_INVALID_BAUD_RATE;
            }
            return WithState(s =>
            {
                s.BaudRate = BaudRate;
                return FT_STATUS.FT_OK;
            });
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            bool valid = (DataBits == FT_DATA_BITS.FT_BITS_7 || DataBits == FT_DATA_BITS.FT_BITS_8)
                && (StopBits == FT_STOP_BITS.FT_STOP_BITS_1 || StopBits == FT_STOP_BITS.FT_STOP_BITS_2)
                && Parity <= 4;
            return WithState(s =>
            {
                if (!valid)
                {
                    return FT_STATUS.FT_INVALID_PARAMETER;
                }
                s.DataBits = DataBits;
                s.StopBits = StopBits;
                s.Parity = Parity;
                return FT_STATUS.FT_OK;
            });
        }

        /// <summary>
        /// Xon and Xoff are ignored in this stub. The real call hands them to the driver for
        /// XON/XOFF flow control.
        /// </summary>
        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return WithState(s =>
            {
                s.FlowControl = FlowControl;
                return FT_STATUS.FT_OK;
            });
        }

        public FT_STATUS SetDTR(bool Enable)
        {
            return WithState(s =>
            {
                s.Dtr = Enable;
                return FT_STATUS.FT_OK;
            });
        }

        public FT_STATUS SetRTS(bool Enable)
        {
            return WithState(s =>
            {
                s.Rts = Enable;
                return FT_STATUS.FT_OK;
            });
        }

        /// <summary>Timeouts in milliseconds; 0 waits without limit.</summary>
        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            if (_device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            _readTimeout = ReadTimeout;
            _writeTimeout = WriteTimeout;
            Socket socket = _socket;
            if (socket == null)
            {
                return FT_STATUS.FT_OK;
            }
            try
            {
                socket.ReceiveTimeout = (int)Math.Min(ReadTimeout, int.MaxValue);
                socket.SendTimeout = (int)Math.Min(WriteTimeout, int.MaxValue);
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>FT_PURGE_RX (bit 0) discards the input that has arrived; bit 1 (TX) has nothing to discard.</summary>
        public FT_STATUS Purge(uint purgemask)
        {
            if (_device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            Socket socket = _socket;
            if (socket == null || (purgemask & FT_PURGE.FT_PURGE_RX) == 0)
            {
                return FT_STATUS.FT_OK;
            }
            try
            {
                byte[] scratch = new byte[4096];
                while (socket.Available > 0)
                {
                    socket.Receive(scratch, Math.Min(scratch.Length, socket.Available), SocketFlags.None);
                }
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// Waits up to the read timeout for input and returns what has arrived (at most numBytesToRead).
        /// On timeout, and without a module: FT_OK with numBytesRead 0. A reader that another began after: FT_IO_ERROR.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (_device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            if (numBytesToRead > dataBuffer.Length)
            {
                return FT_STATUS.FT_INVALID_PARAMETER;
            }
            if (numBytesToRead == 0)
            {
                return FT_STATUS.FT_OK;
            }
            if (!IsCurrentReader(true))
            {
                return FT_STATUS.FT_IO_ERROR;
            }

            Socket socket = _socket;
            int timeoutMs = (int)Math.Min(_readTimeout, int.MaxValue / 1000);
            if (socket == null)
            {
                // With a 0 read timeout and no module, this stub returns after 100 ms. A driver
                // read with timeout 0 waits until data arrives.
                Thread.Sleep(timeoutMs == 0 ? 100 : timeoutMs);
                return _device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
            }
            try
            {
                if (!socket.Poll(timeoutMs == 0 ? -1 : timeoutMs * 1000, SelectMode.SelectRead))
                {
                    return FT_STATUS.FT_OK;
                }
                if (!IsCurrentReader(false))
                {
                    return FT_STATUS.FT_IO_ERROR;
                }

                int received = socket.Receive(dataBuffer, 0, (int)numBytesToRead, SocketFlags.None);
                if (received == 0)
                {
                    Hangup(socket);
                }
                numBytesRead = (uint)received;
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                if (_device == null)
                {
                    return FT_STATUS.FT_INVALID_HANDLE;
                }
                Hangup(socket);
                return FT_STATUS.FT_OK;
            }
        }

        /// <summary>True for the thread that began reading last; a thread reading for the first time becomes it.</summary>
        private bool IsCurrentReader(bool mayTakeOver)
        {
            int thread = Environment.CurrentManagedThreadId;
            lock (_readers)
            {
                if (mayTakeOver && _readers.Add(thread))
                {
                    _reader = thread;
                }
                return _reader == thread;
            }
        }

        /// <summary>Sends to the module; without one (each write dials again) the bytes go nowhere.</summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (_device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            if (numBytesToWrite < 0 || numBytesToWrite > dataBuffer.Length)
            {
                return FT_STATUS.FT_INVALID_PARAMETER;
            }

            Socket socket = _socket ?? Dial();
            try
            {
                int sent = 0;
                while (socket != null && sent < numBytesToWrite)
                {
                    sent += socket.Send(dataBuffer, sent, numBytesToWrite - sent, SocketFlags.None);
                }
            }
            catch (Exception)
            {
                Hangup(socket);
            }
            // This stub reports every requested byte as written, even when nothing was sent. The
            // real Write reports the number of bytes the driver actually took.
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS ReadEeprom(FT_DEVICE expectedType, FT_EEPROM_DATA data)
        {
            DeviceConfig device = _device;
            // A type mismatch answers FT_INVALID_PARAMETER in this stub, in reads and writes
            // alike. The real wrapper throws an FT_EXCEPTION when the device type does not match
            // the EEPROM structure.
            if (device != null && device.Type != expectedType)
            {
                return FT_STATUS.FT_INVALID_PARAMETER;
            }
            return WithState(s =>
            {
                data.Manufacturer = s.Manufacturer;
                data.ManufacturerID = s.ManufacturerID;
                data.Description = s.Description;
                return FT_STATUS.FT_OK;
            });
        }

        private FT_STATUS WriteEeprom(FT_DEVICE expectedType, FT_EEPROM_DATA data)
        {
            DeviceConfig device = _device;
            if (device != null && device.Type != expectedType)
            {
                return FT_STATUS.FT_INVALID_PARAMETER;
            }
            return WithState(s =>
            {
                s.Manufacturer = data.Manufacturer ?? string.Empty;
                s.ManufacturerID = data.ManufacturerID ?? string.Empty;
                s.Description = data.Description ?? string.Empty;
                WriteEepromFile(device.LocationId, s);
                return FT_STATUS.FT_OK;
            });
        }

        public FT_STATUS ReadFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b)
        {
            return ReadEeprom(FT_DEVICE.FT_DEVICE_BM, ee232b);
        }

        public FT_STATUS WriteFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b)
        {
            return WriteEeprom(FT_DEVICE.FT_DEVICE_BM, ee232b);
        }

        public FT_STATUS ReadFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232)
        {
            return ReadEeprom(FT_DEVICE.FT_DEVICE_2232, ee2232);
        }

        public FT_STATUS WriteFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232)
        {
            return WriteEeprom(FT_DEVICE.FT_DEVICE_2232, ee2232);
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return ReadEeprom(FT_DEVICE.FT_DEVICE_232R, ee232r);
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return WriteEeprom(FT_DEVICE.FT_DEVICE_232R, ee232r);
        }

        public FT_STATUS ReadFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
        {
            return ReadEeprom(FT_DEVICE.FT_DEVICE_2232H, ee2232h);
        }

        public FT_STATUS WriteFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
        {
            return WriteEeprom(FT_DEVICE.FT_DEVICE_2232H, ee2232h);
        }

        public FT_STATUS ReadFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h)
        {
            return ReadEeprom(FT_DEVICE.FT_DEVICE_4232H, ee4232h);
        }

        public FT_STATUS WriteFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h)
        {
            return WriteEeprom(FT_DEVICE.FT_DEVICE_4232H, ee4232h);
        }

        public FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h)
        {
            return ReadEeprom(FT_DEVICE.FT_DEVICE_232H, ee232h);
        }

        public FT_STATUS WriteFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h)
        {
            return WriteEeprom(FT_DEVICE.FT_DEVICE_232H, ee232h);
        }
    }
}
