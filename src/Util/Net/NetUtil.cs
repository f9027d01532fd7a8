/*
 * Network helpers. One looks up the MAC address of an IPv4 peer through the Windows SendARP call;
 * the others convert between PhysicalAddress and text with one separator character between byte
 * pairs.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace OBRELIA.Obdario.NetManager.Util.Net
{
    internal class NetUtil
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp,
            [Out] byte[] pMacAddr, ref int phyAddrLen);

        /// <summary>
        /// Returns null instead of throwing, both when SendARP reports a nonzero error code and
        /// when any exception occurs.
        /// </summary>
        public static PhysicalAddress GetMacAdress(IPAddress dst)
        {
            try
            {
                byte[] macAddr = new byte[6];
                int macAddrLen = macAddr.Length;
                // The address bytes are packed into a uint in their in-memory order, which is the
                // form SendARP takes. Passing 0 as the source lets the system choose the
                // interface.
                if (SendARP(BitConverter.ToUInt32(dst.GetAddressBytes(), 0), 0, macAddr, ref macAddrLen) != 0)
                {
                    return null;
                }
                return new PhysicalAddress(macAddr);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the two hex digits at offsets 0, 3, 6, 9, 12 and 15 and ignores whatever sits
        /// between them. For example, "00-1a-2b-3c-4d-5e" becomes "001A2B3C4D5E" before parsing.
        /// </summary>
        public static PhysicalAddress ParseDelimitedMac(string delimitedMac)
        {
            if (delimitedMac.Length != 17)
            {
                throw new FormatException("Requires string of length 17");
            }

            var undelimitedMac = "";

            for (var i = 0; i < 6; i++)
            {
                undelimitedMac = undelimitedMac + delimitedMac.Substring(3 * i, 2);
            }

            try
            {
                return PhysicalAddress.Parse(undelimitedMac.ToUpper());
            }
            catch (FormatException)
            {
                throw new FormatException($"No valid separated MAC: {delimitedMac}");
            }
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits with the delimiter only between bytes, so a
        /// six-byte address with ':' gives "00:1A:2B:3C:4D:5E". An empty address gives an empty
        /// string.
        /// </summary>
        public static string CreateDelimitedMac(PhysicalAddress macAddress, char delimiter)
        {
            var result = "";
            var addressBytes = macAddress.GetAddressBytes();
            for (var i = 0; i < addressBytes.Length; i++)
            {
                result += addressBytes[i].ToString("X2");
                if (i != addressBytes.Length - 1)
                {
                    result += delimiter.ToString();
                }
            }
            return result;
        }
    }
}
