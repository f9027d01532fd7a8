using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;
using System;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    class WriteMekmCrashMaster : OrderPart
    {
        public WriteMekmCrashMaster()
            : base(OrderTypes.None)
        {
        }

        /// <summary>
        /// All arguments are constants, so every run writes the same entry with UserType.Valid.
        /// </summary>
        public override void Execute()
        {
            Connection.WriteEEPromData12ByteTransponder(
                0,
                0x100,
                true,
                true,
                UserType.Valid,
                new DateTime(2000, 1, 1));
        }

        public override int GetStepCount()
        {
            return 1;
        }
    }
}
