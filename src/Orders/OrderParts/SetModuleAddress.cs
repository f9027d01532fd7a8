/*
 * Logs the module's current and new address, then programs the new module address as a single
 * step.
 */
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class SetModuleAddress : OrderPart
    {
        private readonly uint _moduleAddress;

        public SetModuleAddress(uint moduleAddress) : base(OrderTypes.None)
        {
            _moduleAddress = moduleAddress;
        }

        public override void Execute()
        {
            // Connection.ModuleAddress is read before ProgramModuleAddress, so the log shows the
            // address the module had before.
            Log.InfoFormat("Programming module address {0} (module had {1})", _moduleAddress, Connection.ModuleAddress);
            Connection.ProgramModuleAddress(_moduleAddress);
        }

        public override int GetStepCount()
        {
            return 1;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
