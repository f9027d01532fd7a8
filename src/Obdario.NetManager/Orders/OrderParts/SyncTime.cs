using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Util;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Sets the module (hybrid) clock to the PC time and records the module and PC time in DaState.
    /// </summary>
    /// <remarks>
    /// The module clock runs in UTC, as <see cref="ReadTime"/> and SyncCs3Time take it. The Crash Remote (CS-III)
    /// clock is not set here: OrderBuilder adds SyncCs3Time right after this part where the module has a CS-III.
    /// </remarks>
    internal class SyncTime : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Deviation of the module clock right after the write that still counts as synchronised
        private static readonly TimeSpan MaxDeviation = TimeSpan.FromSeconds(5);

        private readonly DataSetDa.DaStateRow _stateRow;
        private readonly bool _cs3Equipped;
        private int _stepProgress;

        public SyncTime(DataSetDa.DaStateRow stateRow, bool cs3Equipped) : base(OrderTypes.TimeSync)
        {
            _stateRow = stateRow;
            _cs3Equipped = cs3Equipped;
        }

        public override void Execute()
        {
            DateTime pcTime = DateTime.UtcNow;
            Log.InfoFormat("Setting module clock to {0:yyyy-MM-dd HH:mm:ss} UTC{1}", pcTime,
                _cs3Equipped ? " (the CS-III clock is set by SyncCs3Time)" : "");
            Connection.WriteClock(pcTime);
            _stepProgress++;

            _stateRow.HybridTime = MekmHelper.ReadClockMekmCompatible(Connection);
            _stateRow.PcTime = DateTime.UtcNow;
            _stepProgress++;

            TimeSpan deviation = _stateRow.HybridTime - _stateRow.PcTime;
            if (deviation.Duration() > MaxDeviation)
            {
                Log.WarnFormat("Module clock reads {0:yyyy-MM-dd HH:mm:ss} after sync, {1:F0} s off the PC time",
                    _stateRow.HybridTime, deviation.TotalSeconds);
            }
        }

        public override int GetStepProgress()
        {
            return _stepProgress;
        }

        public override int GetStepCount()
        {
            return 2;
        }
    }
}
