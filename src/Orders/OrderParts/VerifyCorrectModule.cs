/*
 * Checks that the connected module is the one the order expects by comparing its address and MEKM
 * database id with the DaState row. On an unknown or mismatching module it clears two flash-done
 * bits in the order row and throws. The type of exception tells the caller which case failed.
 */
using System.Reflection;
using MekmDataSetDa;
using log4net;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class VerifyCorrectModule : OrderPart
    {
        private DataSetDa.DaStateRow _daState;
        private DataSetDa.DaOrdersRow _daOrders;

        public VerifyCorrectModule(DataSetDa.DaStateRow daState, DataSetDa.DaOrdersRow daOrders) : base(OrderTypes.None)
        {
            _daState = daState;
            _daOrders = daOrders;
        }

        public override void Execute()
        {
            // Both ids being zero means the order names no module; this case is rejected before
            // the connection is initialised.
            if (_daState.HybridID == 0 && _daState.DatabaseID == 0)
            {
                ResetFlashDoneFlag();
                throw new UnknownModuleFlashedException();
            }

            Connection.ObdarioInit();

            if (Connection.ModuleAddress == _daState.HybridID && Connection.MekmMasterEntry.MekmDbId == _daState.DatabaseID)
            {
                Log.Info("Hybrid address and MEKM database id matches");
            }
            else
            {
                Log.Info("Flashed hybrid does not match the info in current order");
                ResetFlashDoneFlag();
                throw new WrongModuleFlashedException();
            }
        }

        private void ResetFlashDoneFlag()
        {
            // Clears bits 14 and 15 and keeps all other bits; for example, 0xC003 becomes 0x0003.
            _daOrders.OrderDone &= ~0xC000;
        }

        public override int GetStepCount()
        {
            return 1;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
