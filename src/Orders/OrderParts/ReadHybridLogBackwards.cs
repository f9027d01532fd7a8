using log4net;
using System;
using System.Linq;
using System.Reflection;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Reads the EEProm content of an hybrid module.
    /// </summary>
    class ReadHybridLogBackwards : AbstractReadHybridLog
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly MekmDataSetDa.DataSetDa.DaReadLogRow _readLogConfig;

        public ReadHybridLogBackwards(int orderId, MekmDataSetDa.DataSetDa.DaReadLogRow readLogConfig, MekmDataSetDa.DataSetDa.DaLogDataTable daLog)
            : base(orderId, daLog)
        {
            this._readLogConfig = readLogConfig;
        }

        public override void Execute()
        {
            // Rows left from an earlier read would mix with this one and break the LogNr
            // numbering, so they are dropped.
            if (DaLog.Count > 0)
            {
                Log.Warn("daLog is not empty, cleared");
                DaLog.Clear();
            }
            var partition = Connection.ReadMemoryPartiton();
            if (!partition.LogPointerValid)
            {
                throw new ModuleErrorException("Invalid log pointer", null);
            }

            // Walks from the newest entry, so LogNr 1 is the newest entry, 2 the one read after
            // it, and so on.
            int newestLogEntryPos = partition.NewestLogEntryPos;
            int addedRows = 0;
            int logNr = 1;
            int entryPos = newestLogEntryPos;
            while (true)
            {
                CheckForAbort();
                Hybrid.LogEntry e = Connection.ReadLogEntryFromEEProm(entryPos);

                Log.DebugFormat("Adding entry #{0:X4} LogNr {1}", entryPos, logNr);
                MekmDataSetDa.DataSetDa.DaLogRow dr = CreateLogRowFromEntry(entryPos, e);
                dr.LogNr = logNr++;
                DaLog.AddDaLogRow(dr);
                addedRows++;
                // The entry that reaches the time limit is added before stopping, so the result
                // includes the first entry at or before ReadToTime.
                if (!_readLogConfig.IsReadToTimeNull()
                    && e.Date <= _readLogConfig.ReadToTime)
                {
                    Log.Debug("Finished (Log date limit reached)");
                    break;
                }
                // Checked after adding, so at least one row is always read; ReadMaxCount 5 yields
                // at most 5 rows.
                if (!_readLogConfig.IsReadMaxCountNull()
                    && addedRows >= _readLogConfig.ReadMaxCount)
                {
                    Log.Debug("Finished (MaxCount reached)");
                    break;
                }

                if (e.IsEndMarker())
                {
                    Log.Debug("Finished (End marker reached)");
                    break;
                }
                // Stops after reading the entry at OldestAndNextLogEntryPos, so the log is read at
                // most once round.
                if (entryPos == partition.OldestAndNextLogEntryPos)
                {
                    Log.Debug("Finished (Read whole log)");
                    break;
                }
                // The next position always goes through CalculateLogOverflow, which handles
                // stepping past the end of the log area.
                entryPos = partition.CalculateLogOverflow(entryPos + 1);
            }

            _readLogConfig.Done = true;
            Log.InfoFormat("Finish reached");
        }

        public override int GetStepProgress()
        {
            return DaLog.Count;
        }

        public override int GetStepCount()
        {
            // At least 20 before rows arrive, then grows with the rows read, so progress never
            // exceeds the count.
            return Math.Max(20, DaLog.Count);
        }
    }
}
