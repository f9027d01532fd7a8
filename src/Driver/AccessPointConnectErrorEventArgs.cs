using System;

namespace OBRELIA.Obdario.NetManager.Driver
{
    [Serializable]
    public class AccessPointConnectErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The exception is stored as given; null is not rejected here.
        /// </summary>
        public AccessPointConnectErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
