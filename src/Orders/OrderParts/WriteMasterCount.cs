using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    class WriteMasterCount : OrderPart
    {
        private readonly byte _targetMasterCount;

        public WriteMasterCount(MekmDataSetDa.DataSetDa.DaUpdateRow updateRow)
            : base(OrderTypes.None)
        {
           _targetMasterCount = (byte)(updateRow.MasterCount + 2);
        }

        public override bool IsObsolete()
        {
            if (Context.UpdateFailed)
                return true;

            return false;
        }

        public override void Execute()
        {
            ConfigBlock0 configBlock0 = Connection.ReadConfigBlock0();
            ConfigBlock1 configBlock1 = Connection.ReadConfigBlock1(configBlock0.ConfigBlock1Address);
            if (configBlock1.MasterCount != _targetMasterCount)
            {
                configBlock1.MasterCount = _targetMasterCount;
                Connection.WriteConfigBlock1(configBlock0.ConfigBlock1Address, configBlock1);
            }
        }

        public override int GetStepCount()
        {
            return 3;
        }


    }
}
