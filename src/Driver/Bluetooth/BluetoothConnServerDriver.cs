/*
 * Server driver for Bluetooth connections. The access point identifier is the driver's DriverNdc
 * value, and each incoming stream's module address is parsed from a fixed 64-byte DTINFO header
 * that is read before any other data.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Driver.Bluetooth
{
    public class BluetoothConnServerDriver : ConnServerDriver
    {
        #region Constructor + Factory
        public BluetoothConnServerDriver(string mekmName, Guid guid, IPEndPoint localEp)
            : base(mekmName, guid, localEp)
        { }
        #endregion

        #region CS server implementations
        protected override string DetermineAccessPoint()
        {
            return DriverNdc;
        }

        protected override ModuleAddress DetermineModuleAddress(IStreamConnection stream, IPAddress ipAddress)
        {
            Log.DebugFormat("Reading DTINFO");
            byte[] header = new byte[64];
            // Reads exactly 64 bytes. Positions 0-11 are six hex digit pairs for the MAC, position
            // 12 must be a comma, and 13-63 hold a name that ends at a zero byte or at the end of
            // the header.
            stream.ReadExact(header, 0, 64);
            if (header[12] != ',') {
                throw new IOException("Invalid DTINFO without separator");
            }
            byte[] macBytes = new byte[6];
            try {
                for (int i = 0; i < 6; i++) {
                    // A pair of zero bytes counts as 00 instead of failing the hex parse. For
                    // example, header text "0A1B..." gives macBytes[0]=0x0A and macBytes[1]=0x1B.
                    if (header[i * 2] == 0 && header[i * 2 + 1] == 0) {
                        macBytes[i] = 0;
                    } else {
                        string byteText = string.Format("{0}{1}", (char)header[i * 2], (char)header[i * 2 + 1]);
                        macBytes[i] = byte.Parse(byteText, System.Globalization.NumberStyles.HexNumber);
                    }
                }
            } catch (System.FormatException) {
                // Non-hex characters surface as IOException, like the separator check, so callers
                // see one exception type for a malformed header.
                throw new IOException("Bad format in DTINFO");
            }
            PhysicalAddress macAddress = new PhysicalAddress(macBytes);
            string friendlyName = "";
            for (int i = 13; i < 64; i++) {
                if (header[i] == 0) {
                    break;
                }
                friendlyName += ((char)header[i]).ToString();
            }
            Log.DebugFormat("DTINFO ok");

            return new BluetoothAddress(macAddress, friendlyName);
        }
        #endregion

        #region Private
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
}
