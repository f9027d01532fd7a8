// Stand-in for OBRELIA.SerialPort (the maker's serial port abstraction): SerialPortBase, the base the
// library's FtdiSerialPort derives from, and NativeSerialPortAdapter over a System.IO.Ports.SerialPort.
using System;
using System.IO;

namespace OBRELIA.SerialPort
{
    /// <summary>
    /// A serial port as the drivers use it: a stream, line settings and the DTR/RTS lines.
    /// DataBits, DtrEnable and RtsEnable are write-only: the drivers only set them.
    /// </summary>
    public abstract class SerialPortBase : IDisposable
    {
        public abstract Stream BaseStream { get; }

        public abstract int BaudRate { get; set; }

        public abstract int DataBits { set; }

        /// <summary>Stop bits as a number: 1, 1.5 or 2.</summary>
        public abstract double StopBits { get; set; }

        public abstract bool DtrEnable { set; }

        public abstract bool RtsEnable { set; }

        public abstract void DiscardInBuffer();

        public abstract void Dispose();
    }

    /// <summary>
    /// SerialPortBase over a real System.IO.Ports.SerialPort. The port is opened here if it is not open yet.
    /// </summary>
    public class NativeSerialPortAdapter : SerialPortBase
    {
        // errno ENOTTY: the device has no modem control lines (a pty, as made by socat, has no DTR/RTS).
        private const int NoModemLinesErrno = 25;

        private readonly System.IO.Ports.SerialPort _port;

        public NativeSerialPortAdapter(System.IO.Ports.SerialPort port)
        {
            if (port == null)
                throw new ArgumentNullException(nameof(port));

            _port = port;
            if (!_port.IsOpen)
                _port.Open();
        }

        public override Stream BaseStream
        {
            get { return _port.BaseStream; }
        }

        public override int BaudRate
        {
            get { return _port.BaudRate; }
            set { _port.BaudRate = value; }
        }

        public override int DataBits
        {
            set { _port.DataBits = value; }
        }

        public override double StopBits
        {
            get
            {
                switch (_port.StopBits)
                {
                    case System.IO.Ports.StopBits.One:
                        return 1;
                    case System.IO.Ports.StopBits.OnePointFive:
                        return 1.5;
                    case System.IO.Ports.StopBits.Two:
                        return 2;
                    default:
                        return 0;
                }
            }
            set
            {
                if (value == 1)
                    _port.StopBits = System.IO.Ports.StopBits.One;
                else if (value == 1.5)
                    _port.StopBits = System.IO.Ports.StopBits.OnePointFive;
                else if (value == 2)
                    _port.StopBits = System.IO.Ports.StopBits.Two;
                else
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Stop bits must be 1, 1.5 or 2");
            }
        }

        /// <summary>Sets DTR; on a device without modem lines (a pty) there is nothing to set.</summary>
        public override bool DtrEnable
        {
            set
            {
                try
                {
                    _port.DtrEnable = value;
                }
                catch (IOException e) when (e.HResult == NoModemLinesErrno)
                {
                }
            }
        }

        /// <summary>Sets RTS; on a device without modem lines (a pty) there is nothing to set.</summary>
        public override bool RtsEnable
        {
            set
            {
                try
                {
                    _port.RtsEnable = value;
                }
                catch (IOException e) when (e.HResult == NoModemLinesErrno)
                {
                }
            }
        }

        public override void DiscardInBuffer()
        {
            _port.DiscardInBuffer();
        }

        public override void Dispose()
        {
            _port.Dispose();
        }
    }
}
