using log4net;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Util;
using System;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    class ReadTime : OrderPart
    {
        private readonly MekmDataSetDa.DataSetDa.DaStateRow _stateRow;

        public ReadTime(MekmDataSetDa.DataSetDa.DaStateRow stateRow)
            : base(OrderTypes.None)
        {
            _stateRow = stateRow;
        }

        /// <summary>
        /// Module time and PC time are taken back to back so the two can be compared; PcTime is
        /// UTC.
        /// </summary>
        public override void Execute()
        {
            _stateRow.HybridTime = MekmHelper.ReadClockMekmCompatible(Connection);
            _stateRow.PcTime = DateTime.UtcNow;
        }

        public override int GetStepCount()
        {
            return 1;
        }

    }
}
