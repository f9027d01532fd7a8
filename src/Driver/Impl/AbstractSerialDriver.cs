/*
 * Opens a serial link to one controller and cycles through the serial settings that the hybrid
 * type strategy supplies. InternalStart loads the settings list. Each GetConnection call applies
 * the current entry and may block until any byte arrives. It may also send a DTR reset.
 * ToggleConnectionMode moves to the next entry and skips the next wait, and GetConnection
 * re-enables the wait once it has run. The waiting loop and the reset logic share _lastDtrReset,
 * which spaces resets apart.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.NetManager.Driver.Impl.Util;
using OBRELIA.Obdario.NetManager.Util;
using OBRELIA.SerialPort;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.HybridTypeStrategy.Impl;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.HybridTypeStrategy;

namespace OBRELIA.Obdario.NetManager.Driver.Impl {
  /// <summary>
  /// Base class for serial port based driver.
  /// </summary>
  public abstract class AbstractSerialDriver : OneToOneDriver {
    /// <summary>
    /// Both intervals are in seconds and are measured from _lastDtrReset.
    /// </summary>
    private const int DtrIntervalWaitingForAnything = 60;
    private const int DtrIntervalProbeParams = 15;
    
    private List<SerialConfig> _serialConfigs;
    private int _nextConfig;
    private DateTime _lastDtrReset;
    /// <summary>
    /// InternalStart reads the serial settings from this strategy only once, so a replacement
    /// assigned later changes probing and reset behaviour but not the settings list.
    /// </summary>
    public HybridTypeStrategy.HybridTypeStrategy HybridTypeStrategy = new GalnetorStrategy();
    private bool _waitForAnyChar = true;

    private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    protected AbstractSerialDriver(string mekmName, Guid mekmId, string portName) : base(mekmName, mekmId,
      new SerialAddress(portName)) {
    }

    protected override void InternalStart() {
      // This must run before GetConnection, because GetCurrentConfig indexes this list.
      _serialConfigs = HybridTypeStrategy.GetSerialConfig();
      base.InternalStart();
    }

    private void WaitForAnyChar(IoControllerConnection conn) {
      Log.Info("Waiting for echo from a connected module");
      _lastDtrReset = DateTime.Now;
      // The loop ends only when a read returns without timing out or the driver is stopped, so a
      // silent port keeps being probed.
      while (IsStarted) {
        // Request next packet probe 
        var message = HybridTypeStrategy.GetNextProbePacket();
        conn.Stream.Write(message, 0, message.Length);

        // Try to read response
        var buffer = new byte[2];
        try {
          // Any reply counts as an echo, whatever its content, and the leftover bytes are
          // discarded.
          conn.Stream.Read(buffer, 0, buffer.Length);
          Log.Info("Received something");
          conn.Stream.ClearInBuffer(); // strip extra info if any
          break;
        } catch (ResponseTimeoutException) {
        }

        // With the 60-second interval, a silent port gets at most one unselect attempt per minute.
        if (HybridTypeStrategy.UsesPeriodicDtrReset && DateTime.Now > _lastDtrReset.AddSeconds(DtrIntervalWaitingForAnything)) {
          // Try resetting an IO board in programming mode
          Log.Info("Sending long DTR reset in case of a connected IO board in programming mode");
          try {
            conn.UnselectController();
            Log.Info("Success: IO board left selection mode.");
          } catch (ResponseTimeoutException) {
            // We wanted to unselect anything anyway.
          }

          _lastDtrReset = DateTime.Now;
        }
      }
    }

    protected override void ToggleConnectionMode() {
      if (_serialConfigs.Count > 1) {
        Log.Debug("Try next port config");
        // With three settings the index runs 0, 1, 2, 0.
        _nextConfig = (_nextConfig + 1) % _serialConfigs.Count;
        // This is skipped when there is only one setting, so a single-setting port waits for an
        // echo on every connect.
        _waitForAnyChar = false; // Do not wait twice
      }
    }

    protected override bool IsBootloaderConnectionMode() {
      SerialConfig config = GetCurrentConfig();
      return HybridTypeStrategy.CheckForBootloaderAtThisConfig(config);
    }

    private SerialConfig GetCurrentConfig() {
      return _serialConfigs[_nextConfig];
    }

    protected override IoControllerConnection GetConnection() {
      SerialPortBase serialPort;
      try {
        serialPort = GetSerialPortImpl();
      } catch (Exception) {
        TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.FAILURE,
          DriverErrorEventArgs.DriverErrorType.BindingFailed, null));
        // The exception is rethrown after raising the error event, so the caller still sees the
        // failure.
        throw;
      }

      ApplyCurrentPortConfig(serialPort);
      IoControllerConnection conn = new IoControllerConnection(serialPort) {
        Stream = {ReadTimeout = 250}
      };

      HybridTypeStrategy.ConfigureConnection(conn);

      if (_waitForAnyChar) {
        WaitForAnyChar(conn);
        // The timer restarts once the echo arrives, so the 15-second check below counts from that
        // moment.
        _lastDtrReset = DateTime.Now;
      }

      // This runs only on setting 0, so the hard reset happens at most once per full pass through
      // the settings, and only after 15 seconds without a reset.
      if (HybridTypeStrategy.UsesPeriodicDtrReset && _nextConfig == 0 &&
          DateTime.Now > _lastDtrReset.AddSeconds(DtrIntervalProbeParams)) {
        // Probing for port params has not been successful for some time.
        // Trying hard reset in case there is an IO controller which has been localized incorrectly.
        DtrResetController(conn);
      }

      // The next call waits again unless ToggleConnectionMode clears this first.
      _waitForAnyChar = true;
      return conn;
    }

    protected override bool IsHybridSupported(HybridConnection connection) {
      return HybridTypeStrategy.SupportsHybrid(connection.HybridType, connection.HybridVersion);
    }

    private void DtrResetController(IoControllerConnection conn) {
      _lastDtrReset = DateTime.Now;
      // Try resetting an unselected (but connected) controller.
      Log.Debug("Sending short DTR reset in case of a connected controller in bootloader mode");

      // Can't send a reset directly because controller might reply our handshake before init takes place
      conn.Stream.ClearInBuffer();
      conn.DtrReset();
      // Controller will send magic token
      var buffer = new byte[32];
      try {
        // Any data after the pulse is taken as the controller starting up. The code then sleeps 5
        // seconds and discards input before continuing.
        if (conn.Stream.Read(buffer, 0, 32) > 0) {
          Log.Info("Received data after reset, waiting for controller init");
          Thread.Sleep(5000); // Let controller initialize
          conn.Stream.ClearInBuffer();
        }
      } catch (ResponseTimeoutException) {
      }
    }

    private void ApplyCurrentPortConfig(SerialPortBase serialPort) {
      SerialConfig config = GetCurrentConfig();
      Log.InfoFormat("Opening serial port @ {0},8N{1}", config.Baudrate, config.StopBits);
      try {
        serialPort.BaudRate = config.Baudrate;
        serialPort.DataBits = 8;
        serialPort.StopBits = config.StopBits;
      } catch (Exception e) {
        // The port is released here because the caller never receives it when the settings fail.
        serialPort.Dispose();
        throw new InvalidOperationException("Failed to set config (error " + e.Message + ")");
      }
    }

    /// <summary>
    /// Any exception thrown here is reported as BindingFailed by GetConnection and then rethrown.
    /// </summary>
    protected abstract SerialPortBase GetSerialPortImpl();
  }
}
