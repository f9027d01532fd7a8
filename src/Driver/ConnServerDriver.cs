/*
 * Connects modules over TCP in both directions: an accept thread takes incoming sockets on the
 * configured endpoint and starts a background thread for each, while InternalConnectToModule dials
 * a module's host from the thread pool. Both paths build an IoControllerConnection with four
 * command tries and pass through HandleConnection into the base handling. Outgoing links first
 * pass the port password check, and start and stop follow a listener-then-thread order.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Util;
using OBRELIA.Obdario.Hybrid;
using MethodBase = System.Reflection.MethodBase;
using HybridConnection = OBRELIA.Obdario.Hybrid.HybridConnection;
using IoControllerConnection = OBRELIA.Obdario.CrashRemote.IoControllerConnection;

namespace OBRELIA.Obdario.NetManager.Driver
{
  public class ConnServerDriver : ObreliaDriver
  {
    // INCOMING CONNECTION -> DRIVER -> SESSION
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly IPEndPoint _localEp;
    private Thread _acceptThread;

    private TcpListener _listener;

    public ConnServerDriver(string mekmName, Guid mekmId, IPEndPoint localEp)
      : base(mekmName, mekmId, false, true, true)
    {
      Log.InfoFormat($"Constructor IP {localEp}");
      _localEp = localEp;
    }

    /// <summary>
    /// Used for each outgoing connection by HandleMatchPortPassword; incoming connections do not
    /// use it.
    /// </summary>
    public string PortPassword { get; set; }

    /// <summary>
    /// A bind failure is reported as BindingFailed and rethrown so the start fails.
    /// </summary>
    protected override void InternalStart()
    {
      try
      {
        _listener = new TcpListener(_localEp);
        Log.InfoFormat($"Start() LocalEp: {_localEp}");
        _listener.Start();
        _acceptThread = new Thread(AcceptThread);
        _acceptThread.Start();
      }
      catch (SocketException e)
      {
        Log.Warn("Could not open socket, port already in use?");
        TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR, DriverErrorEventArgs.DriverErrorType.BindingFailed)
        {
          Exception = e
        });
        throw;
      }
    }

    /// <summary>
    /// Stopping and clearing the listener ends the accept loop, which the join then waits for.
    /// </summary>
    protected override void InternalStop()
    {
      Log.Info("Stopping listener");
      if (_listener != null)
      {
        _listener.Stop();
        _listener = null;
      }

      Log.Debug("Waiting for accept thread to finish");
      if (_acceptThread != null)
      {
        _acceptThread.Join();
        _acceptThread = null;
      }
    }

    /// <summary>
    /// Runs on a pool thread inside driver and module logging contexts. A password failure closes
    /// the socket and ends the connection without reporting ConnectError; any other failure closes
    /// the socket if one exists, reports ConnectError and ends the connection.
    /// </summary>
    protected override void InternalConnectToModule(ModuleAddress moduleAddress)
    {
      var wlanAddress = (WlanAddress) moduleAddress;

      ThreadPool.QueueUserWorkItem(state =>
                                   {
        using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
        {
          using (ThreadContext.Stacks["Module"].Push(wlanAddress.ToString()))
          {
            Log.DebugFormat("Connecting to module at {0}", moduleAddress);

            Socket socket = null;
            try
            {
              TriggerModuleInfo(new ModuleInfoEventArgs(moduleAddress, ModuleInfoEventArgs.ModuleAction.Connecting, DateTime.Now));
              socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
              // Outgoing connections always use port 10001, independent of the local endpoint
              // given to the constructor.
              socket.Connect(wlanAddress.HostName, 10001);

              var connection = new IoControllerConnection(socket)
                               {
                                 MaxCommandTries = 4
                               };

              HandleMatchPortPassword(connection, wlanAddress, PortPassword);
              HandleConnection(connection, wlanAddress);
            }
            catch (SocketPasswordException)
            {
              Log.Debug("Problem with socket password");
              socket.Close();
              ConnectionEnded(moduleAddress);
            }
            catch (Exception e)
            {
              Log.Info("Unable to connect", e);
              socket?.Close();
              TriggerModuleInfo(new ModuleInfoEventArgs(moduleAddress, ModuleInfoEventArgs.ModuleAction.ConnectError, DateTime.Now));
              ConnectionEnded(moduleAddress);
            }
          }
        }
                                   });
    }

    /// <summary>
    /// Also sets four command tries for incoming connections, which have not had it set yet.
    /// </summary>
    protected override void HandleConnection(IoControllerConnection connection, ModuleAddress remoteAddress)
    {
      connection.MaxCommandTries = 4;
      base.HandleConnection(connection, remoteAddress);
    }

    /// <summary>
    /// Runs on its own background thread; if building the connection fails it only logs and
    /// returns, and later failures dispose the connection.
    /// </summary>
    private void HandleAcceptedClient(Socket socket)
    {
      // This method is intended to be ran in Thread
      Log.Debug("HandleAcceptedClient");
      IPEndPoint remoteIpEndPoint;
      IoControllerConnection connection;
      try
      {
        remoteIpEndPoint = (IPEndPoint) socket.RemoteEndPoint;
        connection = new IoControllerConnection(socket);
        Log.DebugFormat($"Accepted connection from {remoteIpEndPoint}");
      }
      catch (Exception)
      {
        Log.WarnFormat("Error initing socket / stream");
        return;
      }
      try
      {
        var address = DetermineModuleAddress(connection.Stream, remoteIpEndPoint.Address);
        HandleConnection(connection, address);
      }
      catch (Exception e)
      {
        Log.Warn("Exception while initing connection", e);
        try
        {
          connection.Dispose();
        }
        catch (Exception e1)
        {
          Log.Error("Exception during close", e1);
        }
      }
    }

    protected virtual string DetermineAccessPoint()
    {
      return "WLAN/IP";
    }

    internal override string GetDefaultAccDeviceKey()
    {
      return DeviceVersionStringFactory.DevicekeyAccWl;
    }

    protected virtual ModuleAddress DetermineModuleAddress(IStreamConnection stream, IPAddress ipAddress)
    {
      return new WlanAddress(ipAddress);
    }

    protected override bool ShouldUseStagedHybridFlashing()
    {
      return true;
    }

    /// <summary>
    /// Each accepted socket gets its own thread so accepting resumes at once; socket errors are
    /// logged and the loop continues until InternalStop clears _listener.
    /// </summary>
    private void AcceptThread()
    {
      // This method is intended to be ran in Thread
      using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
      {
        try
        {
          // loop until an exception occurs - needed github issue #9
          while (_listener != null)
          {
            try
            {
              Log.Debug("Waiting for next connection...");
              var socket = _listener.AcceptSocket();
              Log.Debug("Accepted socket");
              (new Thread(() =>
                             {
                               // As background threads, client handlers do not keep the process
                               // alive.
                               Thread.CurrentThread.IsBackground = true;
                               HandleAcceptedClient(socket);
                             })).Start();
              
            }
            catch (SocketException e)
            {
              Log.Warn("SocketException during accept", e);
            }
          }
        }
        catch (Exception e)
        {
          Log.Info("Unhandled exception", e);
        }
        finally
        {
          Log.Info("Accept thread ended");
        }
      }
    }
  }
}
