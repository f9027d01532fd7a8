/*
 * Exposes an open FTDI device handle as a forward-only Stream for reading and writing. Read and
 * write timeouts are kept in this object and sent to the device together whenever either one is
 * set. Length, Position and Seek throw, and Flush does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using FTD2XX_NET;
using log4net;

namespace OBRELIA.Obdario.NetManager.Driver.Impl.Util
{
	internal class FtdiDeviceStream : Stream
	{
		private FTDI _ftdiDevice;
		private uint _readTimeout;
		private uint _writeTimeout;

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public FtdiDeviceStream(FTDI ftdiDevice)
		{
			_ftdiDevice = ftdiDevice;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanTimeout
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override int ReadTimeout
		{
			get
			{
				return (int)_readTimeout;
			}
			set
			{
				// Values are milliseconds. The unchecked cast wraps negatives, so -1 becomes
				// uint.MaxValue.
				_readTimeout = (uint) value;
				// Both stored values are sent together, so the other timeout goes out as this
				// instance last stored it. That is 0 on a new stream.
				ApplyTimeouts();
			}
		}

		public override int WriteTimeout
		{
			get
			{
				return (int)_writeTimeout;
			}
			set
			{
				_writeTimeout = (uint) value;
				ApplyTimeouts();
			}
		}

		private void ApplyTimeouts()
		{
			FTDI.FT_STATUS ftStatus = _ftdiDevice.SetTimeouts(_readTimeout, _writeTimeout);
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				throw new InvalidOperationException("Failed to set timeouts (error " + ftStatus.ToString() + ")");
			}
		}

        /// <summary>
        /// The device reads into a temporary array starting at index 0, and the bytes are then
        /// copied to buffer at offset. Example: count 16 with 5 bytes arriving copies into
        /// buffer[offset] through buffer[offset+4] and returns 5.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
			uint read = 0;
			byte[] readBuffer = new byte[count];
			
			FTDI.FT_STATUS status = _ftdiDevice.Read(readBuffer, (uint) count, ref read);

            if (status == FTDI.FT_STATUS.FT_OK)
            {
                // FT_OK with no bytes means the device timeout expired. It becomes a
                // TimeoutException instead of 0, so callers don't take it as end of stream. A
                // non-OK status is only logged and returns 0.
                if (read == 0)
                {
                    throw new TimeoutException();
                }

                Array.Copy(readBuffer, 0, buffer, offset, read);
                
                return (int) read;
            }

            Log.DebugFormat("Error in read, status {0}", status.ToString());
            return 0;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

		public override void Write(byte[] buffer, int offset, int count)
        {
			// The requested slice is copied into its own array because the device write starts at
			// index 0.
			byte[] writeBuffer = new byte[count];

        	Array.Copy(buffer, offset, writeBuffer, 0, count);

			uint bytesWritten = 0;
			FTDI.FT_STATUS status = _ftdiDevice.Write(writeBuffer, count, ref bytesWritten);

			if (status != FTDI.FT_STATUS.FT_OK)
			{
				Log.DebugFormat("Error in write, status {0}", status.ToString());
				throw new IOException("Write error: " + status.ToString());
			}

			// A write that reports FT_OK but sent fewer bytes than requested is also treated as an
			// error.
			if (bytesWritten != count)
			{
				throw new IOException("Write not finished");
			}
        }
	}
}
