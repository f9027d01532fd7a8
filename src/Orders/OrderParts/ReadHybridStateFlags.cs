using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    class ReadHybridStateFlags : OrderPart
    {
        private MekmDataSetDa.DataSetDa.DaStateRow _daStateRow;

        public ReadHybridStateFlags(MekmDataSetDa.DataSetDa.DaStateRow daStateRow)
            : base(OrderTypes.None)
        {
            this._daStateRow = daStateRow;
        }

        public override void Execute()
        {
            Hybrid.ModuleStatus hybridStatus = Connection.GetModuleStatus();

            // Starts with no flags set, so a condition the module does not report leaves its flag
            // cleared.
            MekmHybridStateFlags state = 0;
            if (hybridStatus.IsSeated)
                state |= MekmHybridStateFlags.Seat;

            if (hybridStatus.IsLoggedOn)
                state |= MekmHybridStateFlags.LogOn;

            if (hybridStatus.IsCrash)
                state |= MekmHybridStateFlags.CrashPassive;

            // Stored as an int because the data row holds the flags as a plain number.
            _daStateRow.HybridStateFlags = (int)state;
        }

        public override int GetStepCount()
        {
            return 0;
        }
    }
}
