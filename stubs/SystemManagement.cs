// Stand-in for System.Management (WMI), as far as SerialFtdiDriver.IsFtdi uses it: its one WQL query, the
// Win32_PnPEntity instances of the Ports class, of which it reads Name and Manufacturer. The instances are made from
// the FTDI stand-in's setting (NETMANAGER_FTDI_DEVICES, see Ftd2xx.cs): one "USB Serial Port (COMx)" of maker "FTDI"
// per configured FTDI device.

using System.Collections.Generic;
using FTD2XX_NET;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly string _name;

        internal ManagementObject(string name)
        {
            _name = name;
        }

        /// <summary>Name or Manufacturer; any other property throws ArgumentException.</summary>
        public object this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "Name":
                        return _name;
                    case "Manufacturer":
                        // Manufacturer is "FTDI" for every entry in this stub; real WMI gives each
                        // device's own maker.
                        return "FTDI";
                    default:
                        // Real System.Management throws ManagementException for an unknown
                        // property, not ArgumentException.
                        throw new ArgumentException("Not found: " + propertyName);
                }
            }
        }
    }

    /// <summary>The query's result.</summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) : base(objects)
        {
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string PortsQuery = "Select * from Win32_PnPEntity Where ClassGuid='{4D36E978-E325-11CE-BFC1-08002BE10318}'";

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>Runs the query; any other query than IsFtdi's throws ArgumentException.</summary>
        public ManagementObjectCollection Get()
        {
            if (!string.Equals(_query, PortsQuery, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Not the query this stand-in answers: " + _query);
            }
            return new ManagementObjectCollection(FTDI.ReadDevices().ConvertAll(device => new ManagementObject("USB Serial Port (" + device.ComName + ")")));
        }

        public void Dispose()
        {
        }
    }
}
