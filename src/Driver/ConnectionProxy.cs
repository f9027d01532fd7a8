using System;
using System.IO;
using System.Reflection;
using System.Net.NetworkInformation;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Orders;
using OBRELIA.Obdario.NetManager.Util;
using MekmDataSetDa;
using OBRELIA.Obdario.Hybrid.Firmware;
using OBRELIA.Obdario.CrashRemote.V6;


namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// Represents a proxy for a connection to a Crash Remote capable module/master.
    /// </summary>
    public class ConnectionProxy : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Orders.Order _currentOrder;
        private readonly ObreliaDriver _driver;
        private readonly bool _fetchAccVersion;
        private readonly FirmwareBundle _firmwareBundle = new FirmwareBundle();

        /// <summary>
        /// Invoked when an <see cref="Orders.Order"/> made progress.
        /// </summary>
        public event EventHandler<OrderProgressEventArgs> OrderProgress;

        /// <summary>
        /// Invoked when the driver noticed an error.
        /// </summary>
        public event EventHandler<DriverErrorEventArgs> Error;

        public event EventHandler ModuleLost;

        public void LoadFirmwareF(Stream firmware)
        {
            _firmwareBundle.LoadFirmwareF(firmware);
        }

        public void LoadFirmwareDNew(Stream firmware)
        {
            _firmwareBundle.LoadFirmwareDNew(firmware);
        }

        public void LoadFirmwareDOld(Stream firmware)
        {
            _firmwareBundle.LoadFirmwareDOld(firmware);
        }

        public void LoadFirmwareSmartLockV1(Stream firmware)
        {
            _firmwareBundle.LoadFirmwareSmartLockV1(firmware);
        }

        public void LoadFirmwareAtMega1284(Stream firmware)
        {
            _firmwareBundle.LoadFirmwareAtMega1284(firmware);
        }

        public bool SuccessfullyReadLogbook { get; private set; }

        /// <summary>
        /// Gets the detected type of the activated bootloader.
        /// </summary>
        /// <returns>the bootloader type, or BootloaderType.None if no bootloader is active.</returns>
        internal BootloaderType DetectedBootloaderType { get; set; }

        internal bool IsBootloaderActive
        {
            get { return DetectedBootloaderType != BootloaderType.None; }
        }

        internal virtual IoControllerConnection Connection { get; }

        public bool IsConnected()
        {
            return _isConnected;
        }
        /// <summary>
        /// Starts true and is only ever cleared in this class, either on ModuleLost or when an
        /// order fails because the connection or module is lost.
        /// </summary>
        private bool _isConnected = true;

        #region Construction

        /// <summary>
        /// Leaves Connection null. Connection is virtual, so a derived class can supply its own.
        /// </summary>
        internal ConnectionProxy()
        {
        }

        internal ConnectionProxy(IoControllerConnection connection, ObreliaDriver driver, bool fetchAccVersion)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }
            Connection = connection;
            _driver = driver;
            _fetchAccVersion = fetchAccVersion;

            // These are the default ACC settings. AccConnectInterval is in milliseconds, so 3000
            // is three seconds, and 5 is the number of log entries needed to wake up.
            AccMode = AccMode.ConnectOnLogEntryNumber | AccMode.ConnectOnInterval | AccMode.Connectable;
            AccConnectConfig =
                AccConnectConfig.OnCrashActive | AccConnectConfig.OnCrashPassive | AccConnectConfig.OnPowerOn | AccConnectConfig.OnCrashReset;
            AccConnectInterval = 3000;
            AccConnectLogEntryCount = 5;

            connection.ModuleLost += connection_ModuleLost;
        }

        private void connection_ModuleLost(object sender, EventArgs e)
        {
            _isConnected = false;
            // Handlers receive null as the event args, not EventArgs.Empty.
            ModuleLost?.Invoke(this, null);
        }

        #endregion

        #region API methods

        public GetVersionResponse ReadTypeAndVersion()
        {
            Log.Debug("API ReadTypeAndVersion");
            return Connection.GetVersion();
        }

        public ModuleStatus ReadState()
        {
            Log.Debug("API ReadState");
            return Connection.GetModuleStatus();
        }

        public byte[] ReadExtendedState()
        {
            Log.Debug("API ReadExtendedState");
            return Connection.GetExtendedModuleStatus().RawData;
        }

        public CrashState ReadCrashDetail()
        {
            Log.Info("API ReadCrashDetail");
            CrashState result;
            if (Connection.Capabilities.SupportsTwoRelaisCommands())
            {
                var modulestatus = Connection.GetExtendedModuleStatus();
                // Active crash is checked first, so it wins when both bits are set.
                if ((byte) (modulestatus.CrashAndLedStatus & CrashAndLedStatus.ActiveCrash) > 0)
                    result = CrashState.ActiveCrash;
                else if ((byte) (modulestatus.CrashAndLedStatus & CrashAndLedStatus.PassiveCrash) > 0)
                    result = CrashState.PassiveCrash;
                else
                    result = CrashState.NoCrash;
            }
            else
            {
                if (Connection.GetModuleStatus().IsCrash)
                {
                    Log.Debug("Not supporting two relais commands, reading log for crash state");
                    // Assume passive crash because the readlog command resets the crash relais
                    result = CrashState.PassiveCrash;

                    Log.Warn("Detecting of active crash not implemented");
                }
                else
                {
                    result = CrashState.NoCrash;
                }
            }
            Log.InfoFormat("API ReadCrashDetail returns {0}", result);
            return result;
        }

        public long ReadTimeDiff()
        {
            Log.Info("API ReadTimeDiff");
            var result = Connection.ReadClockTimeDiff();
            Log.DebugFormat("API ReadTimeDiff returns {0}", result);
            return result;
        }

        public DateTime? ReadLatestCrashRemoteLogTime()
        {
            Log.Debug("API ReadLatestCrashRemoteLogTime");
            // With three level crash logic this log is not read, and callers get null instead of a
            // time.
            if (Connection.Capabilities.SupportsThreeLevelCrashLogic())
            {
                Log.Info("Skip reading Crash Remote log entry because three level crash logic is supported");
                return null;
            }
            DateTime? result = null;
            var entry = Connection.Cs3ReadLastLogEntry();
            if (entry != null)
            {
                result = entry.LogDate;
            }
            Log.InfoFormat("API ReadLatestCrashRemoteLogTime {0}", entry);
            return result;
        }

        public int ReadCrashRemoteLogEntryCount(DateTime sinceDate)
        {
            Log.Debug("API ReadCrashRemoteLogEntryCount");
            if (Connection.Capabilities.SupportsThreeLevelCrashLogic())
            {
                Log.Info("Skip reading Crash Remote log entry because three level crash logic is supported");
                return 0;
            }
            // The window starts one second after the module's current clock. At most 1000 entries
            // are requested, and a null response counts as zero.
            DateTime startDate = Connection.ReadClock().AddSeconds(1);
            var result = Connection.Cs3ReadLogEntries(startDate, sinceDate, 1000)?.Remaining ?? 0;
            Log.DebugFormat("API ReadCrashRemoteLogEntryCount returns {0}", result);
            return result;
        }

        public HybridLogEntry ReadLatestHybridLogEntry(bool crashRemote)
        {
            Log.Debug("API ReadLatestHybridLogEntry");
            var memoryPartition = Connection.ReadMemoryPartiton();
            if (!memoryPartition.LogPointerValid)
                return null;

            var lastLogPos = memoryPartition.NewestLogEntryPos;
            var lastLogEntry = Connection.Capabilities.UsesLargeMemory()
                 ? Connection.ReadLogEntryFromFlash(lastLogPos, readClockBeforeIfNeeded: true)
                 : Connection.ReadLogEntryFromEEProm(lastLogPos);

            // Large-memory positions are stored negated, so the sign records which memory a
            // position came from. ReadHybridLogState reverses this.
            var result = new HybridLogEntry(Connection.Capabilities.UsesLargeMemory() ? -lastLogPos : lastLogPos, lastLogEntry);

            Log.InfoFormat("API ReadLatestHybridLogEntry returns {0}", result);
            return result;
        }

        public long ReadBtr()
        {
            Log.Debug("API ReadBtr");
            return Connection.ReadBtrCount();
        }

        public long ReadEffBtr()
        {
            Log.Debug("API ReadEffBtr");
            return Connection.ReadEffBtrCount();
        }

        public HybridMemoryPartition ReadMemoryPartition()
        {
            Log.Debug("API ReadMemoryPartition");
            return new HybridMemoryPartition(Connection.ReadMemoryPartiton());
        }

        public HybridLogState ReadHybridLogState(int? lastKnownLogPos, DateTime? lastKnownLogDate, long? lastKnownLogValue)
        {
            Log.DebugFormat("API ReadHybridLogState, LastKnown = {0}, {1}, {2}", lastKnownLogPos, lastKnownLogDate, lastKnownLogValue);
            // Undoes the negation applied in ReadLatestHybridLogEntry, so a matching position
            // becomes positive again.
            if (Connection.Capabilities.UsesLargeMemory() && lastKnownLogPos.HasValue)
                lastKnownLogPos = -lastKnownLogPos;

            var memoryPartition = Connection.ReadMemoryPartiton();
            if (!memoryPartition.LogPointerValid)
                return null;

            var lowerLogBound = memoryPartition.LowerLogBound;
            var upperLogBound = memoryPartition.UpperLogBound;
            // An end marker in the upper bound slot means the log has not yet filled its whole
            // area. Otherwise every slot holds an entry.
            var endMarkerReached = Connection.Capabilities.UsesLargeMemory()
                ? Connection.ReadLogEntryFromFlash(memoryPartition.UpperLogBound, readClockBeforeIfNeeded: true).IsEndMarker()
                : Connection.ReadLogEntryFromEEProm(memoryPartition.UpperLogBound).IsEndMarker();
            int logCount;
            if (endMarkerReached)
            {
                if (Connection.Capabilities.UsesLargeMemory())
                {
                    // Large memory fills upward. With lower 0x100 and next position 0x105 there
                    // are 5 entries, and the valid range ends at the newest entry.
                    logCount = memoryPartition.OldestAndNextLogEntryPos - memoryPartition.LowerLogBound;
                    upperLogBound = memoryPartition.NewestLogEntryPos;
                }
                else
                {
                    // EEPROM fills downward from the upper bound. Upper 0x200 and newest 0x1FB
                    // give 5 entries, and the valid range starts at the newest entry.
                    logCount = memoryPartition.UpperLogBound - memoryPartition.NewestLogEntryPos;
                    lowerLogBound = memoryPartition.NewestLogEntryPos;
                }
            }
            else
            {
                // The log is full and the bounds are inclusive, so 0x100 to 0x1FF holds 256
                // entries.
                logCount = memoryPartition.UpperLogBound - memoryPartition.LowerLogBound + 1;
            }

            // Every entry counts as new unless the last known entry is found unchanged below.
            int newLogEntries = logCount;

            if (!lastKnownLogPos.HasValue)
            {
                Log.Debug("No last known log pos");
            }
            else if (lastKnownLogPos < lowerLogBound || lastKnownLogPos > upperLogBound)
            {
                Log.InfoFormat("Last known log entry at pos {0:X4} outside current log range of {1:X4}-{2:X4}",
                    lastKnownLogPos.Value, lowerLogBound, upperLogBound);
            }
            else
            {
                LogEntry lastKnownEntry = null;
                // A zero or negative position is not read, so no match is possible and all entries
                // stay new.
                if (lastKnownLogPos > 0)
                {
                    if (Connection.Capabilities.UsesLargeMemory())
                        lastKnownEntry = Connection.ReadLogEntryFromFlash(lastKnownLogPos.Value, readClockBeforeIfNeeded: true);
                    else
                        lastKnownEntry = Connection.ReadLogEntryFromEEProm(lastKnownLogPos.Value);
                }
                else
                {
                    Log.Warn("Discarding last known log entry (wrong sign)");
                }
                if (lastKnownEntry != null)
                {
                    // Date and transponder must both match to show the slot was not overwritten
                    // since it was last seen.
                    if (lastKnownEntry.MekmCompatibleDate == lastKnownLogDate
                        && lastKnownEntry.Transponder == lastKnownLogValue)
                    {
                        Log.Debug("Log entry matches");

                        if (Connection.Capabilities.UsesLargeMemory())
                        {
                            if (memoryPartition.NewestLogEntryPos >= lastKnownLogPos)
                            {
                                // No wrap: newest 0x150 after last known 0x140 gives 16 new
                                // entries.
                                newLogEntries = memoryPartition.NewestLogEntryPos - lastKnownLogPos.Value;
                            }
                            else
                            {
                                // Wrapped past the upper bound: lower 0x100, upper 0x1FF, last
                                // known 0x1F0 and newest 0x104 give 15 + 5 = 20.
                                newLogEntries = (memoryPartition.UpperLogBound - lastKnownLogPos.Value)
                                                +
                                                (memoryPartition.NewestLogEntryPos -
                                                 memoryPartition.LowerLogBound + 1);
                            }
                        }
                        else
                        {
                            // EEPROM counts downward, so newer entries sit at lower positions.
                            if (memoryPartition.NewestLogEntryPos <= lastKnownLogPos)
                            {
                                newLogEntries = lastKnownLogPos.Value - memoryPartition.NewestLogEntryPos;
                            }
                            else
                            {
                                // Wrapped below the lower bound: lower 0x100, upper 0x1FF, last
                                // known 0x105 and newest 0x1FA give 5 + 6 = 11.
                                newLogEntries = (lastKnownLogPos.Value - memoryPartition.LowerLogBound)
                                                +
                                                (memoryPartition.UpperLogBound -
                                                 memoryPartition.NewestLogEntryPos + 1);
                            }
                        }
                    }
                }
            }

            Log.DebugFormat("API ReadyHybridLogState returns new: {0}, total: {1}", newLogEntries, logCount);
            return new HybridLogState(newLogEntries, logCount);
        }

        public void ResetModuleAddress()
        {
            Log.Info("API ResetModuleAddress");
            Connection.ProgramModuleAddress(0x1234);
        }

        public bool ReadCrashRemoteTeachState()
        {
            Log.Info("API ReadCrashRemoteTeachState");
            string response;
            try
            {
                response = Connection.Cs3ReadStatus();
            }
            catch (CommandNotSupportedException)
            {
                // A module without this command is reported as a warning and treated as not
                // teaching.
                Error?.Invoke(this, new DriverErrorEventArgs(
                    DriverErrorEventArgs.DriverErrorLevel.WARNING,
                    DriverErrorEventArgs.DriverErrorType.InsufficientHardwareCapabilities, "GetTeachState"));
                return false;
            }
            // Drops the first two characters and the last one, then splits the rest into key:value
            // pairs on ';'. A response shorter than three characters throws here.
            var splitted = response.Substring(2, response.Length-3).Split(';');
            foreach (var part in splitted)
            {
                // The limit of 2 keeps any further ':' inside the value.
                var values = part.Split(new[] {':'}, 2);
                if (values.Length == 2)
                {
                    var parameter = values[0];
                    var parameterValue = values[1];
                    if ("ST".Equals(parameter))
                    {
                        // Only bit 0 of the hex ST value counts, so "ST:03" gives true and "ST:02"
                        // gives false. A non-hex value throws FormatException.
                        return (int.Parse(parameterValue, System.Globalization.NumberStyles.HexNumber) & 0x01) > 0;
                    }
                }
            }
            // Reached when the response holds no ST pair.
            throw new ModuleErrorException("Invalid Crash Remote response");
        }

        public string QueryPosition()
        {
            Log.Info("API QueryPosition");
            string result = null;
            var position = (GprmcData)Connection.GetAttribute(ConnectionAttribute.GpsPosition);
            if (position != null)
            {
                result = position.ToMekmString();
            }
            Log.Info("QueryPosition " + result);
            return result;
        }

        public OrderResult ExecuteOrder(string orderXml)
        {
            Log.InfoFormat("API ExecuteOrder (Order size: {0})", orderXml?.Length ?? 0);
            if (string.IsNullOrEmpty(orderXml))
            {
                throw new ArgumentNullException(nameof(orderXml));
            }
            // Only one order runs at a time. AbortOrder reaches the running order through
            // _currentOrder.
            if (_currentOrder != null)
            {
                throw new Exception("Another order is already running");
            }

            var dataset = new DataSetDa();
            var stringReader = new StringReader(orderXml);

            try
            {
                dataset.ReadXml(stringReader);
            }
            catch (System.Data.ConstraintException e)
            {
                Log.ErrorFormat("Constraint exception (invalid XML order): {0}", e.Message);
                throw;
            }

            try
            {
                _currentOrder = new Orders.Order
                {
                    Connection = Connection,
                    DetectedBootloaderType = DetectedBootloaderType,
                    ShouldReadAccVersion = _fetchAccVersion,
                    FirmwareBundle = _firmwareBundle,
                    ExecutingDriver = _driver,
                    ShouldUseStagedHybridFlashing = ShouldUseStagedHybridFlashing,
                    TerminateAfterFlash = TerminateAfterFlash
                };
                _currentOrder.InitFromDataSet(dataset);
            }
            catch (Exception e)
            {
                Log.Error("Error creating order", e);
                // Cleared so that a failed setup does not block later orders as already running.
                _currentOrder = null;
                throw;
            }

            OrderResult result = new OrderResult();
            // The retry count is raised to 8 for the order and restored in finally, whatever the
            // outcome.
            var oldMaxTries = Connection.MaxCommandTries;
            try
            {
                // While a bootloader is active the hold mode is left unchanged, as in
                // ChangeBlinking.
                if (!IsBootloaderActive)
                    Connection.AutoHoldMode = HoldMode.Blank;

                Connection.MaxCommandTries = 8;

                _currentOrder.OrderProgress += order_OrderProgress;
                _currentOrder.DriverError += order_DriverError;
                _currentOrder.Execute();
                // Once set, this stays true for the life of this proxy, and SendAccConfig then
                // adds ReadLog.
                if (_currentOrder.SuccessfullyReadLogbook)
                {
                    SuccessfullyReadLogbook = true;
                }
                result.Success = true;
            }
            catch (ConnectionClosedException e)
            {
                // Connection and module loss mark the proxy disconnected. A ModuleErrorException
                // leaves it connected.
                _isConnected = false;
                result.Success = false;
                result.Reason = e;
            }
            catch (ModuleGoneException e)
            {
                _isConnected = false;
                result.Success = false;
                result.Reason = e;
            }
            catch (ModuleErrorException e)
            {
                result.Success = false;
                result.Reason = e;
            }
            catch (Exception e)
            {
                Log.Info("Order exception unhandled by driver", e);
                result.Success = false;
                result.Reason = e;
            }
            finally
            { 
                Connection.MaxCommandTries = oldMaxTries;
                _currentOrder.OrderProgress -= order_OrderProgress;
                _currentOrder.DriverError -= order_DriverError;

                // The order XML is collected on failure too, so partial results reach the caller.
                result.DataXml = _currentOrder.ToXml();
                _currentOrder = null;
            }

            Log.InfoFormat("API ExecuteOrder returns success = {0}, reason = {1}", result.Success, result.Reason);

            if (!TerminateAfterFlash)
                // Update bootloader state if we did not keep the bootloader intentionally active
                DetectedBootloaderType = Connection.DetectActivatedBootloader();

            return result;
        }

        public void AbortOrder()
        {
            Log.Info("API AbortOrder");
            _currentOrder?.Abort();
        }

        #endregion

        #region Events
        private void order_DriverError(object sender, DriverErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        protected void order_OrderProgress(object sender, OrderProgressEventArgs e)
        {
            var handler = OrderProgress;

            if (handler != null)
            {
                // Handlers run inside the order's progress callback and hold it up, so any call
                // over 200 ms is logged.
                var startTime = DateTime.Now;
                handler(this, e);
                var eventHandlerTime = DateTime.Now - startTime;
                if (eventHandlerTime.TotalMilliseconds > 200)
                {
                    Log.WarnFormat("Progress event took {0} ms", eventHandlerTime.TotalMilliseconds);
                }
            }
        }

        #endregion

        #region Complex functions

        public void ChangeBlinking(bool alternating, int toggleDuration)
        {
            Log.InfoFormat("API ChangeBlinking alternating: {0}, duration: {1}", alternating, toggleDuration);
            // Must be at least 1, because it becomes the hold command frequency.
            if (toggleDuration < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(toggleDuration));
            }

            if (!IsBootloaderActive)
            {
                Connection.AutoHoldMode = alternating ? HoldMode.AlternatingBlinking : HoldMode.NonAlternatingBlinking;
                Connection.HoldCommandFrequency = toggleDuration;
            }
            else
            {
                Log.Info("Skipping hold mode because module is in bootloader");
            }
        }

        public void Blink(bool led1, bool led2)
        {
            // Modules without special function support ignore the call silently. With both flags
            // false, request 0 is sent.
            if (Connection.Capabilities.SupportsSpecialFunction())
            {
                SpecialFunctionRequest request = 0;
                if (led1)
                {
                    request |= SpecialFunctionRequest.Led1;
                }

                if (led2)
                {
                    request |= SpecialFunctionRequest.Led2;
                }

                Connection.SpecialFunction(request);
            }
        }

        #endregion

        #region ACC
        internal void SendAccConfig()
        {
            // Mode is two hex digits, Evt four hex digits, and T1 and T2 are decimal. The defaults
            // give "T1:3000;T2:5".
            var command = string.Format("Mode:{0:X2};T1:{1};T2:{2};Evt:{3:X4};",
                    (byte)AccMode, AccConnectInterval, AccConnectLogEntryCount, (int)AccConnectConfig);

            // ReadLog:1 is sent only after an order has read the logbook, and never to a
            // SmartLock.
            if (SuccessfullyReadLogbook && !Connection.Capabilities.IsSmartLock())
            {
                command += "ReadLog:1;";
            }

            // Pending input is discarded first so that earlier bytes are not taken for the reply.
            Connection.Stream.ClearInBuffer();
            Connection.SendRawAccCommandWithDetachedResponse(command);
        }
        #endregion

        public AccMode AccMode { get; set; }
        public AccConnectConfig AccConnectConfig { get; set; }
        /// <summary>
        /// Interval to wake-up automatically in ms
        /// </summary>
        public uint AccConnectInterval { get; set; }
        /// <summary>
        /// Number of log entries needed to wake-up automatically
        /// </summary>
        public uint AccConnectLogEntryCount { get; set; }
        internal bool ShouldUseStagedHybridFlashing { get; set; }
        /// <summary>
        /// If true, the connection is expected to be terminated from the outside (disconnect), 
        /// there is no guarantee that there is an ACC response and that the bootloader is detected correctly afterwards,
        /// the caller waits for the bootloader to get lost after this order
        /// </summary>
        internal bool TerminateAfterFlash { get; set; }


        public void Dispose()
        {
        }
    }

    public class HybridLogEntry
    {
        private LogEntry _lastLogEntry;

        /// <summary>
        /// lastLogEntryPos is negative for large-memory modules, as built by
        /// ReadLatestHybridLogEntry. lastLogEntry must not be null, because the properties below
        /// read it.
        /// </summary>
        public HybridLogEntry(int lastLogEntryPos, LogEntry lastLogEntry)
        {
            LastLogPos = lastLogEntryPos;
            _lastLogEntry = lastLogEntry;
        }

        public int LastLogPos { get; private set; }
        public long LastLogTransponder => _lastLogEntry.Transponder;
        public DateTime LastLogTime => _lastLogEntry.MekmCompatibleDate;

        public override string ToString()
        {
            return $"{LastLogPos:X4}: {LastLogTransponder} {LastLogTime}";
        }
    }

    public class HybridLogState
    {
        internal HybridLogState(int newLogEntries, int totalLogEntries)
        {
            NewLogEntries = newLogEntries;
            TotalLogEntries = totalLogEntries;
        }

        public int NewLogEntries { get; private set; }
        public int TotalLogEntries { get; private set; }
    }

    public class HybridMemoryPartition
    {
        public int MaxTransponderCount { get; private set; }
        public int MaxMasterCount { get; private set; }
        public int MaxUserCount { get; private set; }
        public int LogSize { get; private set; }

        internal HybridMemoryPartition(MemoryPartition memoryPartition)
        {
            MaxTransponderCount = memoryPartition.UpperTransponderBound;
            MaxMasterCount = memoryPartition.MaxMasterCount;
            MaxUserCount = memoryPartition.MaxUserCount;
            // The bounds are inclusive, so 0x100 to 0x1FF gives 256.
            LogSize = memoryPartition.UpperLogBound - memoryPartition.LowerLogBound + 1;
        }
    }
}
