using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Partitions the module's EEPROM into transponder cells and log ring: the log size from DaConfiguration.LogSize,
    /// the master count from DaUpdate.MasterCount, the transponders get the rest of the EEPROM.
    /// </summary>
    /// <remarks>
    /// Partitioning empties the EEPROM log. Unless the order is a first init or module change, the log entries MEKM
    /// does not have yet are read into DaLog first (with <see cref="ReadHybridLog"/>, continuing from the entries
    /// already in DaLog or from DaReadLog's last known entry). Modules with large memory keep their log in flash, which
    /// the partition does not touch: their EEPROM log has a fixed size and MEKM's log size stands for the flash log.
    /// A partition that is already as asked is not written again (except on first init or module change).
    /// </remarks>
    internal class PartitionEeprom : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // EEPROM log size of large memory modules (Order takes it off the memory size it reports to MEKM)
        private const int LargeMemoryEepromLogSize = 10;

        // Flash log size of large memory modules (positions 4 to 65535, see ReadUniversalHybridLog)
        private const int LargeMemoryFlashLogSize = 65532;

        // Read config block 0, read the partition, write it, read it back
        private const int PartitionSteps = 4;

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
            if (_configRow == null || _updateRow == null)
            {
                throw new ArgumentException("PartitionEeprom needs DaConfiguration (log size) and DaUpdate (master count)");
            }

            ConfigBlock0 configBlock0 = Connection.ReadConfigBlock0();
            _partitionStep++;
            bool largeMemory = Connection.Capabilities != null && Connection.Capabilities.UsesLargeMemory();
            int fixedTransponders = Connection.Capabilities != null ? Connection.Capabilities.GetNumberOfFixedTransponders() : 0;

            // cells below the config blocks, fixed transponders included (Order reports this less the fixed ones)
            int dataCells = configBlock0.ConfigBlock1Address + 1 - configBlock0.NumberOfConfigBlocks;
            int logSize = GetEepromLogSize(largeMemory);
            int transponderCount = dataCells - logSize;
            // MEKM's masters plus the crash master and the MEKM ident, as WriteMasterCount counts them
            int masterCount = _updateRow.MasterCount + 2;

            if (logSize < 1 || transponderCount < Math.Max(masterCount, fixedTransponders))
            {
                throw new ArgumentOutOfRangeException("LogSize", string.Format(
                    "Log size {0} with {1} masters does not fit into the module's {2} EEPROM cells",
                    logSize, masterCount, dataCells));
            }

            MemoryPartition current = Connection.ReadMemoryPartiton();
            _partitionStep++;
            if (!_firstInitOrModuleChange && IsPartitionedAs(current, logSize, transponderCount, masterCount, largeMemory))
            {
                Log.InfoFormat("Skipping partition (unchanged): log size {0}, {1} transponders, {2} masters",
                    logSize, transponderCount, masterCount);
                _partitionStep = PartitionSteps;
                return;
            }

            if (!_firstInitOrModuleChange && !largeMemory)
            {
                if (current.LogPointerValid)
                {
                    ReadPendingLogEntries();
                }
                else
                {
                    Log.Warn("Invalid log pointer, log entries not read before partitioning");
                }
            }
            CheckForAbort();

            Log.InfoFormat("Partitioning EEPROM: log size {0}, {1} transponders, {2} masters",
                logSize, transponderCount, masterCount);
            Connection.WriteMemoryPartition(logSize, transponderCount, masterCount);
            _partitionStep++;
            InvokeProgressChanged();

            MemoryPartition written = Connection.ReadMemoryPartiton();
            _partitionStep++;
            if (!IsPartitionedAs(written, logSize, transponderCount, masterCount, largeMemory))
            {
                throw new ModuleErrorException(string.Format(
                    "Memory partition reads log {0:X4}-{1:X4}, {2} masters after writing log size {3}, {4} masters",
                    written.LowerLogBound, written.UpperLogBound, written.MaxMasterCount, logSize, masterCount));
            }
        }

        private int GetEepromLogSize(bool largeMemory)
        {
            if (largeMemory)
            {
                if (!_configRow.IsLogSizeNull() && _configRow.LogSize != LargeMemoryFlashLogSize)
                {
                    Log.WarnFormat("Log size {0} ignored: the module keeps its log in flash ({1} entries)",
                        _configRow.LogSize, LargeMemoryFlashLogSize);
                }
                return LargeMemoryEepromLogSize;
            }
            if (_configRow.IsLogSizeNull())
            {
                throw new ArgumentException("PartitionEeprom needs DaConfiguration.LogSize");
            }
            return _configRow.LogSize;
        }

        // Large memory modules report the bounds of their flash log, not of the EEPROM log
        private static bool IsPartitionedAs(MemoryPartition partition, int logSize, int transponderCount, int masterCount,
            bool largeMemory)
        {
            return partition.LogPointerValid
                   && (largeMemory
                       ? partition.UpperTransponderBound == transponderCount - 1
                       : partition.UpperLogBound - partition.LowerLogBound + 1 == logSize)
                   && partition.MaxMasterCount == masterCount;
        }

        /// <summary>
        /// Reads the EEPROM log entries MEKM does not have yet into DaLog, which the partition is about to erase.
        /// </summary>
        private void ReadPendingLogEntries()
        {
            _logReader = new ReadHybridLog(_orderId, CreateReadLogConfig(), _daLog)
            {
                Connection = Connection,
                Context = Context
            };
            _logReader.DriverError += logReader_DriverError;
            _logReader.OrderProgress += logReader_OrderProgress;
            try
            {
                Log.Info("Reading log entries before partitioning");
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
            DataSetDa.DaReadLogRow readLogConfig = new DataSetDa.DaReadLogDataTable().NewDaReadLogRow();
            readLogConfig.Done = false;

            var dataSet = _daLog.DataSet as DataSetDa;
            if (_daLog.Count == 0 && dataSet != null && dataSet.DaReadLog.Count > 0)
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
            CheckForAbort();
            InvokeProgressChanged();
        }

        public override int GetStepProgress()
        {
            return _partitionStep + (_logReader != null ? _logReader.GetStepProgress() : 0);
        }

        public override int GetResumedStepsCount()
        {
            return _logReader != null ? _logReader.GetResumedStepsCount() : 0;
        }

        public override int GetStepCount()
        {
            return PartitionSteps + (_logReader != null ? _logReader.GetStepCount() : 0);
        }
    }
}
