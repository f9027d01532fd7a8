using System;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote
{
    class SyncCs3Time : OrderPart
    {
        public SyncCs3Time() :
            base(OrderTypes.TimeSync)
        {
        }

        public override void Execute()
        {
            // The module clock is set from UTC, not local time.
            Connection.Cs3SetClock(DateTime.UtcNow);
        }

        public override int GetStepCount()
        {
            return 1;
        }
    }
}
