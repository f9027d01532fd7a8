using System;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;
using log4net;
using System.Reflection;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Finishes with writing the updateNr to MEKM
    /// </summary>
    class CommitUpdate : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly MekmDataSetDa.DataSetDa.DaUpdateRow _updateRow;

        public CommitUpdate(MekmDataSetDa.DataSetDa.DaUpdateRow updateRow)
            : base(OrderTypes.None)
        {
            this._updateRow = updateRow;
        }

        /// <summary>
        /// Skipped once the update has failed, so a failed update never gets its number committed
        /// to the module.
        /// </summary>
        public override bool IsObsolete()
        {
            return Context.UpdateFailed;
        }

        public override void Execute()
        {
            DateTime? clock = Connection.ReadClock();
            if (!clock.HasValue)
                throw new FormatException("Hybrid time format");

            // Read first so the stored MekmDbId is kept; only the update number and the module
            // clock time are replaced.
            var mekmMaster = Connection.ReadMekmMaster();
            mekmMaster = new MekmMasterEntry(mekmMaster.MekmDbId, _updateRow.UpdateNr, clock.Value);
            Connection.WriteMekmMaster(mekmMaster);

            // Reached only after the write succeeded; an exception above leaves the row's Done
            // flag false.
            Context.UpdateNrInModule = _updateRow.UpdateNr;
            _updateRow.Done = true;
            Log.Info(string.Format("Comitted update #{0}", _updateRow.UpdateNr));
        }

        public override int GetStepCount()
        {
            return 3;
        }


    }
}
