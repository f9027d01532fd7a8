/*
 * Raises an IncomingConnection event for every connection passed to HandleConnection by the base
 * server driver. The event carries the remote module address and the connection, so subscribers
 * are the ones who handle it.
 */
using System;
using System.Net;
using log4net;
using OBRELIA.Obdario.CrashRemote;

namespace OBRELIA.Obdario.NetManager.Driver.Bluetooth.AccessPoint
{
    class ParaniBluetoothConnServerDriver : BluetoothConnServerDriver
    {
        #region Events
        /// <summary>
        /// Occurs on incoming connection.
        /// </summary>
        internal event EventHandler<IncomingConnectionEventArgs> IncomingConnection;
        #endregion

        #region Constructor

        public ParaniBluetoothConnServerDriver(string mekmName, Guid guid, IPEndPoint localEp)
            : base(mekmName, guid, localEp)
        { }

        #endregion

        #region CS server implementations

        protected override void HandleConnection(IoControllerConnection connection, ModuleAddress remoteAddress)
        {
            // If no handler is subscribed, the null-conditional call drops the event, and nothing
            // else in this class takes over the connection.
            IncomingConnection?.Invoke(this, new IncomingConnectionEventArgs(remoteAddress, connection));
        }
        #endregion

        #region Private
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
    }
}
