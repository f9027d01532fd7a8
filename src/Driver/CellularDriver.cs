/*
 * Accepts TCP connections from modules on a fixed local endpoint and screens each one before base
 * connection handling runs. An accept thread passes every socket to a pool thread, which builds an
 * IoControllerConnection, derives a module address from the remote IP and calls HandleConnection.
 * There the welcome block is parsed: a GPRMC position, a version line and an optional heartbeat
 * carrying the module id. Modules with the cellular version prefix also have their GPS log read,
 * which raises ModulePositionsReceived, and modules the data provider reports as not needed are
 * disconnected; this driver never dials out.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.IndoorLocator.Events;
using OBRELIA.Obdario.NetManager.Driver.Cellular;
using OBRELIA.Obdario.NetManager.Util;
using MethodBase = System.Reflection.MethodBase;

namespace OBRELIA.Obdario.NetManager.Driver
{
  public class CellularDriver : ObreliaDriver
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly IPEndPoint _localEp;
    private TcpListener _listener;
    private Thread _acceptThread;
    /// <summary>
    /// One reader serves every connection; the public event only forwards subscriptions to it.
    /// </summary>
    private readonly GpsLogReader _gpsLogReader = new GpsLogReader();

    [Obsolete]
    public string PortPassword { get; set; }

    public event EventHandler<ModulePositionsReceivedEventArgs> ModulePositionsReceived
    {
      add { _gpsLogReader.ModulePositionsReceived += value; }
      remove { _gpsLogReader.ModulePositionsReceived -= value; }
    }

    public CellularDriver(string mekmName, Guid mekmId, IPEndPoint localEp)
      : base(mekmName, mekmId, false, true, true)
    {
      Log.InfoFormat($"Constructor IP {localEp}");
      _localEp = localEp;
    }

    /// <summary>
    /// A bind failure is reported as BindingFailed and rethrown so the start fails; the accept
    /// thread starts only after the listener is listening.
    /// </summary>
    protected override void InternalStart()
    {
      try
      {
        _listener = new TcpListener(_localEp);
        Log.InfoFormat($"Start() Local Ep: {_localEp}");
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
    /// Stopping the listener makes a blocked AcceptSocket throw, and the nulled field then ends the
    /// accept loop, so the join below can return.
    /// </summary>
    protected override void InternalStop()
    {
      if (_listener != null)
      {
        _listener.Stop();
        _listener = null;
      }

      if (_acceptThread != null)
      {
        Log.Debug("Waiting for accept thread");
        _acceptThread.Join();
        _acceptThread = null;
      }
    }

    /// <summary>
    /// Both connect entry points throw because this driver only takes connections that modules
    /// open.
    /// </summary>
    public override void ConnectToModule(ModuleAddress moduleAddress)
    {
      throw new NotSupportedException("CellularDriver does not support quick connections");
    }

    protected override void InternalConnectToModule(ModuleAddress moduleAddress)
    {
      throw new NotSupportedException("CellularDriver does not support quick connections");
    }

    /// <summary>
    /// Returns true when the connection should be closed and false when base handling should
    /// continue. A timeout in the welcome lines or a missing heartbeat also returns false, so such
    /// modules are handled normally. The first four lines are read in fixed order: position, an
    /// empty line, version, terminator.
    /// </summary>
    private bool HandleWelcomeData(IoControllerConnection connection)
    {
      GprmcData pos = null;
      string versionString;
      try
      {
        var rawPosition = connection.Stream.ReadLine();
        Log.Debug("Position " + rawPosition);
        // Only a GPRMC sentence is parsed; a malformed one is logged and the position stays null,
        // which is later passed on as no position.
        if (rawPosition.StartsWith("$GPRMC"))
        {
          try
          {
            pos = GprmcData.FromString(rawPosition);
            connection.SetAttribute(ConnectionAttribute.GpsPosition, pos);
          }
          catch (Exception e)
          {
            Log.Warn("Wrong GPRMC data: " + rawPosition, e);
          }
        }
        else
        {
          Log.Info("Not supported welcome string: " + rawPosition);
        }

        // Second line is a newline -> =>Stream.ReadLine() will produce an empty string
        connection.Stream.ReadLine();

        versionString = connection.Stream.ReadLine();
        Log.Debug("Version: " + versionString);

        // r000.2 message is terminated with "none" line
        connection.Stream.ReadLine();
      }
      catch (ResponseTimeoutException)
      {
        Log.Info("Timeout while waiting for welcome string, skipping");
        return false;
      }

      bool isCellularModule = versionString.StartsWith("v6-MobF;");
      connection.SetAttribute(ConnectionAttribute.IsCellularModule, isCellularModule);
      Log.DebugFormat("IsCellularModule={0}", isCellularModule);
      // The heartbeat is optional, so it is read with a 100 ms timeout and the previous timeout is
      // restored afterwards whether it arrived or not.
      int oldTimeout = connection.Stream.ReadTimeout;
      bool goodHeartbeat = false;
      uint moduleId = 0;
      int dbId = 0;
      try
      {
        connection.Stream.ReadTimeout = 100;
        var firstLine = connection.Stream.ReadLine();
        connection.Stream.ReadLine(); //Newline after string
        if ("HEARTBEAT".Equals(firstLine))
        {
          goodHeartbeat = true;
          var moduleIdData = new byte[2];
          connection.Stream.ReadExact(moduleIdData, 0, 2);
          // Two bytes give a module id from 0 to 65535, logged as four hex digits.
          moduleId = MEKConverter.ParseUint16(moduleIdData, 0);
          if (isCellularModule)
          {
            // Modem version of GetUid returns a DB-Id
            var uidData = new byte[4];
            connection.Stream.ReadExact(uidData, 0, 4);
            // The database id arrives big endian; reversing it on little-endian hosts lets
            // BitConverter read it correctly. Example: bytes 00 00 01 02 give 0x00000102, which is
            // 258.
            if (BitConverter.IsLittleEndian) Array.Reverse(uidData);
            dbId = BitConverter.ToInt32(uidData, 0);
            Log.InfoFormat("Received heartbeat of module {0:X4} dbId {1:X8}", moduleId, dbId);
          }
          else
          {
            Log.InfoFormat("Received heartbeat of module {0:X4}", moduleId);
          }
        }
      }
      catch (ResponseTimeoutException)
      {
        Log.Debug("No heartbeat found");
      }
      connection.Stream.ReadTimeout = oldTimeout;

      // Without a heartbeat there is no module id to check, so the connection is kept.
      if (!goodHeartbeat) return false;

      if (isCellularModule)
      {
        _gpsLogReader.ReadGpsLog(connection, new ModuleIdentification(moduleId, dbId));
      }
      
      // Terminate Connections
      if (!NetManager.DataProvider.IsModuleCurrentlyNeeded(moduleId, (pos == null) ? null : pos.ToMekmString(), isCellularModule))
      {
        // Reached when the data provider, asked with the module id, the position string if any and
        // the cellular flag, reports the module as not needed.
        Log.Info("Not required, disconnecting");       
        return true;
      }

      // Good to go!
      return false;
    }

    /// <summary>
    /// Kept connections get a 4000 ms read timeout and up to four command tries before the base
    /// handling; dropped ones are disposed here.
    /// </summary>
    protected override void HandleConnection(IoControllerConnection connection, ModuleAddress remoteAddress)
    {
      if (!HandleWelcomeData(connection))
      {
        connection.Stream.ReadTimeout = 4000;
        connection.MaxCommandTries = 4;
        base.HandleConnection(connection, remoteAddress);
      }
      else
      {
        connection.Dispose();
      }
    }

    protected override bool ShouldUseStagedHybridFlashing()
    {
      return true;
    }

    /// <summary>
    /// Runs on a pool thread for one accepted socket. A failure while building the connection only
    /// logs and returns; later failures dispose the connection.
    /// </summary>
    private void HandleAcceptedClient(object state)
    {
      // This method is intended to be ran in Thread
      Log.Debug("HandleAcceptedClient");
      IPEndPoint remoteIpEndPoint;
      IoControllerConnection connection;
      try
      {
        var socket = state as Socket;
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
        DetermineAccessPoint();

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
      return "3G";
    }

    /// <summary>
    /// Uses only the remote IP; the stream argument is there for overriding classes.
    /// </summary>
    protected virtual ModuleAddress DetermineModuleAddress(IStreamConnection stream, IPAddress ipAddress)
    {
      return new WlanAddress(ipAddress);
    }

    /// <summary>
    /// Blocks in AcceptSocket until a client arrives and queues each socket to the thread pool so
    /// accepting resumes at once. Socket errors are logged and the loop goes on until InternalStop
    /// clears _listener.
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
            Log.Debug("Waiting for next connection...");
            try
            {
              var socket = _listener.AcceptSocket();
              Log.Debug("Accepted socket");
              ThreadPool.QueueUserWorkItem(
                                           HandleAcceptedClient,
                                           socket);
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
