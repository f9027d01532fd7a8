/*
 * Serial driver that reaches the module through the FTDI D2XX library rather than a system port
 * handle. The port name is either a COM name or a number. A COM name is matched by opening each
 * FTDI device in turn and comparing its reported COM port; a number is used as a device location
 * id. InternalStart opens and configures the device and holds the handle in _ftdiDevice until
 * stop. Each connection wraps that same handle in an FtdiSerialPort. Optionally, the first handled
 * connection rewrites the device EEPROM with fixed manufacturer strings and a description.
 */
using System;
using System.Management;
using System.Reflection;
using FTD2XX_NET;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager;
using OBRELIA.Obdario.NetManager.Driver.Impl.Util;
using OBRELIA.SerialPort;

namespace OBRELIA.Obdario.NetManager.Driver.Impl
{
    public class SerialFtdiDriver : AbstractSerialDriver
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Upper-cased at construction and compared against upper-cased COM names.
        /// </summary>
        private string _portName;
        /// <summary>
        /// Null whenever no device is open. Only OpenFtdiDevice and CloseFtdiDevice assign it.
        /// </summary>
        private FTDI _ftdiDevice;

        /// <summary>
        /// Cleared after the first handled connection, whether or not programming worked.
        /// </summary>
        private bool _markAsProgramCable;

        public static bool IsFtdi(string comPortName)
        {
            // The parentheses anchor the match. "com3" becomes "(COM3)", which matches a name
            // ending in "(COM3)" but not one ending in "(COM13)".
            string searchPattern = "(" + comPortName.ToUpper() + ")";
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_PnPEntity Where ClassGuid='{4D36E978-E325-11CE-BFC1-08002BE10318}'");
            using ManagementObjectCollection results = searcher.Get();
            foreach (ManagementObject queryObj in results)
            {
                try
                {
                    // Entries with a missing Name or Manufacturer throw here and are skipped. The
                    // first matching entry decides the result.
                    if (queryObj["Name"].ToString().ToUpper().EndsWith(searchPattern))
                    {
                        return queryObj["Manufacturer"].ToString() == "FTDI";
                    }
                }
                catch (Exception)
                {
                }
            }
            // No entry of the queried class names this port.
            return false;
        }

        public SerialFtdiDriver(string mekmName, Guid mekmId, string portName, bool markAsProgramCable = false)
            : base(mekmName, mekmId, portName)
        {
            // Blank or whitespace-only names are rejected with the same exception as null.
            if (portName == null || portName.Trim().Length == 0)
            {
                throw new ArgumentNullException("portName");
            }

            _portName = portName.ToUpper();
            _markAsProgramCable = markAsProgramCable;
        }

        protected override void InternalStart()
        {
            try
            {
                OpenFtdiDevice();
            }
            catch (Exception e)
            {
                log.Error("Error starting driver", e);
                // OpenFtdiDevice has already closed the handle on failure. Closing again is
                // harmless because CloseFtdiDevice ignores a null handle.
                CloseFtdiDevice();
                throw;
            }

            base.InternalStart();
        }

        protected override void InternalStop()
        {
            // Base stop runs while the handle is still open, and the handle is closed last.
            base.InternalStop();
            CloseFtdiDevice();
        }

        protected override SerialPortBase GetSerialPortImpl()
		{
			// Every call returns a new wrapper over the same open handle. No further device is
			// opened.
			return new OBRELIA.Obdario.NetManager.Driver.Impl.Util.FtdiSerialPort(_ftdiDevice);
		}

        private void OpenFtdiDevice()
        {
            // Releases any handle left from an earlier start so only one is held.
            CloseFtdiDevice();

            try
            {
                FTDI.FT_STATUS ftStatus;
                
                if (_portName.StartsWith("COM"))
                {
                    _ftdiDevice = OpenByComPort(_portName);
                }
                else
                {
                    // Any name not starting with COM must parse as an unsigned location id.
                    // Otherwise uint.Parse throws and the catch below reports BindingFailed.
                    uint locId = uint.Parse(_portName);
                    _ftdiDevice = OpenByLocId(locId);
                }

                // The device is set to 9600 baud, 8 data bits, 1 stop bit, no parity and no flow
                // control. Any call that does not return FT_OK aborts the open.
                ftStatus = _ftdiDevice.SetBaudRate(9600);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new InvalidOperationException("Failed to set baud rate (error " + ftStatus.ToString() + ")");
                }

                ftStatus = _ftdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new InvalidOperationException("Failed to set data characteristics (error " + ftStatus.ToString() + ")");
                }

