/*
 * Sets the module clock to the PC's current UTC time. It then reads the clock back into the state
 * row's HybridTime together with the PC time, so the two can be compared. Progress counts one step
 * per phase.
 */
using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Util;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class SyncTime : OrderPart
    {
        private readonly DataSetDa.DaStateRow _stateRow;
        private int _stepProgress;

        // The CS-III clock is set by SyncCs3Time, which OrderBuilder adds where cs3Equipped
        public SyncTime(DataSetDa.DaStateRow stateRow, bool cs3Equipped) : base(OrderTypes.TimeSync)
        {
            _stateRow = stateRow;
        }

        public override void Execute()
        {
            // the module clock runs in UTC, as ReadTime takes it
            DateTime pcTime = DateTime.UtcNow;
            Log.InfoFormat("Setting module clock to {0:yyyy-MM-dd HH:mm:ss} UTC", pcTime);
            Connection.WriteClock(pcTime);
            _stepProgress++;

            // PcTime is taken after the read-back, so both values are captured close together.
            _stateRow.HybridTime = MekmHelper.ReadClockMekmCompatible(Connection);
            _stateRow.PcTime = DateTime.UtcNow;
            _stepProgress++;
        }

        public override int GetStepProgress()
        {
            return _stepProgress;
        }

        public override int GetStepCount()
        {
            return 2;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
