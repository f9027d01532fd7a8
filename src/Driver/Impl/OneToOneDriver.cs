/*
 * Base for drivers that talk to exactly one module over a single link, with one background poll
 * thread per start. The thread repeatedly asks the subclass for a connection and probes it with a
 * single-try module-address query. A connection that answers is passed to HandleConnection.
 * Failures are sorted by exception type into a fatal binding error, a response-timeout path that
 * may detect a bootloader, or a retry after ToggleConnectionMode. InternalStop waits for the loop
 * to see IsStarted turn false, and the thread disposes its last connection on the way out.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Driver.Impl
{

    public abstract class OneToOneDriver : ObreliaDriver
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The one address passed with every handled connection. Connecting to any other address is
        /// not supported.
        /// </summary>
        private readonly ModuleAddress _remoteAddress;

        private Thread _thread;

        private IoControllerConnection _connection;

        internal OneToOneDriver(string name, Guid mekmId, ModuleAddress remoteAddress)
            : base(name, mekmId, true, false, false)
        {
            _remoteAddress = remoteAddress;
        }

        protected override void InternalStart()
        {
            _thread = new Thread(PollThread);
            _thread.Start();
        }

        protected override void InternalStop()
        {
            if (_connection != null)
            {
                // Applied to the connection the poll thread is currently using, before waiting for
                // that thread to end.
                _connection.AutoHoldMode = HoldMode.Hold;
            }

            if (_thread != null)
            {
                log.Debug("Waiting for poll thread to finish");
                // Blocks until PollThread returns. The thread checks IsStarted once per pass and
                // after GetConnection, so this waits for the pass in progress, including any
                // HandleConnection call.
                _thread.Join();
                log.Debug("Poll thread finished");
                _thread = null;
            }
        }

        protected override void InternalConnectToModule(ModuleAddress moduleAddress)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Called after failed connection attempts so a subclass can change how it connects before
        /// the next try.
        /// </summary>
        protected abstract void ToggleConnectionMode();

        protected abstract IoControllerConnection GetConnection();

        /// <summary>
        /// Subclasses return true when a response timeout should trigger a bootloader check.
        /// </summary>
        protected virtual bool IsBootloaderConnectionMode()
        {
            return false;
        }

        protected void PollThread()
        {
            try
            {
                while (IsStarted)
                {
                    try
                    {
                        log.Debug("Trying to start a connection");
                        _connection = GetConnection();

                        // Stop may have been requested while GetConnection was blocking. Checking
                        // again avoids probing a link that is no longer wanted.
                        if (!IsStarted)
                        {
                            break;
                        }
                        
                        // Saved so the finally restores the caller's retry count even when the
                        // probe throws.
                        int previousMaxCommandTries = _connection.MaxCommandTries;
                        _connection.MaxCommandTries = 1;        // Use only a single try to check, a timeout for Get Module Address is really expected sometimes

                        try
                        {
                            // Stale input is discarded so the probe reads only the reply to this
                            // query.
                            _connection.Stream.ClearInBuffer();
                            _connection.GetModuleAddress();
                        }
                        finally
                        {
                            _connection.MaxCommandTries = previousMaxCommandTries;        
                        }
                    }
                    catch (InvalidOperationException e)
                    {
                        log.Warn("InvalidOperation", e);
                        // port does not exist or is in use - report error and exit the driver
                        TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.FAILURE, DriverErrorEventArgs.DriverErrorType.BindingFailed));
                        // Leaves the loop for good. The finally below still disposes the
                        // connection.
                        break;
                    }
                    catch (ResponseTimeoutException e)
                    {
                        HandleResponseTimeout(e);
                        // Retries from the top of the loop. Whether the mode changes is decided in
                        // HandleResponseTimeout.
                        continue;
                    }
                    catch (Exception e)
                    {
                        log.Warn("Error starting connection", e);
                        ToggleConnectionMode();
                        continue;
                    }

                    // Reached only after the probe succeeded. When this returns, the loop requests
                    // a fresh connection.
                    HandleConnection(_connection, _remoteAddress);
                }
            }
            catch (Exception e)
            {
                log.Error("Unhandled exception", e);
                // Any exception that escapes the per-attempt handlers, including one from
                // HandleConnection, ends the thread with an Internal failure that carries its
                // message.
                TriggerError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.FAILURE, DriverErrorEventArgs.DriverErrorType.Internal, e.Message));
            }
            finally
            {
                DisposeConnection();
            }
        }

        private void HandleResponseTimeout(ResponseTimeoutException e)
        {
            // Bytes in the timeout buffer (a reply that was not understood) or an expected
            // bootloader mean something answered. An empty buffer means silence, which is only
            // logged, and the loop retries in the same mode.
            if ((e.Buffer != null && e.Buffer.Length != 0) || (_connection != null && _connection.ExpectAtMegaBootloader))
            {
                log.Info("Invalid or no response from module");

                BootloaderType activatedBootloader = BootloaderType.None;
                // Detection runs only in bootloader mode. Otherwise activatedBootloader stays None
                // and the mode is toggled.
                if (IsBootloaderConnectionMode() && _connection != null)
                {
                    log.Debug("Checking for hybrid bootloader");
                    activatedBootloader = _connection.DetectActivatedBootloader();
                }

                if (activatedBootloader != BootloaderType.None)
                {
                    HandleBootloaderConnection(_connection, _remoteAddress, activatedBootloader);
                }
                else
                {
                    ToggleConnectionMode();
                }
            }
            else
            {
                log.Info("No response from module");
            }
        }

        private void DisposeConnection()
        {
            if (_connection != null)
            {
                log.Debug("Disposing stream");
                try
                {
                    _connection.Dispose();
                    // Cleared only when Dispose succeeds. A failing Dispose is logged and the
                    // reference is kept.
                    _connection = null;
                }
                catch (Exception e)
                {
                    log.Info("Exception during dispose: ", e);
                }
            }
        }

        /// <summary>
        /// Returns false for every one-to-one driver.
        /// </summary>
        protected override bool ShouldUseStagedHybridFlashing()
        {
            // one-to-one driver
            return false;
        }
    }
}
