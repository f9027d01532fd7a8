using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Writes the MEKM master (ident) entry on first init or module change: the module belongs to the MEKM database
    /// <c>databaseId</c> from now on.
    /// </summary>
    /// <remarks>
    /// The update number written is the one the order's update builds on (DaUpdate.NeedUpdateNr, 0 without DaUpdate),
    /// so the update parts of the same order are neither obsolete nor blocked, and CommitUpdate raises it to
    /// DaUpdate.UpdateNr once the update is written. The timestamp is the module clock, as CommitUpdate takes it
    /// (SyncTime has just set it). Marks FirstInit or ModuleChange done, whichever the order has.
    /// </remarks>
    internal class InitMekmIdentTransponder : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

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
            if (_databaseId == 0)
            {
                Log.Warn("DaState.DatabaseID is 0, the module will not be recognized as a MEKM module");
            }

            DateTime clock = Connection.ReadClock();
            _stepProgress++;

            int updateNr = _updateRow != null ? _updateRow.NeedUpdateNr : 0;
            Connection.WriteMekmMaster(new MekmMasterEntry(_databaseId, updateNr, clock));
            _stepProgress++;

            MekmMasterEntry written = Connection.ReadMekmMaster();
            _stepProgress++;
            if (written.MekmDbId != _databaseId || written.UpdateNr != updateNr)
            {
                throw new ModuleErrorException(string.Format(
                    "MEKM master entry reads db id {0}, update #{1} after writing db id {2}, update #{3}",
                    written.MekmDbId, written.UpdateNr, _databaseId, updateNr));
            }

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
            return 3;
        }
    }
}
