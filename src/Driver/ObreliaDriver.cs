using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.CrashRemote.Firmware;
using OBRELIA.Obdario.CrashRemote.V6;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Util;
using OBRELIA.Obdario.NetManager.Driver.Impl;
using System.Text;


namespace OBRELIA.Obdario.NetManager.Driver {
  /// <summary>
  /// Base class for all driver implementations.
  /// 
  /// A driver provides all means to connect to modules in a physical layer. Derived 
  /// base classes just minimally vary. 
  /// </summary>
  public abstract class ObreliaDriver : IDisposable {
    private readonly bool _fetchAccInfo;
    private readonly bool _performAccConfig;
    private readonly bool _reusedConnection;
    /// <summary>
    /// Holds one event per connection that is being handled. Stop sets all of them so that threads
    /// blocked in WaitOne are released. The list is locked because handler threads add and remove
    /// entries while Stop iterates.
    /// </summary>
    private readonly List<AutoResetEvent> _waitingConnectionEvents = new List<AutoResetEvent >();
    private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="name">Name of the driver instance.</param>
    /// <param name="mekmId">ID of the mekm running this driver.</param>
    /// <param name="reusedConnection">Connection is disconnected after the event, if this is false.</param>
    /// <param name="fetchAccInfo">Whether to read acc info.</param>
    /// <param name="performAccConfig">Whether to configure acc.</param>
    protected ObreliaDriver(string name, Guid mekmId, bool reusedConnection, bool fetchAccInfo, bool performAccConfig) {
      MekmName = name;
      MekmId = mekmId;
      _reusedConnection = reusedConnection;
      _fetchAccInfo = fetchAccInfo;
      _performAccConfig = performAccConfig;
      Log.DebugFormat("Creating driver {0} / {1}, v{2}", MekmName, MekmId,
        FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
      LogSystemInfo();
      // Registration happens at construction and is undone only in Dispose.
      DriverAggregation.Instance.RegisterDriver(this);
    }

    /// <summary>
    /// Starts accepting or establishing connections in the physical layer.
    /// </summary>
    protected abstract void InternalStart();

    /// <summary>
    /// Stops accepting or establishing connections in the physical layer.
    /// </summary>
    protected abstract void InternalStop();

    /// <summary>
    /// Starts the attempt to make a connection to the given module in the physical layer.
    /// </summary>
    /// <param name="moduleAddress">Extended module address representing the module the driver should connect to.</param>
    protected abstract void InternalConnectToModule(ModuleAddress moduleAddress);

    /// <summary>
    /// Whether connections of this driver should use staged hybrid flashing.
    /// </summary>
    protected abstract bool ShouldUseStagedHybridFlashing();

    /// <summary>
    /// Name of the driver instance.
    /// </summary>
    public string MekmName { get; set; }

    /// <summary>
    /// ID of the mekm running this driver.
    /// </summary>
    public Guid MekmId { get; }

    /// <summary>
    /// String that can be looked up in the log stack context.
    /// </summary>
    protected string DriverNdc => MekmName;

    /// <summary>
    /// Indicates whether the driver is accepting incoming connections.
    /// </summary>
    public bool IsStarted { get; private set; }

    /// <inheritdoc/>
    public virtual void Dispose() {
      Log.Info("API Dispose()");
      GC.SuppressFinalize(this);
      // Stop runs before unregistering, so waiting connections are released and DriverStopped
      // fires while the driver is still registered.
      Stop();
      DriverAggregation.Instance.UnregisterDriver(this);
      Log.Info("API Dispose() End");
    }

    /// <summary>
    /// Event triggered after Start() is called.
    /// 
    /// This event causes the NetManager to make all drivers available in the selection for use. 
    /// 
    /// After Stop() is called, the driver is made unavailable to NetManager via DriverStopped event.
    /// </summary>
    internal event EventHandler DriverStarted;

    /// <summary>
    /// Event triggered at the end of Stop().
    /// 
    /// This event causes the NetManager to make the driver unavailable for connections. 
    /// It is triggered after InternalStop() returns. 
    /// 
    /// A call to Start() will restart the driver.
    /// </summary>
    internal event EventHandler DriverStopped;

    #region NETMANAGER_API

    /// <summary>
    /// Event triggered when a connection to a module is established.
    /// </summary>
    public virtual event EventHandler<ConnectionReadyEventArgs> ConnectionReady;

    /// <summary>
    /// Event providing information about error conditions.
    /// </summary>
    public event EventHandler<DriverErrorEventArgs> Error;

    /// <summary>
    /// Checks if any event handlers have been bound to the Error event,
    /// and fires the event, if so. This is the preferred method to trigger
    /// the event, as it avoids extra allocations and event invocation
    /// costs if no event handler has been set.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected void TriggerError(DriverErrorEventArgs e) {
      Error?.Invoke(this, e);
    }

