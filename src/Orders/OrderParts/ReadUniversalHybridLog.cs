using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Orders.OrderParts.Util;
using OBRELIA.Obdario.NetManager.Util;
using System;
using System.Linq;
using System.Reflection;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Reads the universal log table from the flash of the hybrid module.
    /// Continues after the last entry already known to MEKM where possible and skips empty pages.
    /// Contains a workaround for a bug in the hybrid hardware preventing continous reading.
    /// </summary>
    class ReadUniversalHybridLog : AbstractReadHybridLog
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly int PageSize = 4096;
        private static readonly int MemorySize = 1 << 16;
        private static readonly int FirstPos = 4;
        private static readonly int LogSize = (MemorySize - FirstPos);

        private MekmDataSetDa.DataSetDa.DaReadLogRow _readLogConfig;

        private int _nextLogNr = -1;
        private int _totalLogEntriesToRead = 128;
        private int _entriesReadInPreviousExecutions;
        private int _entriesUsedOfPreviousExecutions;

        private ReadHybridLogRetryState _retryState;

        bool _verifyRead;

        public ReadUniversalHybridLog(int orderId, MekmDataSetDa.DataSetDa.DaReadLogRow readLogConfig, MekmDataSetDa.DataSetDa.DaLogDataTable daLog)
            : base(orderId, daLog)
        {
            this._readLogConfig = readLogConfig;
            _retryState = new ReadHybridLogRetryState(false);
            _retryState.DriverError += retryState_DriverError;
        }

        public override void Execute()
        {
            if (Connection.GetModuleStatus().IsLoggedOn)
            {
                Log.Info("Verify read active");
                _verifyRead = true;
            }

            int logPointer = Connection.ReadConfigFromFlash(true, _verifyRead);
            Log.DebugFormat("Log Pointer: 0x{0:X4}", logPointer);
            LogEntry latestEntry = ReadLogEntry(65535, true);

            int memPosLast = (logPointer != FirstPos ? logPointer - 1 : 65535);
            int memPosFirst = logPointer - (logPointer % PageSize) + PageSize;

            if (latestEntry.IsEndMarker())
                memPosFirst = FirstPos;

            if (DaLog.Count > 0)
            {
                Log.InfoFormat("Case 1: DaLog contains {0} entries. Now checking if continue is possible.", DaLog.Count);
                var latestRow = GetLatestRowFromPartialResult();
                if (latestRow.LogNr > 0 || latestRow.MemPos > 0)
                {
                    Log.Warn("Cannot continue log read order with positive LogNr or MemPos");
                    DaLog.Clear();
                }
                else
                {
                    int testPos = -latestRow.MemPos;
                    var testEntry = ReadLogEntry(testPos, true);
                    if (latestRow.LogValue == testEntry.Transponder
                        && latestRow.LogDate == testEntry.Date)
                    {
                        Log.InfoFormat("Compared log entry, matches, continue possible");
                        if (testPos == memPosLast)
                        {
                            Log.Info("MEKM already knows the most recent entry, nothing to read.");
                            return;
                        }
                        _nextLogNr = latestRow.LogNr - 1;
                        memPosFirst = testPos + 1;
                    }
                    else
                    {
                        Log.WarnFormat("Compared log entry, mismatch.");
                        DaLog.Clear();
                    }
                }
                _entriesReadInPreviousExecutions = DaLog.Count;
                _entriesUsedOfPreviousExecutions = DaLog.Count;
            }

            if (DaLog.Count == 0
                && !_readLogConfig.IsLastLogEntryPositionNull()
                && !_readLogConfig.IsLastLogEntryTimeNull()
                && !_readLogConfig.IsLastLogEntryValueNull()
                && _readLogConfig.LastLogEntryPosition < -1)
            {
                int testPos = -_readLogConfig.LastLogEntryPosition;
                Log.DebugFormat("Case 2a: LastLogEntry: {0} {1} {2:X4}", _readLogConfig.LastLogEntryTime, 
                    _readLogConfig.LastLogEntryValue, testPos);

                if (testPos >= FirstPos && testPos < MemorySize)
                {
                    var testEntry = ReadLogEntry(testPos, true);
                    if (testEntry.Transponder == _readLogConfig.LastLogEntryValue
                        && testEntry.MekmCompatibleDate == _readLogConfig.LastLogEntryTime)
                    {
                        Log.InfoFormat("Compared log entry, matches, continue possible");

                        AddLogRowToDataSet(testPos, testEntry);

                        if (testPos == memPosLast)
                        {
                            Log.Info("MEKM already knows the most recent entry, nothing to read.");
                            return;
                        }
                        memPosFirst = testPos + 1;
                    }
                    else
                    {
                        Log.WarnFormat("Compared log entry, mismatch.");
                    }
                }
                else
                {
                    Log.WarnFormat("MEKM reported last log entry outside hardware specs: {0:X4}", testPos);
                }
            }

            if (memPosFirst == MemorySize)
                memPosFirst = FirstPos;

            _totalLogEntriesToRead = memPosLast >= memPosFirst
                ? memPosLast - memPosFirst + 1
                : (MemorySize - memPosFirst) + (memPosLast - FirstPos) + 1;

            if (!_readLogConfig.IsReadMaxCountNull())
            {
                int diff = _totalLogEntriesToRead - _readLogConfig.ReadMaxCount;

                if (diff > 0)
                {
                    Log.DebugFormat("Would like to read {0} entries, but MEKM restricted to {1}.",
                        _totalLogEntriesToRead, _readLogConfig.ReadMaxCount);

                    memPosFirst += diff;
                    _totalLogEntriesToRead -= diff;
                    if (memPosFirst >= MemorySize)
                        memPosFirst -= LogSize;
                }
            }

            Log.DebugFormat("Planned to read from {0:X4} to {1:X4}", memPosFirst, memPosLast);


            int currentMemPos = memPosFirst;

            while (true)
            {
                if (currentMemPos == MemorySize)
                    currentMemPos = FirstPos;

                CheckForAbort();

                LogEntry logEntry = ReadLogEntry(currentMemPos);

                bool skipToNextPage = false;

                if (logEntry.IsEndMarker())
                {
                    Log.DebugFormat("Parsed end marker at {0:X4}", currentMemPos);
                    //Check if page contains at least four end marker entries, if not page should contain any valid entries.
                    //In this case, continue at next page start
                    if (currentMemPos % PageSize == 0)
                    {
                        bool allEntriesAreEndMarkers = true;

                        for (int i = 1; i < 4; i++)
                        {
                            LogEntry cachedLogEntry = ReadLogEntry(currentMemPos + i);
                            if (!cachedLogEntry.IsEndMarker())
                            {
                                allEntriesAreEndMarkers = false;
                                break;
                            }
                        }

                        if (allEntriesAreEndMarkers)
                        {
                            Log.Info("Page seems empty (first 4 entries are end markers), skipping to next page");
                            skipToNextPage = true;
                        }
                    }
                }

                if (skipToNextPage)
                {
                    _retryState.Reset();
                    int skippedEntriesCount = PageSize - (currentMemPos % PageSize);
                    Log.DebugFormat("Trying to skip a page ({0} entries)", skippedEntriesCount);
                    int skipTargetMemPos = currentMemPos + skippedEntriesCount - 1;

                    int compareNorm = (memPosLast >= currentMemPos) ? memPosLast : memPosLast + LogSize;
                    if (currentMemPos < compareNorm && skipTargetMemPos >= compareNorm)
                    {
                        Log.Info("Skip would surpass limit, aborting.");
                        break;
                    }

                    currentMemPos = skipTargetMemPos < MemorySize ? skipTargetMemPos : skipTargetMemPos - LogSize;
                    _nextLogNr -= skippedEntriesCount;
                    _totalLogEntriesToRead -= skippedEntriesCount;
                }
                else
                {
                    if (!_readLogConfig.IsReadMaxCountNull())
                    {
                        if (DaLog.Count == _readLogConfig.ReadMaxCount)
                        {
                            Log.Debug("ReadMaxCount reached");
                            break;
                        }
                    }
                    if (!_readLogConfig.IsReadFromTimeNull())
                    {
                        if (logEntry.Date > _readLogConfig.ReadFromTime)
                        {
                            Log.Debug("ReadFromTime reached");
                            break;
                        }
                    }
                    if (!_verifyRead)
                    {
                        if (logEntry.Date != null)
                        {
                            _retryState.ReportEntry(logEntry.Date.Value);
                            while (_retryState.MustRetryCurrentEntry())
                            {
                                logEntry = ReadLogEntry(currentMemPos, true);
                                
                                if (logEntry.Date == null)
                                    break;

                                _retryState.ReportEntry(logEntry.Date.Value);
                            }
                        }
                        else
                        {
                            Log.WarnFormat("Invalid date, resetting retryState");
                            _retryState.Reset();
                        }
                    }

                    AddLogRowToDataSet(currentMemPos, logEntry);
                }
                if (currentMemPos == memPosLast)
                {
                    Log.Debug("Planned end reached");
                    break;
                }

                InvokeProgressChanged();
                currentMemPos++;
            }

            _readLogConfig.Done = true;
        }

        private LogEntry ReadLogEntry(int logPos, bool forceRead = false)
        {
            return Connection.ReadLogEntryFromFlash(logPos, forceRead, _verifyRead);
        }

        private void AddLogRowToDataSet(int memPos, LogEntry entry)
        {
            int logPos = -memPos;
            MekmDataSetDa.DataSetDa.DaLogRow logRow = CreateLogRowFromEntry(logPos, entry);
            logRow.LogNr = _nextLogNr--;
            DaLog.AddDaLogRow(logRow);
        }

        private void retryState_DriverError(object sender, DriverErrorEventArgs e)
        {
            Log.InfoFormat("DriverError due to Logbook retries");
            InvokeDriverError(e);
        }

        public override int GetStepCount()
        {
            return _entriesReadInPreviousExecutions + _totalLogEntriesToRead;
        }

        public override int GetStepProgress()
        {
            return (Math.Min(GetStepCount(), DaLog.Count));
        }

        public override int GetResumedStepsCount()
        {
            return _entriesUsedOfPreviousExecutions;
        }

    }
}
