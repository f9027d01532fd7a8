using System;
using System.Net.NetworkInformation;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// Equality and hash use only the MAC address. Friendly name and type are ignored, so addresses
    /// that differ only in name are the same dictionary key. MacAddress can be set, and changing it
    /// while the object is a key (as in TargetHosts) breaks lookups.
    /// </summary>
    public class BluetoothAddress : ModuleAddress, IEquatable<BluetoothAddress>
    {
        private PhysicalAddress _macAddress;
        private string _friendlyName;
        private BluetoothType _type;

        public string AddressType = "Bluetooth";

        public BluetoothAddress(PhysicalAddress macAddress, string friendlyName)
        {
            _macAddress = macAddress;
            _friendlyName = friendlyName;
            _type = BluetoothType.Unknown;
        }

        public PhysicalAddress MacAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set { _friendlyName = value; }
        }

        public BluetoothType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public override string ToString()
        {
            if (_macAddress != null)
            {
                return _macAddress.ToString();
            }
            else
            {
                // An address without a MAC prints as an empty string.
                return "";
            }
        }

        public override bool Equals(object obj)
        {
            // The type must match exactly, so subclasses never compare equal. A null obj throws.
            return obj.GetType() == typeof(BluetoothAddress) && Equals((BluetoothAddress)obj);
        }

        public bool Equals(BluetoothAddress other)
        {
            // Two null MACs are equal. A null other throws.
            if (_macAddress == null)
            {
                return (other.MacAddress == null);
            }

            return _macAddress.Equals(other.MacAddress);
        }

        public override int GetHashCode()
        {
            if (_macAddress != null)
            {
                return _macAddress.GetHashCode();
            }
            // A null MAC hashes to 0, consistent with null MACs comparing equal.
            return 0;
        }
    }
}