    /// <summary>
    /// Event providing updates about the status of a module the driver is trying to connect to.
    /// </summary>
    public event EventHandler<ModuleInfoEventArgs> ModuleInfo;

    /// <summary>
    /// Checks if any event handlers have been bound to the ModuleInfo event,
    /// and fires the event, if so. This is the preferred method to trigger
    /// the event, as it avoids extra allocations and event invocation
    /// costs if no event handler has been set.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected virtual void TriggerModuleInfo(ModuleInfoEventArgs e) {
      Log.DebugFormat("ModuleInfo {0} {1}", e.CurrentAction, e.ModuleAddress);
      // The handler is copied first so that a concurrent unsubscribe cannot null it between the
      // check and the call.
      var handler = ModuleInfo;
      if (handler != null) {
        // A handler may move NextConnectTry. Only a changed value is forwarded to
        // ScheduleNextConnectTry.
        var oldNextConnectTry = e.NextConnectTry;
        handler(this, e);
        if (oldNextConnectTry != e.NextConnectTry) {
          Log.InfoFormat("API override next scheduled connect time. Old {0} New {1}", oldNextConnectTry, e.NextConnectTry);
          ScheduleNextConnectTry(e.ModuleAddress, e.NextConnectTry);
        }
      }
    }
    #endregion

