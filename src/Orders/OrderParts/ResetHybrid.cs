using log4net;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using System.Reflection;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    class ResetHybrid : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public ResetHybrid()
            : base(OrderTypes.None)
        {
        }

        public override void Execute()
        {
            // A logged-on module is never reset; only a warning is logged.
            if (!Connection.GetModuleStatus().IsLoggedOn)
            {
                Connection.ResetHybrid();
            }
            else
            {
                Log.Warn("Reset aborted because module is active");
            }

            // Waits in both cases, even when the reset was skipped.
            Connection.Sleep(2000);
        }

        public override int GetStepCount()
        {
            return 16;
        }
    }
}
