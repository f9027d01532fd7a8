/*
 * Mirrors console output to one TCP client at a time. Init swaps Console.Out for the single
 * instance and keeps the old writer, and every Write goes to that writer and, when a client is
 * attached, to its socket. Accepting is asynchronous; a failed write drops the client and starts
 * accepting the next one.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace OBRELIA.Obdario.NetManager.Util.Net
{
    /// <summary>
    /// Replaces Console.Out and sends every Console.WriteLine to a connected telnet client.
    /// </summary>
    class TelnetDumper : TextWriter
    {
        static TelnetDumper _instance;

        TcpListener _listener;
        TcpClient _currentClient;
        System.IO.StreamWriter _writer;

        IAsyncResult _resAccept;

        int _port;

        private static TextWriter _consoleWriter;

        /// <summary>
        /// Only the first call has any effect; a port passed later is ignored.
        /// </summary>
        public static void Init(int port)
        {
            if (_instance == null)
            {
                _instance = new TelnetDumper(port);
                // The original writer is saved before the swap, so Write can still print locally.
                _consoleWriter = Console.Out;
                Console.SetOut(_instance);
            }
        }

        TelnetDumper(int port)
        {
            _port = port;
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                _resAccept = _listener.BeginAcceptTcpClient(ClientAccepted, null);
                // Console.Out is still the original writer here, since Init swaps it only after
                // construction.
                Console.WriteLine("Waiting for debug connections..");
            }
            catch (System.Net.Sockets.SocketException)
            {
                Console.WriteLine("Could not bind to telnet debug port");
            }
        }

        public override void Write(string value)
        {
            _consoleWriter.Write(value);
            // With no client attached, output reaches only the local console.
            if (_writer == null) return;
            try
            {
                _writer.Write(value);
                // Flushed on every write so the remote side sees output at once.
                _writer.Flush();
            }
            catch (System.IO.IOException)
            {
                try
                {
                    _currentClient.Close();
                }
                catch { }
                _writer = null;

                // A new accept starts only after the client is dropped, so at most one client is
                // served at a time.
                _resAccept = _listener.BeginAcceptTcpClient(ClientAccepted, null);
            }
        }
        public override void Write(char value)
        {
            Write(value.ToString());
        }
        public override void WriteLine(string value)
        {
            // Lines end in CR LF whatever the platform newline is.
            Write(value + "\r\n");
        }

        public void ClientAccepted(IAsyncResult result)
        {
            try
            {
                _currentClient = _listener.EndAcceptTcpClient(result);
                _writer = new System.IO.StreamWriter(_currentClient.GetStream());
                Console.WriteLine("Debug Connection to {0}", _currentClient.Client.RemoteEndPoint.ToString());
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A socket error while accepting just starts another accept;
                // ObjectDisposedException ends accepting without a retry.
                _resAccept = _listener.BeginAcceptTcpClient(ClientAccepted, null);
            }
            catch (System.ObjectDisposedException)
            {
            }
        }

        public override Encoding Encoding {
            get { return Encoding.ASCII; }
        }
    }
}
