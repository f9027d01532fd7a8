/*
 * Erases the module's flash as an order step that has no order type of its own. A false result
 * from EraseFlash becomes a ModuleErrorException, so the failure is raised to the caller instead
 * of being ignored.
 */
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
	internal class EraseUniversalHybridLog : OrderPart
	{
		public EraseUniversalHybridLog()
			: base(OrderTypes.None)
		{
		}

        /// <exception cref="ModuleErrorException">EraseFlash failed</exception>
		public override void Execute()
		{
			if (!Connection.EraseFlash())
			{
				throw new ModuleErrorException("EraseFlash failed");
			}
		}

        public override int GetStepCount()
        {
            return 1;
        }
    }
}
