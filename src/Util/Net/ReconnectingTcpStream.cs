/*
 * A non-seekable stream over TCP to one fixed endpoint that reconnects by itself. When a read hits
 * end of stream or a non-timeout I/O error, or a write fails or finds the client disconnected,
 * Connect replaces the TcpClient, trying up to 10 times 200 ms apart. Once those attempts fail, or
 * after Close, the stream is failed for good: reads return 0 and writes throw IOException. The
 * constructor connects once and throws if that fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;

namespace OBRELIA.Obdario.NetManager.Util.Net
{
    internal class ReconnectingTcpStream : Stream
    {
        private readonly IPEndPoint _targetEp;
        private TcpClient _client;

        private readonly object _thisLock = new object();

        /// <summary>
        /// True after permanent failure.
        /// </summary>
        private bool _failed = false;

        public ReconnectingTcpStream(IPEndPoint targetEp)
        {
            _targetEp = targetEp;
            CreateAndConnectClient();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;

        /// <summary>
        /// Timeouts live on the current TcpClient, so a value set here is lost when Connect creates
        /// a new client.
        /// </summary>
        public override int ReadTimeout
        {
            get { return _client.ReceiveTimeout; }
            set { _client.ReceiveTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return _client.SendTimeout; }
            set { _client.SendTimeout = value; }
        }

        /// <summary>
        /// Writes go straight to the socket, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Length => throw new Exception("The method or operation is not implemented.");

        public override long Position {
            get { throw new Exception("The method or operation is not implemented."); }
            set { throw new Exception("The method or operation is not implemented."); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_failed)
            {
                return 0;
            }

            int sizeRead;
            try
            {
                sizeRead = _client.GetStream().Read(buffer, offset, count);
            }
            catch (System.IO.IOException e) when ((e.InnerException as SocketException)?.SocketErrorCode != SocketError.TimedOut)
            {
                sizeRead = 0; // connection reset or broken; a read timeout goes to the caller
            }

            // Zero bytes means the peer closed or the read failed; after reconnecting, the same
            // buffer range is read again, now from the new connection.
            if (sizeRead == 0) // Reconnect
            {
                Connect();
                if (_failed)
                {
                    return 0;
                }
                return Read(buffer, offset, count);
            }

            return sizeRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SetLength(long value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_failed)
            {
                throw new System.IO.IOException("Socket already closed.");
            }

            // Connected reflects the last socket operation, so a dropped peer may only show up
            // when Write throws; both paths reconnect and retry.
            if (_client.Connected)
            {
                try
                {
                    _client.GetStream().Write(buffer, offset, count);
                }
                catch (System.IO.IOException)
                {
                    Connect();
                    // If Connect gave up, _failed is set and this retried Write throws
                    // IOException, which ends the recursion.
                    Write(buffer, offset, count);
                }
            }
            else
            {
                Connect();
                Write(buffer, offset, count);
            }
        }

        public override void Close()
        {
            lock (_thisLock)
            {
                // Setting _failed under the lock makes any later Connect return at once instead of
                // reopening the connection.
                _failed = true;
                _client.Close();
                base.Close();
            }
        }

        private void Connect()
        {
            lock (_thisLock)
            {
                if (_failed)
                {
                    return;
                }

                // Up to 10 attempts with 200 ms pauses, about 2 seconds of sleep, before the
                // stream is marked failed.
                for (int i = 0; i < 10; ++i)
                {
                    try
                    {
                        // Each attempt first closes the current client, which may be one already
                        // closed by the previous failed attempt.
                        _client.Close();
                        CreateAndConnectClient();
                        return;
                    }
                    catch (SocketException)
                    {
                    }
                    catch (System.IO.IOException)
                    {
                    }

                    System.Threading.Thread.Sleep(200);
                }
                _failed = true;
            }
        }

        private void CreateAndConnectClient()
        {
            // The new client is stored before connecting, so _client refers to the newest client
            // even when that connect fails and it is closed.
            _client = new TcpClient();
            _client.NoDelay = true;
            try
            {
                _client.Connect(_targetEp);
            }
            catch
            {
                _client.Close();
                throw;
            }
        }
    }
}
