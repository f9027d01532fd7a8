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
                        return "FTDI";
                    default:
                        throw new ArgumentException("Not found: " + propertyName);
                }
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private const string PortsQuery = "Select * from Win32_PnPEntity Where ClassGuid='{4D36E978-E325-11CE-BFC1-08002BE10318}'";

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>Runs the query; any other query than IsFtdi's throws ArgumentException.</summary>
        public List<ManagementObject> Get()
        {
            if (!string.Equals(_query, PortsQuery, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Not the query this stand-in answers: " + _query);
            }
            return FTDI.ReadDevices().ConvertAll(device => new ManagementObject("USB Serial Port (" + device.ComName + ")"));
        }
    }
}
