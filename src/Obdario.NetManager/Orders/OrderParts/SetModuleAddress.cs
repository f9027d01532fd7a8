using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Programs the module address MEKM assigned to the module (DaState.HybridID) on first init or module change.
    /// </summary>
    internal class SetModuleAddress : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly uint _moduleAddress;

        public SetModuleAddress(uint moduleAddress) : base(OrderTypes.None)
        {
            _moduleAddress = moduleAddress;
        }

        public override void Execute()
        {
            if (_moduleAddress == 0)
            {
                throw new ArgumentOutOfRangeException("moduleAddress", "DaState.HybridID 0 is no module address");
            }

            Log.InfoFormat("Programming module address {0} (module had {1})", _moduleAddress, Connection.ModuleAddress);
            Connection.ProgramModuleAddress(_moduleAddress);
        }

        public override int GetStepCount()
        {
            return 1;
        }
    }
}
