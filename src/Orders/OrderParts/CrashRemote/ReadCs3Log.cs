using System;
using System.Text;
using log4net;
using System.Reflection;
using MekmDataSetDa;
using OBRELIA.Obdario.Hybrid;
using OrderTypes = OBRELIA.Obdario.NetManager.Mekm.OrderTypes;
using Cs3LogEntryResponse = OBRELIA.Obdario.CrashRemote.CrashRemote.Cs3LogEntryResponse;
using OBRELIA.Obdario.CrashRemote;
using System.Diagnostics;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote
{
    /// <summary>
    /// Reads Crash Remote log entries into DaCsLog, from one second past the hybrid clock back to
    /// the oldest hybrid log entry date.
    /// </summary>
    internal class ReadCs3Log : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly int _orderId;
        private readonly DataSetDa.DaLogDataTable _daLog;
        private readonly DataSetDa.DaCsLogDataTable _daCsLog;
        public int MaxEntriesToRead { get; set; }
        /// <summary>
        /// Until the first entry arrives, progress reads 0 of 1.
        /// </summary>
        private int _stepCount = 1;
        private int _remaining = 1;

        public ReadCs3Log(int orderId, DataSetDa.DaLogDataTable daLog, DataSetDa.DaCsLogDataTable daCsLog)
            : base(OrderTypes.None)
        {
            _orderId = orderId;
            _daLog = daLog;
            _daCsLog = daCsLog;
            MaxEntriesToRead = 1000;
        }

        /// <summary>
        /// The part is skipped when no hybrid log entries exist, since no end date can be derived,
        /// or when the module reports three-level logic. A module that does not support the ACC
        /// status command counts as not supporting that logic.
        /// </summary>
        public override bool IsObsolete()
        {
            if (_daLog.Count == 0)
            {
                Log.Warn("Skip reading of Crash Remote log because no hybrid log entries have been read");
                return true;
            }

            // check for three level crash log support
            AccGetStatusResponse? accStatus = null;
            try
            {
                accStatus = Connection.AccGetStatus();
            }
            catch (CommandNotSupportedException)
            {
                Log.Info("Could not read ACC status. Three level crash logic probably not supported.");
            }
            if (accStatus != null && accStatus.Value.IpStatus != null)
            {
                if (accStatus.Value.IpStatus.Value.HasFlag(AccStatusIpStatus.ThreeLevelLogic))
                {
                    Log.Info("Skip reading of Crash Remote log because hybrid crash logbook is supported");
                    return true;
                }
            }

            return false;
        }

        public override void Execute()
        {
            Log.Debug("Reading current hybrid time for CS-III start date");
            var beginTime = Connection.ReadClock().AddSeconds(1);
            // The end date starts far in the future and is lowered to the earliest LogDate in
            // DaLog. IsObsolete ensures that at least one row exists.
            var endTime = new DateTime(2099, 12, 31, 23, 59, 59);
            foreach (DataSetDa.DaLogRow hybridLogEntry in _daLog.Rows)
            {
                if (hybridLogEntry.LogDate < endTime)
                {
                    endTime = hybridLogEntry.LogDate;
                }
            }
            Log.InfoFormat("Reading CS-III log from {0} to {1}", beginTime, endTime);
            Cs3LogEntryResponse logEntry = Connection.Cs3ReadLogEntries(beginTime, endTime, MaxEntriesToRead);
            
            if (logEntry == null)
            {
                Log.Info("No log entry, finished.");
                return;
            }

            int logNr = 0;
            while (true)
            {
                DateTime logDate = logEntry.LogDate;
                int? remaining = logEntry.Remaining;
                int? maxClass = logEntry.MaxClass;
                int? crashValue = null, volumeQv = null, duration = null;
                var details = new StringBuilder();

                // Inside the switch, `continue` moves to the next field, so R, QV/V and T never
                // reach the details. If both QV and V are present, the later one wins. Non-numeric
                // values make Int32.Parse throw.
                foreach (var pair in logEntry.OtherFields)
                {
                    switch (pair.Key)
                    {
                        case "R":
                            crashValue = Int32.Parse(pair.Value);
                            continue;
                        case "QV":
                        case "V":
                            volumeQv = Int32.Parse(pair.Value);
                            continue;
                        case "T":
                            duration = Int32.Parse(pair.Value);
                            continue;
                    }
                    details.AppendFormat("{0}:{1}", pair.Key, pair.Value).AppendLine();
                }

                // A missing required field aborts with a FormatException, and rows added for
                // earlier entries stay in DaCsLog.
                if (!remaining.HasValue || !maxClass.HasValue || !crashValue.HasValue || !volumeQv.HasValue ||
                    !duration.HasValue)
                {
                    throw new FormatException("Missing value in Crash Remote response");
                }

                _remaining = remaining.Value;
                // The first entry's Remaining fixes the total: Remaining 4 gives 5 steps.
                if (logNr == 0)
                {
                    // when reading the first entry adjust the step count
                    _stepCount = _remaining + 1;
                }

                DataSetDa.DaCsLogRow csLogRow = _daCsLog.NewDaCsLogRow();
                csLogRow.OrderID = _orderId;
                csLogRow.LogNr = logNr++;
                csLogRow.CSDate = logDate;
                csLogRow.CSClass = maxClass.Value;
                csLogRow.CSClassMikro = logEntry.MicrophoneClassValue.Value;
                csLogRow.CSClassSensor = logEntry.Sensor.Value;
                csLogRow.CSValue = crashValue.Value;
                csLogRow.CSValueQV = volumeQv.Value;
                csLogRow.CSDuration = duration.Value;
                string detailValue = details.ToString();
                // Details are capped at 255 characters.
                detailValue = detailValue.Substring(0, Math.Min(detailValue.Length, 255));
                csLogRow.CSDetails = detailValue;

                _daCsLog.AddDaCsLogRow(csLogRow);
                Log.DebugFormat("Read CS-III Log Entry: {1}({2}) @ {0}", csLogRow.CSDate, csLogRow.CSValue, csLogRow.CSClass);

                // Entries are fetched one at a time until Remaining reaches 0, with an abort check
                // before each fetch.
                if (_remaining <= 0)
                {
                    break;
                }

                CheckForAbort();
                Log.InfoFormat("Fetching next entry (remaining {0})", _remaining);
                logEntry = Connection.Cs3ReadNextLogEntry();
            }
            Log.Debug("No entries left");
        }

        public override int GetStepProgress()
        {
            // With 5 steps, progress is 1 after the first entry (remaining 4) and 5 after the last
            // (remaining 0).
            return _stepCount - _remaining;
        }

        public override int GetStepCount()
        {
            return _stepCount;
        }
    }
}
