/*
 * Base class for access-point control connections. Subclasses implement Connect, Disconnect and
 * the events, and use TcpConnect and TcpDisconnect to manage one TcpClient with a line reader and
 * an auto-flushing writer over its stream. TcpConnect refuses to run while Client is set, so
 * TcpDisconnect must run before a reconnect.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Reflection;
using log4net;

namespace OBRELIA.Obdario.NetManager.Util.Bluetooth
{
    abstract class AbstractAccessPointConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected TcpClient Client;
        protected StreamReader InStream;
        protected StreamWriter OutStream;

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract event System.EventHandler LoggedIn;
        public abstract event System.EventHandler Disconnected;
        public abstract event EventHandler<BluetoothModuleEventArgs> ModuleFound;

        public bool IsConnectionReady { get; protected set; }

        protected void TcpConnect(string hostname, int port)
        {
            Log.Debug("TcpConnect()");
            if (Client != null) throw new InvalidOperationException("Already connected");

            Client = new TcpClient { NoDelay = true };
            try
            {
                Client.Connect(hostname, port);
            }
            catch (SocketException)
            {
                // On a failed connect the half-built client is closed and Client is reset to null,
                // so a later TcpConnect call is not refused as already connected.
                Client.Close();
                Client = null;
                throw;
            }
            catch (Exception e)
            {
                Log.Warn("Unknown Exception: " + e.Message + " " + e.StackTrace);
                Client.Close();
                Client = null;
                throw new Exception("Unknown exception during connect");
            }
            InStream = new StreamReader(Client.GetStream());
            // AutoFlush sends each written line at once, so commands reach the peer without an
            // explicit Flush.
            OutStream = new StreamWriter(Client.GetStream()) { AutoFlush = true };
        }

        protected void TcpDisconnect()
        {
            Log.Debug("TcpDisconnect()");
            try
            {
                Client?.Close();
            }
            catch (Exception e)
            {
                Log.Info("Exception while closing TCP client", e);
            }
            // Only the reader is closed here; the writer wraps the same network stream and is just
            // dropped along with the client reference.
            InStream?.Close();
            InStream = null;
            OutStream = null;
            Client = null;
        }
    }
}