                ftStatus = _ftdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new InvalidOperationException("Failed to set flow control (error " + ftStatus.ToString() + ")");
                }

                // Read timeout 5000 ms, write timeout 0.
                ftStatus = _ftdiDevice.SetTimeouts(5000, 0);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new InvalidOperationException("Failed to set timeouts (error " + ftStatus.ToString() + ")");
                }
            }
            catch (Exception)
            {
                CloseFtdiDevice();
                // Raised at FAILURE level for every open error, after the handle is closed. For a
                // COM name with no matching device, OpenByComPort has already raised its own
                // ERROR-level event, so two events arrive.
                TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.FAILURE, DriverErrorEventArgs.DriverErrorType.BindingFailed));
                throw;
            }
        }

        private void CloseFtdiDevice()
        {
            try
            {
                if (_ftdiDevice != null)
                {
                    _ftdiDevice.Close();
                }
            }
            catch
            {
            }
            // Cleared even when Close throws, so the driver never keeps a handle it tried to
            // close.
            _ftdiDevice = null;
        }

        private FTDI OpenByComPort(string portName)
        {
            log.Info("OpenByComPort " + portName);
            FTDI ftdiDevice = new FTDI();

            FTDI.FT_STATUS ftStatus;

            uint deviceCount = 0;
            ftStatus = ftdiDevice.GetNumberOfDevices(ref deviceCount);

            // Sized from the reported count. With a count of zero the loop below is skipped and
            // the search fails.
            FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[deviceCount];

            // Populate our device list			
            ftStatus = ftdiDevice.GetDeviceList(deviceList);

            for (uint x = 0; x < deviceCount; x++)
            {
                // Bit 0 of Flags set means the device reports itself as open. This is only logged,
                // and the open is still attempted.
                if ((deviceList[x].Flags & 1) > 0)
                {
                    log.Debug("Opening FTDI device that reports as open");
                }
                
                // Open the device
                ftStatus = ftdiDevice.OpenByIndex(x);

                try
                {
                    if (ftStatus == FTDI.FT_STATUS.FT_OK)
                    {
                        string devicePortName;
                        ftStatus = ftdiDevice.GetCOMPort(out devicePortName);
                        log.Debug("Opened FTDI port " + devicePortName);
                        // Comparison is case-insensitive because both sides are upper-cased. The
                        // matching device is returned still open.
                        if (devicePortName != null && ftStatus == FTDI.FT_STATUS.FT_OK && devicePortName.ToUpper() == portName)
                        {
                            return ftdiDevice;
                        }
                        else
                        {
                            log.Debug("Not the port we are looking for");
                            ftdiDevice.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    // An exception while checking an opened device closes it and ends the search.
                    ftdiDevice.Close();
                    throw;
                }
            }
            // Reached when no device was found or none reports the wanted COM port.
            TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR, DriverErrorEventArgs.DriverErrorType.BindingFailed));

            throw new Exception("No FTDI device for specified COM port found");
        }

        private FTDI OpenByLocId(uint locId)
        {
            log.Info("OpenByLocId " + locId.ToString());
            FTDI ftdiDevice = new FTDI();
            try
            { 
                FTDI.FT_STATUS ftStatus = ftdiDevice.OpenByLocation(locId);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new Exception("Could not open FTDI device by locId");
                }
                return ftdiDevice;
            }
            catch (Exception)
            {
                // Closes the object on any failure, including the non-FT_OK case thrown just
                // above.
                ftdiDevice.Close();
                throw;
            }
        }

        protected override void HandleConnection(IoControllerConnection connection, ModuleAddress remoteAddress)
        {
            // Runs before base handling, while the device is open for this first connection. The
            // flag is cleared even when programming is skipped or fails, so it is tried once per
            // driver instance.
            if (_markAsProgramCable)
            {
                ProgramFtdiToProgCable();
                _markAsProgramCable = false;
            }

            base.HandleConnection(connection, remoteAddress);
        }

        private void SetEepromProgramCableData(FTDI.FT_EEPROM_DATA myEeData)
        {
            // Only these three fields change. The rest of the structure keeps the values just read
            // from the device, so writing it back preserves them.
            myEeData.Manufacturer = "K+L";
            myEeData.ManufacturerID = "KL";
            myEeData.Description = HybridTypeStrategy.GetFtdiDescription();
        }

        private void ProgramFtdiToProgCable()
        {
                FTDI.FT_DEVICE ftDevice = FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN;
                FTDI.FT_STATUS ftStatus = _ftdiDevice.GetDeviceType(ref ftDevice);

                // If the chip type cannot be read, programming is skipped without any log entry.
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return;
                }

                try
                {
                    // Each supported chip type has its own EEPROM structure class and read/write
                    // pair. The structure is written back only if it was read successfully, and
                    // the write status is not checked.
                    switch (ftDevice)
                    {
                        case FTDI.FT_DEVICE.FT_DEVICE_2232:
                            FTDI.FT2232_EEPROM_STRUCTURE myFt2232Data = new FTDI.FT2232_EEPROM_STRUCTURE();
                            if (_ftdiDevice.ReadFT2232EEPROM(myFt2232Data) == FTDI.FT_STATUS.FT_OK)
                            {
                                SetEepromProgramCableData(myFt2232Data);
                                _ftdiDevice.WriteFT2232EEPROM(myFt2232Data);
                            }
                            break;

                        case FTDI.FT_DEVICE.FT_DEVICE_2232H:
                            FTDI.FT2232H_EEPROM_STRUCTURE myFt2232HData = new FTDI.FT2232H_EEPROM_STRUCTURE();
                            if (_ftdiDevice.ReadFT2232HEEPROM(myFt2232HData) == FTDI.FT_STATUS.FT_OK)
                            {
                                SetEepromProgramCableData(myFt2232HData);
                                _ftdiDevice.WriteFT2232HEEPROM(myFt2232HData);
                            }
                            break;

                        case FTDI.FT_DEVICE.FT_DEVICE_232H:
                            FTDI.FT232H_EEPROM_STRUCTURE myFt232HData = new FTDI.FT232H_EEPROM_STRUCTURE();
                            if (_ftdiDevice.ReadFT232HEEPROM(myFt232HData) == FTDI.FT_STATUS.FT_OK)
                            {
                                SetEepromProgramCableData(myFt232HData);
                                _ftdiDevice.WriteFT232HEEPROM(myFt232HData);
                            }
                            break;

                        case FTDI.FT_DEVICE.FT_DEVICE_232R:
                            FTDI.FT232R_EEPROM_STRUCTURE myFt232RData = new FTDI.FT232R_EEPROM_STRUCTURE();
                            if (_ftdiDevice.ReadFT232REEPROM(myFt232RData) == FTDI.FT_STATUS.FT_OK)
                            {
                                SetEepromProgramCableData(myFt232RData);
                                _ftdiDevice.WriteFT232REEPROM(myFt232RData);
                            }
                            break;

                        case FTDI.FT_DEVICE.FT_DEVICE_4232H:
                            FTDI.FT4232H_EEPROM_STRUCTURE myFt4232HData = new FTDI.FT4232H_EEPROM_STRUCTURE();
                            if (_ftdiDevice.ReadFT4232HEEPROM(myFt4232HData) == FTDI.FT_STATUS.FT_OK)
                            {
                                SetEepromProgramCableData(myFt4232HData);
                                _ftdiDevice.WriteFT4232HEEPROM(myFt4232HData);
                            }
                            break;

                        case FTDI.FT_DEVICE.FT_DEVICE_BM:
                            FTDI.FT232B_EEPROM_STRUCTURE myFt232Data = new FTDI.FT232B_EEPROM_STRUCTURE();
                            if (_ftdiDevice.ReadFT232BEEPROM(myFt232Data) == FTDI.FT_STATUS.FT_OK)
                            {
                                SetEepromProgramCableData(myFt232Data);
                                _ftdiDevice.WriteFT232BEEPROM(myFt232Data);
                            }
                            break;

                        default:
                            // Other chip types are only logged, and the EEPROM is left unchanged.
                            log.WarnFormat("Unsupported FTDI device type for programming: " + ftDevice);
                            break;
                    }
                }
                catch
                {
                    // Any exception is swallowed here, so a failed EEPROM write never stops the
                    // connection from being handled.
                    log.Warn("Error programming FTDI device EEPROM");
                }
        }
    }
}
