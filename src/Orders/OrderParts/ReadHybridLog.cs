using System;
using System.Diagnostics;
using log4net;
using System.Reflection;
using MekmDataSetDa;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using OrderTypes = OBRELIA.Obdario.NetManager.Mekm.OrderTypes;
using OBRELIA.Obdario.NetManager.Orders.OrderParts.Util;
using OBRELIA.Obdario.NetManager.Driver;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Reads the hybrid EEPROM log ring into DaLog. Positions count down toward NewestLogEntryPos,
    /// and rows get LogNr -1, -2, … in read order.
    /// </summary>
    internal class ReadHybridLog : AbstractReadHybridLog
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataSetDa.DaReadLogRow _readLogConfig;
        /// <summary>
        /// A value of -1 means reading has not started; GetStepCount returns its estimate until
        /// then.
        /// </summary>
        private int _entryPos = -1;
        private bool _verifyRead;
        private MemoryPartition _memoryPartition;
        private int _nextLogNr;
        private int _entriesUsedOfPreviousExecutions;

        public ReadHybridLogRetryState RetryState { get; set; }

        public ReadHybridLog(int orderId, DataSetDa.DaReadLogRow readLogConfig, DataSetDa.DaLogDataTable daLog)
            : base(orderId, daLog)
        {
            Log.DebugFormat("Constructor");
            OrderId = orderId;
            _readLogConfig = readLogConfig;
            DaLog = daLog;

            // A partial result is reused only when no max count is set; with a max count, reading
            // always starts over.
            if (IsMaxLogCountSpecified() && daLog.Count > 0)
            {
                Log.InfoFormat("Discarding partial result because MaxLogCount is specified");
                daLog.Clear();
            }

            // This reader only writes negative LogNr values, so rows with a positive first LogNr
            // cannot be continued.
            if (daLog.Count > 0 && daLog[0].LogNr > 0)
            {
                Log.InfoFormat("Discarding partial result because of positive LogNr");
                daLog.Clear();
            }

            _nextLogNr = -1;
        }

        private bool IsMaxLogCountSpecified()
        {
            // A ReadMaxCount of 0 or less, or int.MaxValue, means no limit.
            return !_readLogConfig.IsReadMaxCountNull() && _readLogConfig.ReadMaxCount > 0 && _readLogConfig.ReadMaxCount < int.MaxValue;
        }

        private void retryState_DriverError(object sender, DriverErrorEventArgs e)
        {
            Log.InfoFormat("DriverError due to Logbook retries");
            InvokeDriverError(e);
        }

        /// <summary>
        /// Plans the read.
        /// </summary>
        /// <param name="memoryPartition">The current hybrid memory partition.</param>
        /// <returns>the starting point for the hybrid read</returns>
        public int PlanReadFrom(MemoryPartition memoryPartition)
        {
            if (memoryPartition == null)
            {
                throw new ArgumentNullException("memoryPartition");
            }
            // If the entry at UpperLogBound is not an end marker, positions from LowerLogBound on
            // are readable; otherwise only those from NewestLogEntryPos on.
            var nextLogEntry = Connection.ReadLogEntryFromEEProm(memoryPartition.UpperLogBound);
            int readFrom = !nextLogEntry.IsEndMarker() ? memoryPartition.LowerLogBound : memoryPartition.NewestLogEntryPos;
            int readTo;
            // The max count only limits the read when it is below the log span. For example, with
            // newest 0x40 and a max of 100, the read ends at the wrapped 0x40 + 100.
            if (IsMaxLogCountSpecified() && _readLogConfig.ReadMaxCount < memoryPartition.UpperLogBound - memoryPartition.LowerLogBound)
            {
                readTo = memoryPartition.CalculateLogOverflow(memoryPartition.NewestLogEntryPos + _readLogConfig.ReadMaxCount);
            }
            else
            {
                readTo = memoryPartition.OldestAndNextLogEntryPos;
            }

            // Flag, ob aus den bereits vorhandenen Logbucheinträgen fortgefahren werden kann.
            bool skipReadingHybridLog = false;

            // Fall 1: Es sind Daten von einem früheren Auslesen vorhanden
            if (DaLog.Count > 0)
            {
                Log.InfoFormat("Case 1: DaLog contains {0} entries. Now checking if continue is possible.", DaLog.Count);
                var latestRow = GetLatestRowFromPartialResult();

                // Darf nur fortgesetzt werden, wenn die letzte 12byte Log Entry noch im Ring drinsteht
                if (latestRow.MemPos >= readFrom)
                {
                    var logEntry = Connection.ReadLogEntryFromEEProm(latestRow.MemPos);
                    if (latestRow.LogValue == logEntry.Transponder && latestRow.LogDate == logEntry.Date)
                    {
                        Log.InfoFormat("Compared log entry, matches, continue possible");
                        skipReadingHybridLog = true;
                        // New rows continue numbering below the row resumed from, so -37 is
                        // followed by -38.
                        _nextLogNr = latestRow.LogNr - 1;
                        readTo = latestRow.MemPos;
                        RetryState.ReportEntry(logEntry.Date.Value);
                    }
                    else
                    {
                        Log.WarnFormat("Compared log entry, mismatch.");
                        DaLog.Clear();
                    }
                }
                else
                {
                    Log.WarnFormat("Entry to continue is outside log span");
                    DaLog.Clear();
                }
                // Statistik aktualisieren
                _entriesUsedOfPreviousExecutions = DaLog.Count;
            }

            // Fall 3: Es sind keine Informationen aus WriteLog vorhanden
            else if (_readLogConfig.IsLastLogEntryPositionNull() || _readLogConfig.IsLastLogEntryTimeNull() || _readLogConfig.IsLastLogEntryValueNull() || (_readLogConfig.LastLogEntryPosition == -1))
            {
                // With no MEKM position, or a position of -1, the full planned range is read.
                Log.InfoFormat("Case 3: No information");
            }

            // Es gibt Informationen, aber wir sind außerhalb den HW Specifications?!
            else if (_readLogConfig.LastLogEntryPosition < memoryPartition.LowerLogBound || _readLogConfig.LastLogEntryPosition > memoryPartition.UpperLogBound)
            {
                // An out-of-range MEKM position raises only a warning, and the full range is still
                // read.
                Log.WarnFormat("Case 2 but LastLogEntryPosition {0} outside hardware specs [{1};{2}]", _readLogConfig.LastLogEntryPosition, memoryPartition.LowerLogBound, memoryPartition.UpperLogBound);
                var evt = new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING, DriverErrorEventArgs.DriverErrorType.Unknown)
                {
                    Exception = new Exception(string.Format("LastLogEntryPosition outside hardware specs: {0:X4} < {1:X4} < {2:X4},  module {3:X4}",
                        memoryPartition.LowerLogBound, _readLogConfig.LastLogEntryPosition,
                        memoryPartition.UpperLogBound, Connection.ModuleAddress))
                };
                InvokeDriverError(evt);
            }

            // Case 2a: Es gibt Informationen aus WriteLog, diese sind in den HW Specifications
            else
            {
                Log.DebugFormat("LastLogEntry {0} {1} {2:X4}", _readLogConfig.LastLogEntryTime, _readLogConfig.LastLogEntryValue, _readLogConfig.LastLogEntryPosition);

                // "neuer Hardware Entry" - we continue starting from last log entry position and check by reading
                if (_readLogConfig.LastLogEntryPosition >= readFrom)
                {
                    Log.InfoFormat("Case 2a: Continue from MEKM position, pos={0:X4}", _readLogConfig.LastLogEntryPosition);

                    // A MEKM position is trusted only if the entry there still matches its
                    // transponder and date.
                    var logEntry = Connection.ReadLogEntryFromEEProm(_readLogConfig.LastLogEntryPosition);
                    if (logEntry.Transponder == _readLogConfig.LastLogEntryValue && logEntry.Date == _readLogConfig.LastLogEntryTime)
                    {
                        Log.InfoFormat("Compared log entry, matches, continue possible");
                        readTo = _readLogConfig.LastLogEntryPosition;

                        // The matching entry becomes the first row, and reading continues from its
                        // position.
                        AddLogRowToDataSet(_readLogConfig.LastLogEntryPosition, logEntry);
                        skipReadingHybridLog = true;
                        RetryState.ReportEntry(logEntry.Date.Value);
                    }
                    else
                    {
                        Log.WarnFormat("Compared log entry, mismatch.");
                    }
                }
            }

            // Start speichern
            if (readTo < readFrom)
            {
                // last entry is not included in read range, hack some start value, and increase count by 1
                Log.Debug("Adjusting read start (log not started over yet)");
                // When the planned end lies below the readable start, reading starts at
                // UpperLogBound, and the entry read there at the start is added first.
                AddLogRowToDataSet(memoryPartition.UpperLogBound, nextLogEntry);
                readTo = memoryPartition.UpperLogBound;
                // readFrom stays the same
                skipReadingHybridLog = true;
            }

            if (!skipReadingHybridLog)
            {
                // The loop decrements before reading, so it never reads the start position; that
                // entry is added here.
                var firstLogEntry = Connection.ReadLogEntryFromEEProm(readTo);
                AddLogRowToDataSet(readTo, firstLogEntry);
            }

            return readTo;
        }

        public override void Execute()
        {
            // For a logged-on module, the retry state verifies the dates it reads.
            if (Connection.GetModuleStatus().IsLoggedOn)
            {
                Log.Info("Verify read active");
                _verifyRead = true;
            }
            RetryState = new ReadHybridLogRetryState(_verifyRead);
            RetryState.DriverError += retryState_DriverError;
            Log.InfoFormat("Planning log read..");
            _memoryPartition = Connection.ReadMemoryPartiton();

            if (!_memoryPartition.LogPointerValid)
            {
                // Without a valid log pointer, no range can be planned, and the order part fails.
                throw new ModuleErrorException("Invalid log pointer");
            }

            int readTo = _memoryPartition.NewestLogEntryPos;
            int readFrom = PlanReadFrom(_memoryPartition);

            // If the start equals NewestLogEntryPos, only rows added while planning are kept.
            if (readFrom != readTo)
            {
                Log.InfoFormat("Plan ready: Will read from {0:X4} to {1:X4}", readFrom, readTo);

                _entryPos = readFrom;
                while (_entryPos != readTo)
                {
                    CheckForAbort();
                    // The position wraps through CalculateLogOverflow, and the loop ends after
                    // NewestLogEntryPos has been read.
                    _entryPos = _memoryPartition.CalculateLogOverflow(_entryPos - 1);

                    LogEntry currentEntry;
                    do
                    {
                        // The same position is re-read while the retry state asks for it. An end
                        // marker or missing date resets the retry state, and that entry is still
                        // added.
                        currentEntry = Connection.ReadLogEntryFromEEProm(_entryPos);

                        if (currentEntry.IsEndMarker() || !currentEntry.Date.HasValue)
                        {
                            Log.WarnFormat("Invalid date, resetting retryState");
                            RetryState.Reset();
                            break;
                        }

                        RetryState.ReportEntry(currentEntry.Date.Value);
                    }
                    while (RetryState.MustRetryCurrentEntry());

                    AddLogRowToDataSet(_entryPos, currentEntry);
                    InvokeProgressChanged();
                }
            }

            // Done is set only after a complete read; an abort or exception leaves it unset.
            _readLogConfig.Done = true;
            Log.InfoFormat("Finish reached");
        }

        private void AddLogRowToDataSet(int memPos, LogEntry entry)
        {
            Log.DebugFormat("Adding entry #{0:X4} LogNr {1}", memPos, _nextLogNr);
            DataSetDa.DaLogRow row = CreateLogRowFromEntry(memPos, entry);

            row.LogNr = _nextLogNr--;

            DaLog.AddDaLogRow(row);
        }

        public override int GetStepProgress()
        {
            // The +1 counts the row added while planning.
            return DaLog.Count + 1;
        }

        public override int GetResumedStepsCount()
        {
            return _entriesUsedOfPreviousExecutions;
        }

        public override int GetStepCount()
        {
            if (_entryPos == -1)
            {
                // This is a fixed estimate until the read start is known.
                return 4000;
            }
            int logSegmentCountToRead;
            if (_entryPos >= _memoryPartition.NewestLogEntryPos)
            {
                logSegmentCountToRead = _entryPos - _memoryPartition.NewestLogEntryPos;
            }
            else
            {
                // After wrapping, the count is the distance to LowerLogBound plus the span above
                // NewestLogEntryPos. For example, with Lower 0x100, Upper 0x1FF, Newest 0x180 and
                // position 0x120, that is 32 + 127 = 159.
                logSegmentCountToRead = _entryPos - _memoryPartition.LowerLogBound + (_memoryPartition.UpperLogBound - _memoryPartition.NewestLogEntryPos);
            }

            return DaLog.Count + logSegmentCountToRead + 1;
        }
    }
}
