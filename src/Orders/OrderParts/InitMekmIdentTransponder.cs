/*
 * Reads the module clock and writes the MEKM master entry (database id, update number, that clock
 * time). It then records the update number in the shared Context. Progress counts two steps, one
 * after each module call, so a failing write leaves progress at 1.
 */
using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class InitMekmIdentTransponder : OrderPart
    {
        private readonly DataSetDa.DaUpdateRow _updateRow;
        private readonly int _databaseId;
        private int _stepProgress;

        public InitMekmIdentTransponder(DataSetDa.DaUpdateRow updateRow, int databaseId)
            : base(OrderTypes.FirstInit | OrderTypes.ModuleChange)
        {
            _updateRow = updateRow;
            _databaseId = databaseId;
        }

        public override void Execute()
        {
            DateTime clock = Connection.ReadClock();
            _stepProgress++;

            // the update the order's update parts build on; CommitUpdate raises it to DaUpdate.UpdateNr
            int updateNr = _updateRow != null ? _updateRow.NeedUpdateNr : 0;
            // A null update row writes update number 0.
            Connection.WriteMekmMaster(new MekmMasterEntry(_databaseId, updateNr, clock));
            _stepProgress++;

            // Set only after the write succeeded, so Context never claims an update number the
            // module did not receive.
            Context.UpdateNrInModule = updateNr;
            Log.InfoFormat("MEKM master entry written: db id {0}, update #{1}, {2:yyyy-MM-dd HH:mm:ss}",
                _databaseId, updateNr, clock);
        }

        public override int GetStepProgress()
        {
            return _stepProgress;
        }

        public override int GetStepCount()
        {
            return 2;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
