using System;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// The port password of a module could not be handled.
    /// </summary>
    public class SocketPasswordException : Exception
    {
        /// <summary>
        /// innerException defaults to null, so subclasses without a cause, such as
        /// SocketPasswordRequiredException, pass only a message.
        /// </summary>
        public SocketPasswordException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The module asks for a port password but none is configured.
    /// </summary>
    public class SocketPasswordRequiredException : SocketPasswordException
    {
        public SocketPasswordRequiredException() : base("Module requires a port password")
        {
        }
    }

    /// <summary>
    /// The module refused the configured port password.
    /// </summary>
    public class SocketPasswordWrongException : SocketPasswordException
    {
        /// <summary>
        /// The ConnectionClosedException is required and is kept as InnerException of the refusal.
        /// </summary>
        public SocketPasswordWrongException(ConnectionClosedException innerException) : base("Module refused the port password", innerException)
        {
        }
    }
}
