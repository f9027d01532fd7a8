/*
 * Repartitions the module's EEPROM into transponder cells, the first of them masters, followed by
 * an empty log ring. The transponder count is derived from config block 0 and the log size.
 * Because partitioning empties the EEPROM log, a regular order on a small-memory module first runs
 * a nested ReadHybridLog. That reader adds the pending entries to the order's DaLog table and
 * forwards its driver errors and progress. The step counts combine this part's two steps with the
 * reader's steps once the reader exists.
 */
using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class PartitionEeprom : OrderPart
    {
        private readonly int _orderId;
        private readonly DataSetDa.DaConfigurationRow _configRow;
        private readonly DataSetDa.DaUpdateRow _updateRow;
        private readonly DataSetDa.DaLogDataTable _daLog;
        private readonly bool _firstInitOrModuleChange;

        private ReadHybridLog _logReader;
        private int _partitionStep;

        public PartitionEeprom(int orderId, DataSetDa.DaConfigurationRow configRow, DataSetDa.DaUpdateRow updateRow,
            DataSetDa.DaLogDataTable daLog, bool firstInitOrModuleChange) : base(OrderTypes.PartitionEeprom)
        {
            _orderId = orderId;
            _configRow = configRow;
            _updateRow = updateRow;
            _daLog = daLog;
            _firstInitOrModuleChange = firstInitOrModuleChange;
        }

        public override void Execute()
        {
            ConfigBlock0 configBlock0 = Connection.ReadConfigBlock0();
            _partitionStep++;
            bool largeMemory = Connection.Capabilities.UsesLargeMemory();

            // Large memory modules keep their log in flash and an EEPROM log of 10 (see Order's HybridMemSize)
            int logSize = largeMemory ? 10 : _configRow.LogSize;
            // Cells below config block 1 minus the config blocks and the log; e.g.
            // ConfigBlock1Address 100, 3 config blocks, log size 20 gives 100 + 1 - 3 - 20 = 78
            // transponders.
            int transponderCount = configBlock0.ConfigBlock1Address + 1 - configBlock0.NumberOfConfigBlocks - logSize;
            // MEKM's masters plus the crash master and the MEKM ident, as WriteMasterCount counts them
            int masterCount = _updateRow.MasterCount + 2;

            // Partitioning empties the EEPROM log: first read the entries MEKM does not have yet
            if (!_firstInitOrModuleChange && !largeMemory)
            {
                // With an invalid pointer the entries are skipped with a warning, but partitioning
                // still goes ahead.
                if (Connection.ReadMemoryPartiton().LogPointerValid)
                {
                    ReadPendingLogEntries();
                }
                else
                {
                    Log.Warn("Invalid log pointer, log entries not read before partitioning");
                }
            }
            // Checked once more right before the write, which is the step that empties the log.
            CheckForAbort();

            Log.InfoFormat("Partitioning EEPROM: log size {0}, {1} transponders, {2} masters",
                logSize, transponderCount, masterCount);
            Connection.WriteMemoryPartition(logSize, transponderCount, masterCount);
            _partitionStep++;
        }

        private void ReadPendingLogEntries()
        {
            // The reader gets this part's Connection and Context so it reads over the same module
            // link.
            _logReader = new ReadHybridLog(_orderId, CreateReadLogConfig(), _daLog)
            {
                Connection = Connection,
                Context = Context
            };
            // The handlers are removed in the finally block even when the read throws, so the
            // reader holds no reference back to this part.
            _logReader.DriverError += logReader_DriverError;
            _logReader.OrderProgress += logReader_OrderProgress;
            try
            {
                _logReader.Execute();
            }
            finally
            {
                _logReader.DriverError -= logReader_DriverError;
                _logReader.OrderProgress -= logReader_OrderProgress;
            }
            Log.InfoFormat("DaLog holds {0} entries before partitioning", _daLog.Count);
        }

        // A read config of its own: no max count, and the order's DaReadLog row (if any) is left as it is
        private DataSetDa.DaReadLogRow CreateReadLogConfig()
        {
            // The row comes from a new, separate table, so filling it does not touch the order's
            // DataSetDa.
            DataSetDa.DaReadLogRow readLogConfig = new DataSetDa.DaReadLogDataTable().NewDaReadLogRow();
            var dataSet = (DataSetDa)_daLog.DataSet;
            // The last read position carries over only while DaLog is still empty and all three
            // last-entry fields are set; otherwise the config stays blank.
            if (_daLog.Count == 0 && dataSet.DaReadLog.Count > 0)
            {
                DataSetDa.DaReadLogRow orderReadLog = dataSet.DaReadLog[0];
                if (!orderReadLog.IsLastLogEntryPositionNull() && !orderReadLog.IsLastLogEntryTimeNull()
                    && !orderReadLog.IsLastLogEntryValueNull())
                {
                    readLogConfig.LastLogEntryPosition = orderReadLog.LastLogEntryPosition;
                    readLogConfig.LastLogEntryTime = orderReadLog.LastLogEntryTime;
                    readLogConfig.LastLogEntryValue = orderReadLog.LastLogEntryValue;
                }
            }
            return readLogConfig;
        }

        private void logReader_DriverError(object sender, DriverErrorEventArgs e)
        {
            InvokeDriverError(e);
        }

        private void logReader_OrderProgress(object sender, EventArgs e)
        {
            // Each progress event from the reader is also a point where the order may stop.
            CheckForAbort();
            InvokeProgressChanged();
        }

        public override int GetStepProgress()
        {
            // Sums this part's own steps and the reader's progress.
            return _partitionStep + (_logReader != null ? _logReader.GetStepProgress() : 0);
        }

        public override int GetResumedStepsCount()
        {
            return _logReader != null ? _logReader.GetResumedStepsCount() : 0;
        }

        public override int GetStepCount()
        {
            // Stays 2 until the log reader is created, so the total can grow during Execute.
            return 2 + (_logReader != null ? _logReader.GetStepCount() : 0);
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
