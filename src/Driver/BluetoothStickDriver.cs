/*
 * Drives Bluetooth serial-port links to modules in one of two modes chosen at construction. When
 * modules are active, the primary radio is made discoverable and a listener accepts incoming
 * clients in a self-rearming async accept loop. Otherwise a background thread repeatedly runs a
 * device inquiry, filters results by MAC, and queues a pool-thread connect for each module not
 * time-locked in TargetHosts. Both paths wrap the socket in an IoControllerConnection and hand it
 * to HandlePossibleBootloaderConnection, while a Win32 authentication handler answers pairing
 * requests until InternalStop tears down whichever mode was started.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver.Bluetooth;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Util;
using MethodBase = System.Reflection.MethodBase;

namespace OBRELIA.Obdario.NetManager.Driver
{
  public class BluetoothStickDriver : AbstractPollingDriver
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Consulted only by the inquiry path; the MacFilter property switches it on or off and sets
    /// its entries.
    /// </summary>
    private readonly MacFilter _macFilter = new DefaultBluetoothMacFilter();
    /// <summary>
    /// Selects listening (true) or inquiry (false) in InternalStart, and is also passed for both
    /// matching flags of the base constructor.
    /// </summary>
    private readonly bool _modulesAreActive;
    private BluetoothListener _btListener;
    private BluetoothRadio _btRadio;
    private BluetoothWin32Authentication _btWin32Auth;
    /// <summary>
    /// Seconds a module stays time-locked after a successful connect before inquiry may connect to
    /// it again; the default of 300 is five minutes.
    /// </summary>
    private uint _connectInterval = 300;
    /// <summary>
    /// Set only in inquiry mode; InternalStop uses its non-null value to know it must interrupt and
    /// join the thread.
    /// </summary>
    private Thread _inquiryThread;

    public BluetoothStickDriver(string mekmName, Guid mekmId, bool modulesAreActive)
      : base(mekmName, mekmId, modulesAreActive, modulesAreActive)
    {
      _modulesAreActive = modulesAreActive;
      Log.DebugFormat($"Construct BluetoothStickDriver {mekmName} modulesAreActive={modulesAreActive}");
    }

    /// <summary>
    /// Logs every radio but uses only the primary one; without a primary radio it reports a
    /// BindingFailed error and throws, so the start fails. The authentication handler is created
    /// after either mode is set up and lives until InternalStop disposes it.
    /// </summary>
    protected override void InternalStart()
    {
      foreach (var radio in BluetoothRadio.AllRadios)
      {
        Log.InfoFormat($"BT Radio: {radio.Manufacturer} {radio.LocalAddress}");
      }
      _btRadio = BluetoothRadio.PrimaryRadio;
      if (_btRadio != null)
      {
        Log.InfoFormat($"Selected: {_btRadio.Manufacturer} {_btRadio.LocalAddress}");
        if (_modulesAreActive)
        {
          // Discoverable lets remote modules find the stick; InternalStop sets the radio back to
          // Connectable.
          _btRadio.Mode = RadioMode.Discoverable;
          _btListener = new BluetoothListener(BluetoothService.SerialPort);
          _btListener.Start();
          // Only one accept is pending at a time; HandleAcceptBtClient issues the next one after
          // each completion while the driver is started.
          _btListener.BeginAcceptBluetoothClient(HandleAcceptBtClient, null);
          Log.Debug("Listening for connections");
        }
        else
        {
          _inquiryThread = new Thread(DoInquiry);
          _inquiryThread.Start();
          Log.Debug("Inquiry Thread started.");
        }
        _btWin32Auth = new BluetoothWin32Authentication(HandleAuthenticationRequest);
      }
      else
      {
        TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR, DriverErrorEventArgs.DriverErrorType.BindingFailed)
        {
          Exception = new Exception("Kein kompatibler Bluetooth Stack gefunden")
        });
        throw new NotSupportedException("Kein kompatibler Bluetooth Stack gefunden");
      }
    }

    /// <summary>
    /// Legacy pairing gets a fixed PIN and numeric comparison is confirmed without asking; any
    /// other method is only logged and gets no answer.
    /// </summary>
    private void HandleAuthenticationRequest(object sender, BluetoothWin32AuthenticationEventArgs e)
    {
      Log.Debug($"Authentication method {e.AuthenticationMethod}");
      switch (e.AuthenticationMethod)
      {
        case BluetoothAuthenticationMethod.Legacy:
          e.Pin = "0000";
          break;

        case BluetoothAuthenticationMethod.NumericComparison:
          e.Confirm = true;
          break;

        default:
          Log.Info($"Unsupported authentication method {e.AuthenticationMethod}");
          break;
      }
    }

    /// <summary>
    /// Undoes InternalStart: interrupting the inquiry thread ends its ten-second sleep and loop,
    /// and the join guarantees it queues no more connects afterwards. The radio mode is reset only
    /// in listener mode, the only mode that changed it.
    /// </summary>
    protected override void InternalStop()
    {
      if (_inquiryThread != null)
      {
        _inquiryThread.Interrupt();
        _inquiryThread.Join();
        _inquiryThread = null;
        Log.Debug("Inquiry Thread stopped.");
      }
      if (_btListener != null)
      {
        try
        {
          _btListener.Stop(); // ausserhalb des Threads kann es passieren, dass der Listener-Thread noch nicht gestartet ist
        }
        catch (System.Net.Sockets.SocketException)
        {
          Log.Warn("listener.Stop failed (probably already terminated)");
        }
        // A late accept callback checks this field and returns early once it is null.
        _btListener = null;
        _btRadio.Mode = RadioMode.Connectable;
        Log.Debug("BluetoothListener Thread stopped.");
      }

      _btWin32Auth?.Dispose();
      _btWin32Auth = null;
    }

    /// <summary>
    /// Callback for each completed accept. An ArgumentException from ending the accept returns
    /// without issuing a new one; a NullReferenceException stops the driver before the started
    /// check below. An accepted client is handled on a pool thread so this callback can rearm the
    /// accept at once.
    /// </summary>
    private void HandleAcceptBtClient(IAsyncResult ar)
    {
      if (_btListener == null)
      {
        Log.Warn("btListener is null in HandleAccept (driver stopped?)");
        return;
      }

      Log.Debug("Incoming connection");
      try
      {
        BluetoothClient btc = null;
        try
        {
          btc = _btListener.EndAcceptBluetoothClient(ar);
        }
        catch (NullReferenceException)
        {
          // Hybrid init failed and battery was removed
          Log.Warn("NullReferenceException while EndAcceptBluetoothClient client (probably already terminated)");
          Stop();
        }
        catch (ArgumentException)
        {
          Log.Warn("Invalid async handle. This is expected if the driver is shutting down.");
          return;
        }

        if (btc != null)
        {
          // Converts the library address into the driver's own BluetoothAddress, with the remote
          // device name as its friendly name.
          var address = ConvertBtAddress(btc.RemoteEndPoint.Address, btc.RemoteMachineName);
          Log.Info("Accepted module " + address);

          // Failures while handling one module are reported as warnings rather than binding
          // errors, so the driver keeps accepting.
          ThreadPool.QueueUserWorkItem(state =>
                                       {
            try
            {
              var connection = new IoControllerConnection(btc.Client);
              HandlePossibleBootloaderConnection(connection, address);
            }
            catch (Exception e)
            {
              Log.Error("Unhandled exception during connection", e);
              TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING, DriverErrorEventArgs.DriverErrorType.Unknown)
              {
                Exception = e
              });
            }
                                       });
        }
      }
      catch (NotImplementedException e)
      {
        TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR, DriverErrorEventArgs.DriverErrorType.BindingFailed)
        {
          Exception = e
        });
      }
      catch (Exception e)
      {
        Log.Error("Unhandled exception", e);
      }

      // Keeps the accept loop alive after every outcome that reaches this point, as long as the
      // driver still reports itself started.
      if (IsStarted)
      {
        Log.Debug("Restart listening");
        _btListener.BeginAcceptBluetoothClient(HandleAcceptBtClient, null);
      }
      else
      {
        Log.Info("Stop accepting new connections due to driver stop");
      }
    }

    /// <summary>
    /// Stores the address bytes in big-endian order; DoConnect reverses them again before handing
    /// them back to the library.
    /// </summary>
    private static BluetoothAddress ConvertBtAddress(InTheHand.Net.BluetoothAddress address, string friendlyName)
    {
      return new BluetoothAddress(new PhysicalAddress(address.ToByteArrayBigEndian()), friendlyName);
    }

    /// <summary>
    /// Each pass discovers devices and, for every one passing the MAC filter, queues DoConnect when
    /// it is missing from TargetHosts or its time lock has passed, then sleeps ten seconds. Errors
    /// within a pass are reported or logged and the loop goes on; only an interrupt ends it.
    /// </summary>
    private void DoInquiry()
    {
      Log.Debug("Starting Inquiry");
      try
      {
        while (true)
        {
          try
          {
            using var cli = new BluetoothClient();
            // Requests up to 255 devices per inquiry.
            var results = cli.DiscoverDevices(255, true, true, true, true);

            Log.Debug($"Inquiry returned {results.Length} modules");
            foreach (var bdi in results)
            {
              using (NDC.Push($"{bdi.DeviceAddress}"))
              {
                var btAddress = ConvertBtAddress(bdi.DeviceAddress, bdi.DeviceName);
                if (!_macFilter.IsMatching(btAddress.MacAddress))
                {
                  Log.Debug("MAC Filter not matching.");
                  continue;
                }
                // Shared with DoConnect, which writes the next allowed connect time. A module that
                // has not connected yet stays absent from the map, so it is queued again on each
                // pass until a connect succeeds.
                lock (TargetHosts)
                {
                  if (!TargetHosts.ContainsKey(btAddress))
                  {
                    Log.Debug("Connecting (New module)");
                    ThreadPool.QueueUserWorkItem(DoConnect, btAddress);
                  }
                  else if (TargetHosts[btAddress] < DateTime.Now)
                  {
                    Log.Debug("Connecting (Connect time passed)");
                    ThreadPool.QueueUserWorkItem(DoConnect, btAddress);
                  }
                  else
                  {
                    Log.Debug("Time-locked.");
                  }
                }
              }
            }
          }
          catch (PlatformNotSupportedException e)
          {
            TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR, DriverErrorEventArgs.DriverErrorType.BindingFailed)
            {
              Exception = e
            });
          }
          catch (NotImplementedException e)
          {
            TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR, DriverErrorEventArgs.DriverErrorType.BindingFailed)
            {
              Exception = e
            });
          }
          catch (Exception e) when (!(e is ThreadInterruptedException))
          {
            Log.Error("Inquiry failed", e);
          }

          try
          {
            // Wait for next request
            Thread.Sleep(10000);
          }
          catch (ThreadInterruptedException)
          {
            Log.Debug("Inquiry thread interrupted");
            break;
          }
        }
      }
      catch (Exception e)
      {
        Log.Error("Unhandled exception", e);
      }
    }

    /// <summary>
    /// Reports Connecting, opens a serial-port link, and only after success stores the next allowed
    /// connect time before handing the connection on. A failed connect disposes the client, reports
    /// ConnectError and leaves TargetHosts unchanged, so the next inquiry pass may retry.
    /// </summary>
    private void DoConnect(object state)
    {
      try
      {
        var btAddress = (BluetoothAddress) state;
        // BluetoothAddress is stored in big endian, InTheHand expects little endian
        // I find this to be inconsistent and buggy: Hardcoding littleEndian seems to work in all known cases... 

        // 20130906: We now pass bigEndian. This leads to a correct PhysicalAddress for the Azure backend server.
        // It worked with littleEndian in combination with the SHA-1 password, so i assume littleEndian was correct
        // for the module software...
        //
        // 20150922: Yuk - now it is again inconsistent. Somewhere inbetween (PalmServerBtMac?) we are using big
        // and somewhere little. Let's see how/when it breaks next time...
        var macBytes = btAddress.MacAddress.GetAddressBytes();
        // Undoes the big-endian order written by ConvertBtAddress so the library address names the
        // discovered device again.
        Array.Reverse(macBytes);
        var onlyBtAddress = new InTheHand.Net.BluetoothAddress(macBytes);
        var cli = new BluetoothClient();

        SendModuleInfo(btAddress, ModuleInfoEventArgs.ModuleAction.Connecting);

        using (NDC.Push(btAddress.ToString()))
        {
          IoControllerConnection connection = null;
          try
          {
            var endPoint = new BluetoothEndPoint(onlyBtAddress, BluetoothService.SerialPort, 0);

            Log.Debug("Connecting");
            cli.Connect(endPoint);
            Log.Debug("Connected");

            lock (TargetHosts)
            {
              // Example: with ConnectInterval 300, a connect at time T makes inquiry skip this
              // module until T plus 300 seconds.
              TargetHosts[btAddress] = DateTime.Now.AddSeconds(_connectInterval);
              Log.Debug("Next connection: " + TargetHosts[btAddress]);
            }

            connection = new IoControllerConnection(cli.Client);
          }
          catch (System.Net.Sockets.SocketException e)
          {
            Log.DebugFormat("Connection failed: " + e.Message);
            cli.Dispose();
            SendModuleInfo(btAddress, ModuleInfoEventArgs.ModuleAction.ConnectError);
          }

          if (connection != null)
          {
            HandlePossibleBootloaderConnection(connection, btAddress);
          }                                                     
        }
      }
      catch (Exception e)
      {
        Log.Error("Unhandled exception", e);
      }
    }

    /// <summary>
    /// Reuses DoConnect directly, so neither the MAC filter nor the TargetHosts time lock applies;
    /// the cast throws InvalidCastException for any other address type.
    /// </summary>
    protected override void InternalConnectToModule(ModuleAddress moduleAddress)
    {
      var btAddress = (BluetoothAddress) moduleAddress;
      ThreadPool.QueueUserWorkItem(DoConnect, btAddress);
    }

    protected override bool ShouldUseStagedHybridFlashing()
    {
      return true;
    }

    internal override string GetDefaultAccDeviceKey()
    {
      return DeviceVersionStringFactory.DevicekeyAccBt;
    }

    /// <summary>
    /// Reads as null while filtering is disabled. Setting null disables the filter, and any list
    /// becomes the entries and enables it; the setter runs inside the driver logging context.
    /// </summary>
    public List<string> MacFilter
    {
      get { return _macFilter.Enabled ? _macFilter.Entries : null; }
      set
      {
        using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
        {
          _macFilter.Clear();
          if (value == null)
          {
            _macFilter.Enabled = false;
          }
          else
          {
            _macFilter.Entries = value;
            _macFilter.Enabled = true;
          }
        }
      }
    }

    /// <summary>
    /// Read only when a connect succeeds, so a change affects later time locks, not ones already
    /// stored in TargetHosts.
    /// </summary>
    public uint ConnectInterval
    {
      get { return _connectInterval; }
      set
      {
        Log.Debug($"ConnectInterval set to {value} seconds");
        _connectInterval = value;
      }
    }
  }
}
