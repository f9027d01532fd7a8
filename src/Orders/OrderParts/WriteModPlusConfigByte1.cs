/*
 * Writes the module's MEK configuration byte 1 from the dataset's configuration row, as one step
 * under OrderTypes.None.
 */
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.Hybrid.MEKHybridProtocol;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Configuration settings that should only be set once and are supposed to survive a changelog
    /// </summary>
    internal class WriteModPlusConfigByte1 : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly DataSetDa.DaConfigurationRow _daConfigurationRow;

        public WriteModPlusConfigByte1(DataSetDa.DaConfigurationRow daConfigurationRow) : base(Mekm.OrderTypes.None)
        {
            _daConfigurationRow = daConfigurationRow;
        }

        public override void Execute()
        {
            Log.Info("WriteModPlusConfigByte1");
            // The MEK_KonfigByte1 column is cast directly to ModPlusConfigByte1 and written in a
            // single command.
            Connection.WriteModPlusConfigByte1((ModPlusConfigByte1)_daConfigurationRow.MEK_KonfigByte1);
        }

        public override int GetStepCount()
        {
            return 1;
        }
    }
}
