using System;

namespace OBRELIA.Obdario.NetManager.Driver
{
    public class SerialAddress : ModuleAddress, IEquatable<SerialAddress>
    {
        private string _portName;

        public string AddressType = "Serial";
        
        public SerialAddress(string portName)
        {
            _portName = portName;
        }

        public string PortName
        {
            get { return _portName; }
        }

        public override bool Equals(object obj)
        {
            return obj.GetType() == typeof(SerialAddress) && Equals((SerialAddress)obj);
        }

        public bool Equals(SerialAddress other)
        {
            if (_portName == null)
            {
                return (other.PortName == null);
            }

            return _portName.Equals(other.PortName);
        }

        public override int GetHashCode()
        {
            return _portName.GetHashCode();
        }

        public override string ToString()
        {
            return _portName;
        }
    }
}
