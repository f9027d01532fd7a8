/*
 * Adapts an open FTDI device handle to SerialPortBase so code written for serial ports can drive
 * it. Each setter sends its change to the device first and stores the value only after FT_OK. Any
 * other status throws InvalidOperationException. BaseStream hands out a new FtdiDeviceStream on
 * every access.
 */
using System;
using System.IO;
using FTD2XX_NET;
using log4net;
using OBRELIA.SerialPort;

namespace OBRELIA.Obdario.NetManager.Driver.Impl.Util
{
	internal class FtdiSerialPort : SerialPortBase
	{
		private FTDI _ftdiDevice;
		
		/// <summary>
		/// Stays 0 until BaudRate is set through this wrapper. A rate configured when the device
		/// was opened is not read back.
		/// </summary>
		private int _baudrate;
		private int _databits = 8;
		private double _stopbits = 1;

		public FtdiSerialPort(FTDI device)
		{
			_ftdiDevice = device;
		}

		private void ApplyDataCharacteristics(int newDataBits, double newStopBits)
		{
			byte stopBits;

			// Only 1 or 2 stop bits and 7 or 8 data bits are accepted. Other values throw
			// NotSupportedException before the device is touched, and parity is always sent as
			// none.
			if (newStopBits == 1)
			{
				stopBits = FTDI.FT_STOP_BITS.FT_STOP_BITS_1;
			}
			else if(newStopBits == 2)
			{
				stopBits = FTDI.FT_STOP_BITS.FT_STOP_BITS_2;
			}
			else
			{
				throw new NotSupportedException();
			}

			byte dataBits;

			if (newDataBits == 7)
			{
				dataBits = FTDI.FT_DATA_BITS.FT_BITS_7;
			}
			else if (newDataBits == 8)
			{
				dataBits = FTDI.FT_DATA_BITS.FT_BITS_8;
			}
			else
			{
				throw new NotSupportedException();
			}

			CheckFtdiReturnCode(_ftdiDevice.SetDataCharacteristics(dataBits, stopBits, FTDI.FT_PARITY.FT_PARITY_NONE));
			_databits = newDataBits;
			_stopbits = newStopBits;
		}

		public override Stream BaseStream
		{
			get 
			{
				// Each access creates a stream with its own timeout fields, so timeouts set on one
				// stream object are not seen by the next.
				return new FtdiDeviceStream(_ftdiDevice);
			}
		}

		public override void DiscardInBuffer()
		{
			CheckFtdiReturnCode(_ftdiDevice.Purge(FTDI.FT_PURGE.FT_PURGE_RX));
		}

		public override void Dispose()
		{
			// Closes the shared device handle itself, not just this wrapper, so every other holder
			// of that handle loses the device too.
			_ftdiDevice.Close();
		}

		private static void CheckFtdiReturnCode(FTDI.FT_STATUS ftStatus)
		{
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				throw new InvalidOperationException("Error while calling FTDI API (error " + ftStatus.ToString() + ")");
			}
		}

		public override int BaudRate
		{
			get
			{
				return _baudrate;
			}
			set
			{
				CheckFtdiReturnCode(_ftdiDevice.SetBaudRate((uint) value));
				_baudrate = value;
			}
		}

		public override int DataBits
		{
			set
			{
				ApplyDataCharacteristics(value, _stopbits);
			}
		}

		public override double StopBits
		{
			get
			{
				return _stopbits;
			}
			set
			{
				ApplyDataCharacteristics(_databits, value);
			}
		}

		public override bool DtrEnable
		{
			set 
			{
				CheckFtdiReturnCode(_ftdiDevice.SetDTR(value));
			}
		}

		public override bool RtsEnable
		{
			set 
			{
				CheckFtdiReturnCode(_ftdiDevice.SetRTS(value));
			}
		}
	}
}