    private static void LogSystemInfo() {
      int maxWorkerThreads, maxCompletionPortThreads;
      ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);
      Log.InfoFormat("ThreadPool MaxThreads {0} worker threads, {1} completion port threads", maxWorkerThreads, 
      maxCompletionPortThreads);
    }

    /// <summary>
    /// Starts the driver to be selectable in NetManager.
    /// </summary>
    public void Start() {
      Log.Info("API Start");
      // The flag is set before InternalStart runs. If InternalStart throws, the flag is reset and
      // DriverStarted is not raised.
      IsStarted = true;
      try {
        InternalStart();
      } catch (Exception) {
        IsStarted = false;
        throw;
      }
      DriverStarted?.Invoke(this, null);
    }

    /// <summary>
    /// Stops the driver to be unselectable in NetManager.
    /// </summary>
    public void Stop() {
      using (ThreadContext.Stacks["Driver"].Push(DriverNdc)) {
        Log.Info("API Stop");
      }

      // The flag is cleared before the waiters are released. Waiters are released before
      // InternalStop runs.
      IsStarted = false;
      Log.Debug("Abort all waiting connections");
      lock (_waitingConnectionEvents) {
        foreach (var connectionEvent in _waitingConnectionEvents) {
          connectionEvent.Set();
        }
      }

      Log.Debug("All waiting connections aborted");
      InternalStop();
      Log.Debug("Invoking DriverStopped event");
      DriverStopped?.Invoke(this, null);
    }

    /// <summary>
    /// Starts the attempt to make a connection to the module.
    /// </summary>
    /// <param name="moduleAddress">Extended module address representing the module the driver should connect to.</param>
    public virtual void ConnectToModule(ModuleAddress moduleAddress) {
      // Checked before ToString is pushed onto the module log context.
      if (moduleAddress == null) {
        throw new ArgumentNullException();
      }

      using (ThreadContext.Stacks["Driver"].Push(DriverNdc)) {
        using (ThreadContext.Stacks["Module"].Push(moduleAddress.ToString())) {
          Log.Info("API ConnectToModule");
          InternalConnectToModule(moduleAddress);
        }
      }
    }
    
    #region CONNECTION_HANDLING

    /// <summary>
    /// Handles any necessary exchanges or configuration after a hybrid connection 
    /// to a module has been made.
    /// </summary>
    /// <param name="connection">An already connected HybridConnection.</param>
    /// <param name="remoteAddress">Module address. Server for a device-initiated connection, client otherwise.</param>
    protected virtual void HandleConnection(IoControllerConnection connection, ModuleAddress remoteAddress) {
      // Every path ends the connection. The connection is disposed unless it is reused, and
      // ConnectionEnded is called exactly once. Early returns do this themselves, and the normal
      // and exception paths do it after the finally. The lost-module event is registered first so
      // that Stop can release the wait below.
      using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
      using (ThreadContext.Stacks["Module"].Push(remoteAddress.ToString())) {
      
        var moduleLostEvent = new AutoResetEvent(false);
        lock (_waitingConnectionEvents) {
          _waitingConnectionEvents.Add(moduleLostEvent);
        }

        try {
          Log.Info("Starting module connection");

          var earlyMekmMasterEntry = default(MekmMasterEntry);
          var earlyMekmMasterAvailable = false;
          TriggerModuleInfo(new ModuleInfoEventArgs(remoteAddress, ModuleInfoEventArgs.ModuleAction.ObdaRioHandshake,
            DateTime.Now));
          try {
            // Clears any stale input so that it is not read as the reply to the init.
            connection.Stream.ClearInBuffer();
            // if we don't init first, the module won't answer with a HyCrcOkay for some unknown reasons.
            connection.ObdarioInit();
            earlyMekmMasterEntry = connection.ReadMekmMaster();
            earlyMekmMasterAvailable = true;
          } catch (ObdarioIOException e) {
            Log.Info("Error initializing connection", e);
            TriggerModuleInfo(new ModuleInfoEventArgs(remoteAddress, ModuleInfoEventArgs.ModuleAction.ObdaRioError,
              DateTime.Now));
          }

          // Without the MEKM master entry, the connection ends before any listener sees it.
          if (!earlyMekmMasterAvailable) {
            // no detach response with initial data received
            if (!_reusedConnection) {
              connection.Dispose();
            }
            ConnectionEnded(remoteAddress);
            return;
          }

          // Sets the event that the unsupported-hybrid path waits on.
          connection.ModuleLost +=
            delegate { moduleLostEvent.Set(); };

          // Release driver thread on connection time-out
          connection.AutoHoldMode = HoldMode.ToNextDetachResponse;

          if (!IsHybridSupported(connection)) {
            TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR,
              DriverErrorEventArgs.DriverErrorType.HybridTypeNotSupported, connection.ReadableVersion));
            Log.Info("Waiting until module is disconnected...");
            // Returns only when the module is lost or Stop releases all waiters.
            moduleLostEvent.WaitOne();
            Log.Info("Module disconnected.");
            if (!_reusedConnection) {
              connection.Dispose();
            }
            ConnectionEnded(remoteAddress);
            return;
          }

          var isCellularModuleObj = connection.GetAttribute(ConnectionAttribute.IsCellularModule);
          // A missing attribute counts as not cellular.
          var isCellularModule = isCellularModuleObj != null && (bool) isCellularModuleObj;

          var connectionReadyEventArgs = new ConnectionReadyEventArgs
          {
            RemoteAddress = remoteAddress,
            MekmMasterEntry = earlyMekmMasterEntry,
            ExtendedStatus = connection.GetExtendedModuleStatus(),
            SmartLockSerialNumber = connection.Capabilities.SupportsSmartLockSerialNumber()
              ? (uint?) connection.SmartLockReadSerialNumber()
              : null,
            ModuleSupportsGpsLog = isCellularModule,
          };

          // this may take some while since there is a database access.
          Log.Debug("Fetching module name from MEKM");
          connectionReadyEventArgs.MekmModuleName =
            NetManager.DataProvider?.GetModuleName(connection.ModuleAddress, earlyMekmMasterEntry.MekmDbId);
          Log.Debug("MEKM returned module name: " + connectionReadyEventArgs.MekmModuleName);
          
          Log.Debug("Fetching status icons fom MEKM");
          connectionReadyEventArgs.MekmStatusIcons =
            NetManager.DataProvider?.GetModuleStatusIcons(connection.ModuleAddress, earlyMekmMasterEntry.MekmDbId);
          Log.Debug("MEKM returned status icons");

          var hasLog = connectionReadyEventArgs.ExtendedStatus.ModuleStatus.IsLoggedOn;
          var isCrash = connectionReadyEventArgs.ExtendedStatus.ModuleStatus.IsCrash;
          if (hasLog || isCrash) {
            // The log is read only when the module is logged on or reports a crash. The crash
            // entry is searched for only in the crash case.
            var statusInfo = LogStatusReader.ReadStatus(connection, isCrash);
            connectionReadyEventArgs.DriverTransponder = statusInfo.DriverOrCrashCulpritTransponder;
            connectionReadyEventArgs.DriverPersonName = statusInfo.DriverOrCrashCulpritName;
            connectionReadyEventArgs.CrashLogPos = statusInfo.CrashLogPos;
            connectionReadyEventArgs.CrashLogTime = statusInfo.CrashLogTime;
            connectionReadyEventArgs.IsCrashActive = statusInfo.IsActiveCrash;
          }

          // Set only when the status command is rejected as unsupported. In that case the V6 info
          // query below is skipped too.
          bool flashStatusCommandUnsupported = false;
          if (_fetchAccInfo && !connection.Capabilities.IsSmartLock()) {
            try {
              StagedHybridFlashStatus flashStatus = connection.GetStagedHybridFlashStatus();
              connectionReadyEventArgs.FlashedSuccessfully =
                flashStatus.StatusCode == HybFwStatusCode.STATUS_CODE_SET_FINISHED;
              if (connectionReadyEventArgs.FlashedSuccessfully ||
                  flashStatus.StatusCode == HybFwStatusCode.STATUS_CODE_SET_ERROR) {
                // In this connection MEKM has been notified and the flasing status is cleared
                // on controller during power off.
                Log.Info("Connection after staged flash detected. Clearing result...");
                connection.ClearStagedHybridFlashResult();
              }
            } catch (CommandNotSupportedException) {
              Log.Info("Module does not support status of staged hybrid flash");
              flashStatusCommandUnsupported = true;
            } catch (AccNAKException) {
              Log.Warn("Module rejected request for status of staged hybrid flash");
            } catch (ResponseTimeoutException) {
              Log.Warn("Module did not send detached response with status of staged hybrid flash in time");
            }
          }

          bool nmDriverWillTerminateAfterFlash = (this is AbstractAccessPointDriver || this is BluetoothStickDriver);
          // Terminate-after-flash applies only to smart locks on access point or Bluetooth stick
          // drivers.
          bool proxyWillTerminateAfterFlash = connection.Capabilities.IsSmartLock() && nmDriverWillTerminateAfterFlash;
          // The proxy is disposed when this block ends, after the listeners and scheduling have
          // run.
          using (var connectionProxy = new ConnectionProxy(connection, this, _fetchAccInfo) {
            ShouldUseStagedHybridFlashing = ShouldUseStagedHybridFlashing(),
            TerminateAfterFlash = proxyWillTerminateAfterFlash,
          }) {
            connectionReadyEventArgs.Proxy = connectionProxy;

            if (!connection.Capabilities.IsSmartLock() && !flashStatusCommandUnsupported) {
              // We don't know if the module supports V6XX_GET_INFO. 
              // Try fetching it but with a short timeout.
              try {
                V6GetInfoResponse getInfoResponse = connection.V6GetInfo();
                connection.SetAttribute(ConnectionAttribute.V6GetInfoResponse, getInfoResponse);
                connectionReadyEventArgs.V6WifiSignature = getInfoResponse;
              } catch (ResponseTimeoutException) {
                Log.Info("Timeout fetching V6 info, probably not a V6 module");
              }
            }

            Log.InfoFormat("Handing connection over to listeners. Hybrid {0}, {1}", connection.ReadableVersion,
              connectionReadyEventArgs);

            // Listeners run synchronously and use the connection during this call.
            ConnectionReady?.Invoke(this, connectionReadyEventArgs);
            Log.Debug("Connection returned");

            try {
              ScheduleNextConnection(remoteAddress, connectionProxy);
              StartStagedFlashIfAvailable(connectionProxy);
            } catch (ModuleGoneException) {
              Log.Info("Module already gone");
            }
          }

          connection.AutoHoldMode = HoldMode.None;
        } catch (Exception e) {
          Log.Error("Unhandled exception", e);
          TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING,
            DriverErrorEventArgs.DriverErrorType.Unknown, null) {Exception = e});
        } finally {
          lock (_waitingConnectionEvents) {
            _waitingConnectionEvents.Remove(moduleLostEvent);
          }
        }

        // Repeated here so the hold mode is also reset after an exception.
        connection.AutoHoldMode = HoldMode.None;
        if (!_reusedConnection) {
          connection.Dispose();
        }

        ConnectionEnded(remoteAddress);
      }
    }

    /// <summary>
    /// Runs only when acc info is fetched or the module is a smart lock. A module that cannot
    /// report staging status is skipped.
    /// </summary>
    private void StartStagedFlashIfAvailable(ConnectionProxy proxy) {
      if (!_fetchAccInfo && !proxy.Connection.Capabilities.IsSmartLock()) {
        return;
      }

      Log.Debug("Check if there is a staged flash ready to be started");

      bool flashIsPending;
      FirmwareStartMode startMode;
      StagedHybridFlashStatus stagingStatus;
      try {
        stagingStatus = proxy.Connection.GetStagedHybridFlashStatus();
      } catch (CommandNotSupportedException) {
        Log.Debug("Skip because staging status could not be read");
        return;
      }

      var afterPowerOn = stagingStatus.ModuleState == StagedFirmwareModuleState.STAGED_FW_AFTER_POWERON;

      if (proxy.Connection.Capabilities.IsMEKHybrid()) {
        var result = proxy.Connection.V6GetFirmwareInfoMekHybrid();
        flashIsPending = result.FlashStatus == "FW-REC-READY";
        startMode = result.StartMode;
      } else {
        flashIsPending = stagingStatus.StatusCode == HybFwStatusCode.STATUS_CODE_SET_READY;
        startMode = stagingStatus.StartMode;
      }

      // A start mode of 255 is treated the same as no pending flash.
      if (!flashIsPending || (int) startMode == 255) {
        Log.Debug("No flash pending");
        return;
      }

      if (!proxy.SuccessfullyReadLogbook) {
        // Not worth trying to read the logbook again now, just wait until next connection.
        Log.Info("Skip flash because log has not been read");
        return;
      }

      if (proxy.Connection.GetModuleStatus().IsLoggedOn) {
        // No crash has been reported yet and the driver is not
        // asking if overwrite is fine.
        Log.Info("Skip flash because user is logged on");
        return;
      }

      Log.Info($"Staged firmware configured with start mode {startMode}");

      var shouldStart = false;
      // RECHSTART always starts the flash. BALD starts it only right after power-on. BATT_GETT and
      // unknown modes never start it here.
      switch (startMode) {
        case FirmwareStartMode.RECHSTART:
          // Reboot requested by controller
          shouldStart = true;
          break;
        case FirmwareStartMode.BALD:
          if (!afterPowerOn) {
            Log.Info("Skip flash because not after power on");
          } else {
            // Mechanic requested to start directly after power on
            shouldStart = true;
          }

          break;
        case FirmwareStartMode.BATT_GETT:
          // Manual start through controller mandatory, no matter how old we are
          break;
        default:
          Log.Warn($"Unsupported start mode: {startMode.ToString()}");
          break;
      }

      if (shouldStart) {
        Log.Info("Start staged hybrid flash");
        if (proxy.Connection.Capabilities.IsMEKHybrid()) {
          proxy.Connection.V6StartFirmwareUpdateMekHybrid();
        } else {
          var accepted = proxy.Connection.StartStagedHybridFlash();
          Log.Info("Start flash returned success = " + accepted);
        }
      }
    }

    /// <summary>
    /// Children may override this if the connected module needs special handling.
    /// </summary>
    protected virtual bool IsHybridSupported(HybridConnection connection) {
      return true;
    }

    /// <summary>
    /// Read commands supported by bootloader until end of TIMEOUT.
    /// </summary>
    /// <param name="connection">An already connected HybridConnection.</param>
    /// <param name="remoteAddress">Module address. Server for a device-initiated connection, client otherwise.</param>
    protected void HandlePossibleBootloaderConnection(IoControllerConnection connection, ModuleAddress remoteAddress) {
      try {
        var bootloaderType = default(BootloaderType);
        using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
        using (ThreadContext.Stacks["Module"].Push(remoteAddress.ToString())) {
          // The log context covers only detection. The handlers push their own context.
          bootloaderType = connection.DetectActivatedBootloader();
        }

        if (bootloaderType == BootloaderType.None) {
          HandleConnection(connection, remoteAddress);
        }
        else {
          HandleBootloaderConnection(connection, remoteAddress, bootloaderType);
        }
      } catch (Exception e) {
        Log.Error("Unhandled exception", e);
        TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING,
          DriverErrorEventArgs.DriverErrorType.Unknown, null) {Exception = e});
        if (!_reusedConnection) {
          connection.Dispose();
        }
        ConnectionEnded(remoteAddress);
      }
    }

    /// <summary>
    /// Handles and forwards a decoded bootloader connection to listeners.
    /// </summary>
    /// <param name="connection">An already connected HybridConnection.</param>
    /// <param name="remoteAddress">Module address. Controller address for a serial connection,
    /// server address for a device-initiated connection, client otherwise.</param>
    /// <param name="bootloaderType">Detected bootloader type.</param>
    protected void HandleBootloaderConnection(IoControllerConnection connection, ModuleAddress remoteAddress,
      BootloaderType bootloaderType) {
      using (ThreadContext.Stacks["Driver"].Push(DriverNdc))
      using (ThreadContext.Stacks["Module"].Push(remoteAddress.ToString())) {
        try {
          Log.Info("Handling connection with bootloader: " + bootloaderType.ToString());
          var handler = ConnectionReady;
          // With no listener, the bootloader connection ends at once.
          if (handler == null) {
            if (!_reusedConnection) {
              connection.Dispose();
            }
            ConnectionEnded(remoteAddress);
            return;
          }

          var isAtMega = bootloaderType.IsAtMega();

          if (isAtMega && connection.Stream.SerialPort != null) {
            // The rate is changed only when the connection runs over a serial port.
            connection.Stream.SerialPort.BaudRate = 115200; // XBoot in bootloader mode
          }

          connection.ExpectAtMegaBootloader = isAtMega;

          // Release driver thread on bootloader command timeout
          connection.AutoHoldMode = HoldMode.ToNextBootloaderResponse;

          uint? atMegaSerialNumber = null;
          if (isAtMega && bootloaderType != BootloaderType.Seh) {
            // SEH bootloader does not support fetching sernial number.
            atMegaSerialNumber = connection.AtMegaBootloaderReadSerialNumber();
          }


          bool nmDriverWillTerminateAfterFlash = (this is AbstractAccessPointDriver ||
                                                  this is
                                                    BluetoothStickDriver); // Modules without WLAN connection cannot be flashed anyway
          bool proxyWillTerminateAfterFlash =
            bootloaderType.IsSmartLock() &&
            nmDriverWillTerminateAfterFlash; // Lock can reactivate radio connection if needed
          using (var connectionProxy = new ConnectionProxy(connection, this, _fetchAccInfo) {
            DetectedBootloaderType = bootloaderType,
            ShouldUseStagedHybridFlashing = ShouldUseStagedHybridFlashing(),
            TerminateAfterFlash = proxyWillTerminateAfterFlash,
          }) {
            var connectionReadyEventArgs = new ConnectionReadyEventArgs {
              Proxy = connectionProxy,
              RemoteAddress = remoteAddress,
              IsBootloaderActive = true,
              DetectedBootloader = bootloaderType,
              SmartLockSerialNumber = atMegaSerialNumber
            };

            Log.InfoFormat("Handing bootloader connection over to MEKM. {0}", connectionReadyEventArgs);
            handler(this, connectionReadyEventArgs);
            Log.Debug("MEKM returned bootloader connection");

            // Runs inside the try, so a failure here is reported as a warning and the connection
            // is still ended.
            ScheduleNextConnection(remoteAddress, connectionProxy);
          }
        } catch (Exception e) {
          Log.Error("Unhandled exception", e);
          TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING,
            DriverErrorEventArgs.DriverErrorType.Unknown, null) {Exception = e});
        }

        connection.AutoHoldMode = HoldMode.None;
        if (!_reusedConnection) {
          connection.Dispose();
        }
        ConnectionEnded(remoteAddress);
      }
    }

    private void ScheduleNextConnection(ModuleAddress remoteAddress, ConnectionProxy proxy) {
      // AccConnectInterval counts in 10 ms steps. For example, 500 gives 5000 ms, so the next
      // connection is due 5 s from now. This time is used only when the driver does not send the
      // acc config.
      var connectTime = DateTime.Now.AddMilliseconds(proxy.AccConnectInterval * 10u);
      if (_performAccConfig) {
        if (_performAccConfig && this is Ap3201Driver && (proxy.AccMode & AccMode.ConnectableAndVisible) != 0) {
          Log.Warn("Workaround active: Active modules forced to not visible");
          // Clears the visibility bits before the config is sent, so an Ap3201 driver never sends
          // a visible mode.
          proxy.AccMode &= ~AccMode.ConnectableAndVisible;
        }
        proxy.SendAccConfig();
      } else {
        // Driver does not control connection timing, but driver may have wanted us to report a next connection attempt anyway.
        ScheduleNextConnectTry(remoteAddress, connectTime);
      }
    }

    /// <summary>
    /// Gets called when the connection event handler returned and the connection is terminated.
    ///
    /// Allows the driver to clean its connection-specific state.
    /// </summary>
    /// <param name="remoteAddress">Module address. Server for a device-initiated connection, client otherwise.</param>
    protected virtual void ConnectionEnded(ModuleAddress remoteAddress) {
    }

    /// <summary>
    /// Socket driver may override this if the connected module issues connection attempts at its own pace.
    /// </summary>
    /// <param name="remoteAddress">Server address of the module</param>
    /// <param name="nextTry">The time the module suggest to try the next connection attempt</param>
    protected virtual void ScheduleNextConnectTry(ModuleAddress remoteAddress, DateTime nextTry) {
    }


    #endregion

    #region PORT_PASSWORD

    /// <summary>
    /// Checks if module is waiting for port password or sends port
    /// password if available.
    /// </summary>
    protected void HandleMatchPortPassword(IoControllerConnection connection, WlanAddress moduleAddress, string portPassword) {
      // Waits up to 250 ms for a "Password" prompt. A prompt with no password configured throws
      // SocketPasswordRequiredException. No prompt and no password returns silently. A configured
      // password is always sent, even without a prompt.
      var hasPortPasswordSet = !String.IsNullOrEmpty(portPassword);

      bool isAskingForPassword;
      try {
        connection.Stream.WaitFor("Password", 250, null);
        isAskingForPassword = true;
      } catch (ResponseTimeoutException) {
        isAskingForPassword = false;
      }

      if (!hasPortPasswordSet) {
        if (isAskingForPassword) {
          TriggerModuleInfo(new ModuleInfoEventArgs(moduleAddress, ModuleInfoEventArgs.ModuleAction.PasswordRequired,
            DateTime.Now));
          throw new SocketPasswordRequiredException();
        }

        return;
      }
      
      Log.Debug("Sending port password");

      if (!isAskingForPassword) {
        // Provide feedback that no password is configured
        TriggerModuleInfo(new ModuleInfoEventArgs(moduleAddress, ModuleInfoEventArgs.ModuleAction.NoPasswordConfigured,
          DateTime.Now));
      }

      connection.Stream.WriteString(portPassword + "\r\n");

      var oldTimeout = connection.Stream.ReadTimeout;
      // Gives the module up to 500 ms to reject the password. A read timeout counts as acceptance.
      connection.Stream.ReadTimeout = 500;
      try {
        var buffer = new byte[32];
        var read = 0;
        try {
          read = connection.Stream.Read(buffer, 0, 32);
        } catch (ResponseTimeoutException) {
          // Everything fine!
        }

        // Only text that arrives in a single read of up to 32 bytes is checked for the rejection
        // message.
        if (read > 0 && Encoding.ASCII.GetString(buffer, 0, read).Contains("Incorrect password.")) {
          Log.Info("Module reports incorrect password");
          NotifyPasswordWrong(moduleAddress);
        }

        Log.Debug("Connection not closed, password probably accepted");
        connection.Stream.ReadTimeout = oldTimeout;
      } catch (ConnectionClosedException e) {
        // A connection closed right after sending the password counts as a wrong password.
        NotifyPasswordWrong(moduleAddress, e);
      }
    }

    /// <summary>
    /// Always throws after raising PasswordWrong. Callers never continue past it.
    /// </summary>
    private void NotifyPasswordWrong(WlanAddress moduleAddress, ConnectionClosedException e = null) {
      Log.Info("Password wrong");
      TriggerModuleInfo(new ModuleInfoEventArgs(moduleAddress, ModuleInfoEventArgs.ModuleAction.PasswordWrong,
        DateTime.Now));
      throw new SocketPasswordWrongException(e);
    }

    #endregion
    /// <summary>
    /// Returns null by default. Derived drivers may supply a key.
    /// </summary>
    internal virtual string GetDefaultAccDeviceKey() {
      return null;
    }
  }
}
