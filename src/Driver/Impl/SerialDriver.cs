/*
 * Serial driver on a system serial port, fixed to 8 data bits, no parity, no handshake, RTS and
 * DTR off, and 1 s read and write timeouts. Start opens and closes the port once to check that it
 * can be opened. Each connection later reopens it through GetSerialPortImpl.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.SerialPort;

namespace OBRELIA.Obdario.NetManager.Driver.Impl
{
	public class SerialDriver : AbstractSerialDriver
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private System.IO.Ports.SerialPort _serialPort;
        private string _portName;
		
		public SerialDriver(string mekmName, Guid mekmId, string portName)
            : base(mekmName, mekmId, portName)
		{
            _portName = portName;
			_serialPort = new System.IO.Ports.SerialPort(portName);
			_serialPort.Parity = Parity.None;
			_serialPort.DataBits = 8;
			_serialPort.Handshake = Handshake.None;
			_serialPort.RtsEnable = false;
			_serialPort.DtrEnable = false;
			_serialPort.ReadTimeout = 1 * 1000;
			_serialPort.WriteTimeout = 1 * 1000;
		}

        protected override void InternalStart()
        {
            try
            {
                // An open failure is logged and rethrown so start fails. The finally closes the
                // port either way, so it stays closed until a connection needs it.
                _serialPort.Open();
            }
            catch (Exception e)
            {
                log.Error("Error starting driver", e);
                throw;
            }
            finally
            {
                // open port only for StreamOpen/StreamClose
                _serialPort.Close();
            }

            base.InternalStart();
        }

        protected override SerialPortBase GetSerialPortImpl()
		{
			// Opening a port that is already open throws. Closing first means every call gets a
			// freshly opened port.
			if (_serialPort.IsOpen)
			{
				_serialPort.Close();
			}
			_serialPort.Open();
			return new NativeSerialPortAdapter(_serialPort);
		}
	}
}
