/*
 * Clears a crash on the module as an order step, and sends the clear command only when the read
 * module status reports a crash.
 */
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
	internal class ClearCrash : OrderPart
	{
		public ClearCrash()
			: base(OrderTypes.ClearCrash)
		{
		}

		public override void Execute()
		{
			if (Connection.GetModuleStatus().IsCrash)
			{
				Connection.ClearCrash();
			}
		}

		public override int GetStepCount()
		{
			return 3;
		}
	}
}
