/*
 * Base for order parts that turn hybrid log entries into rows of a DaLog table tied to one order
 * id. Subclasses build rows from LogEntry values and can pick a row from the rows already in the
 * table. It carries no order type of its own.
 */
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal abstract class AbstractReadHybridLog : OrderPart
    {
        protected int OrderId;

        protected DataSetDa.DaLogDataTable DaLog;

        internal AbstractReadHybridLog(int orderId, DataSetDa.DaLogDataTable daLog) : base(OrderTypes.None)
        {
            OrderId = orderId;
            DaLog = daLog;
        }

        protected DataSetDa.DaLogRow GetLatestRowFromPartialResult()
        {
            // Returns the row with the smallest LogNr among the table's current rows. If the table
            // is empty, the [0] index throws.
            return (DataSetDa.DaLogRow)DaLog.Select("", "LogNr ASC")[0];
        }

		protected DataSetDa.DaLogRow CreateLogRowFromEntry(int logPos, LogEntry logEntry)
		{
			// NewDaLogRow only creates a row with the table's schema; the caller must still add it
			// to DaLog.
			DataSetDa.DaLogRow logRow = DaLog.NewDaLogRow();
		    logRow.OrderID = OrderId;
		    logRow.MemPos = logPos;
		    logRow.LogRaw = logEntry.RawData;
		    logRow.LogValue = logEntry.Transponder;
		    logRow.LogDate = logEntry.MekmCompatibleDate;
            // Crash columns are filled only for crash entries that carry data; for other entries
            // they keep the row's defaults.
            if (logEntry.IsCrashWithData)
            {
                logRow.CSClass = logEntry.CrashClass;
                logRow.CSClassSensor = logEntry.CrashClassAcceleration;
                logRow.CSClassMikro = logEntry.CrashClassMicrophone;
                logRow.CSValueSensor = (int) logEntry.CrashIntensityAcceleration;
                logRow.CSDurationSensor = (int) logEntry.CrashDurationAcceleration;
                logRow.CSValueMikro = (int) logEntry.CrashIntensityMicrophone;
                logRow.CSDurationMikro = (int) logEntry.CrashDurationMicrophone;
            }
            return logRow;
		}
    }
}
