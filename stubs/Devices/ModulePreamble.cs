// Stand-in part: what a real module sends (and reads) on the raw stream before the command protocol starts, from
// ModuleState.Preamble: the port password prompt of its WLAN port, the 64-byte DTINFO header of its Bluetooth
// adapter, the welcome lines and heartbeat of its cellular modem.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace NetManager.Devices
{
    public class PreambleState
    {
        /// <summary>The module asks for this password ("Password") before the protocol; null: it does not ask.</summary>
        public string PortPassword { get; set; }

        /// <summary>Bluetooth MAC ("00:80:25:1A:2B:3C") and friendly name sent in the DTINFO header; null: no header.</summary>
        public string BluetoothMac { get; set; }

        public string FriendlyName { get; set; }

        /// <summary>Welcome lines and heartbeat of a cellular modem; null: none.</summary>
        public CellularPreamble Cellular { get; set; }
    }

    public class CellularPreamble
    {
        /// <summary>First welcome line: the modem's position, "$GPRMC,...".</summary>
        public string Position { get; set; }

        /// <summary>Version line: "v6-MobF;..." for a cellular module.</summary>
        public string Version { get; set; } = "v6-MobF;6.2.0";

        /// <summary>HEARTBEAT with the module address and (cellular module) the db id after the welcome lines.</summary>
        public bool Heartbeat { get; set; } = true;
    }

    public static class ModulePreamble
    {
        /// <summary>How long the module waits for the port password.</summary>
        public static readonly TimeSpan PasswordTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Sends (and reads) the preamble of <paramref name="state"/> before the first command is read.</summary>
        public static void Run(Stream stream, ModuleState state)
        {
            var preamble = state.Preamble;
            if (preamble == null)
            {
                return;
            }
            if (preamble.PortPassword != null)
            {
                Write(stream, "Password");
                if (ReadLine(stream) != preamble.PortPassword)
                {
                    Write(stream, "Incorrect password.\r\n");
                    throw new IOException("Incorrect port password");
                }
            }
            if (preamble.BluetoothMac != null)
            {
                var header = DtInfo.Build(preamble.BluetoothMac, preamble.FriendlyName ?? "");
                stream.Write(header, 0, header.Length);
            }
            var cellular = preamble.Cellular;
            if (cellular != null)
            {
                // position, empty line, version, closing line
                Write(stream, cellular.Position + "\r\n\r\n" + cellular.Version + "\r\nnone\r\n");
                if (cellular.Heartbeat)
                {
                    var data = new MemoryStream();
                    var text = Encoding.ASCII.GetBytes("HEARTBEAT\r\n\r\n");
                    data.Write(text, 0, text.Length);
                    data.WriteByte((byte)(state.Address >> 8));
                    data.WriteByte((byte)state.Address);
                    if (cellular.Version.StartsWith("v6-MobF;", StringComparison.Ordinal))
                    {
                        // the modem's GetUid answers the db id, big endian
                        int dbId = state.MekmMaster.MekmDbId;
                        data.Write(new[] { (byte)(dbId >> 24), (byte)(dbId >> 16), (byte)(dbId >> 8), (byte)dbId }, 0, 4);
                    }
                    stream.Write(data.ToArray(), 0, (int)data.Length);
                }
            }
            stream.Flush();
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>Reads one line byte by byte (nothing beyond it), "\r" removed; IOException after PasswordTimeout.</summary>
        private static string ReadLine(Stream stream)
        {
            stream.ReadTimeout = (int)PasswordTimeout.TotalMilliseconds;
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    throw new IOException("Connection closed at the password prompt");
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            stream.ReadTimeout = Timeout.Infinite;
            return line.ToString();
        }
    }
}
