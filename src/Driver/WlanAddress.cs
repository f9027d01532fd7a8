using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Util.Net;

namespace OBRELIA.Obdario.NetManager.Driver
{
    public class WlanAddress : ModuleAddress, IEquatable<WlanAddress>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool _constructedByHostname;
        private string _hostName;
        private IPAddress _ipAddress;
        private PhysicalAddress _macAddress;

        public string AddressType = "Wlan";

        public string HostName
        {
            get
            {
                if (_hostName == null)
                {
                    try
                    {
                        Log.Debug("GetHostEntry BEGIN");
                        _hostName = Dns.GetHostEntry(_ipAddress).HostName;
                    }
                    catch (SocketException e)
                    {
                        Log.Debug("GetHostEntry failed, using IP. Reason: " + e.GetType());
                        _hostName = _ipAddress.ToString();
                    }
                    Log.Debug("GetHostEntry END");
                }

                return _hostName;
            }
        }

        public IPAddress IpAddress
        {
            get
            {
                if (_ipAddress == null)
                {
                    try
                    {
                        Log.Debug("GetHostAddresses BEGIN");
                        _ipAddress = Dns.GetHostAddresses(HostName)[0];
                    }
                    catch (SocketException)
                    {
                    }
                    Log.Debug("GetHostAddresses END");
                }
                return _ipAddress;
            }
        }

        public PhysicalAddress MacAddress
        {
            get
            {
                if (_macAddress == null)
                {
                    try
                    {
                        Log.Debug("GetMACAdress BEGIN");
                        _macAddress = NetUtil.GetMacAdress(Dns.GetHostAddresses(HostName)[0]);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("GetMACAddress failed. Reason: " + e.GetType());
                    }
                    Log.Debug("GetMACAdress END");
                }
                return _macAddress;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WlanAddress"/> class.
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        public WlanAddress(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException();
            }
            _ipAddress = ipAddress;
            _hostName = null;
            _constructedByHostname = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WlanAddress"/> class.
        /// </summary>
        /// <param name="hostName">Name of the host.</param>
        public WlanAddress(string hostName)
        {
            if (hostName == null)
            {
                throw new ArgumentNullException();
            }
            _hostName = hostName;
            _ipAddress = null;
            _constructedByHostname = true;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            if (_constructedByHostname)
            {
                return _hostName;
            }

            return _ipAddress.ToString();
        }

        /// <summary>
        /// Determines whether the specified <see cref="object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            return obj.GetType() == typeof(WlanAddress) && Equals((WlanAddress) obj);
        }

        public bool Equals(WlanAddress other)
        {
            if (_ipAddress != null)
            {
                return _ipAddress.Equals(other.IpAddress);
            }

            if (_hostName != null)
            {
                return _hostName.Equals(other.HostName) ||
                       (other.IpAddress != null && _hostName.Equals(other._ipAddress.ToString()));
            }

            return other._hostName == null && other._ipAddress == null;
        }

        public override int GetHashCode()
        {
            if (_constructedByHostname)
            {
                return _hostName.GetHashCode();
            }

            return _ipAddress.GetHashCode();
        }
    }
}
