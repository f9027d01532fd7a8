using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    class ReadBtr : OrderPart
    {
        private readonly MekmDataSetDa.DataSetDa.DaStateRow _daStateRow;

        public ReadBtr(MekmDataSetDa.DataSetDa.DaStateRow daStateRow)
            : base(OrderTypes.ReadBtr)
        {
            this._daStateRow = daStateRow;
        }

        /// <summary>
        /// Fills both counters of the state row from the module, one step per read.
        /// </summary>
        public override void Execute()
        {
            _daStateRow.RuntimeCounter = Connection.ReadBtrCount();
            _daStateRow.EffectiveCounter = Connection.ReadEffBtrCount();
        }

        public override int GetStepCount()
        {
            return 2;
        }
    }
}
