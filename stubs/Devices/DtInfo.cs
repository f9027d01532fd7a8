// Stand-in part: the 64-byte DTINFO header a Bluetooth module (behind a Parani access point or a Bluetooth
// conn server) sends before the protocol starts: 12 hex digits of its MAC, ',', its friendly name, zero padded.
using System;
using System.Text;

namespace NetManager.Devices
{
    public static class DtInfo
    {
        /// <summary>The header for <paramref name="mac"/> (12 hex digits, separators allowed) and <paramref name="name"/>.</summary>
        public static byte[] Build(string mac, string name)
        {
            var hex = mac.Replace(":", "").Replace("-", "").ToUpperInvariant();
            if (hex.Length != 12)
            {
                throw new ArgumentException("MAC needs 12 hex digits: " + mac);
            }
            var header = new byte[64];
            Encoding.ASCII.GetBytes(hex + "," + name, 0, Math.Min(13 + name.Length, 63), header, 0);
            return header;
        }
    }
}
