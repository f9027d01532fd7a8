/*
 * Shared obsolescence check for update parts, which compares the update row's numbers with the
 * module's update number stored in the shared OrderContext. Once one update is skipped, the
 * context flag makes every later update in the same context skip too.
 */
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Driver;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Base class for update order parts. Checks for obsoleteness.
    /// </summary>
    internal abstract class AbstractUpdate : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected DataSetDa.DaUpdateRow UpdateRow;

        public AbstractUpdate(DataSetDa.DaUpdateRow updateRow, Mekm.OrderTypes orderType)
            : base(orderType)
        {
            UpdateRow = updateRow;
        }

        /// <summary>
        /// Example with UpdateNr 5 and NeedUpdateNr 4: a module at 6 makes the part obsolete, a
        /// module at 4 or 5 lets it run, and a module at 3 throws MekmDependencyException. UpdateNr
        /// 0 always runs unless an earlier update failed.
        /// </summary>
        public override bool IsObsolete()
        {
            var obsolete = false;

            if (Context.UpdateFailed)
            {
                obsolete = true;
            }
            else if(UpdateRow.UpdateNr == 0)
            {
                //UpdateNumber of zero signals, that it is always OK to start an update.
                obsolete = false;
            }
            else if (Context.UpdateNrInModule > UpdateRow.UpdateNr)
            {
                obsolete = true;
            }
            else if (Context.UpdateNrInModule < UpdateRow.NeedUpdateNr)
            {
                obsolete = true;
                throw new MekmDependencyException();
            }

            if (obsolete)
            {
                Log.WarnFormat("OrderPart is obsolete. Update #{0}, needed #{1}, module #{2}", UpdateRow.UpdateNr,
                    UpdateRow.NeedUpdateNr, Context.UpdateNrInModule);
                // Reported as a message-level error, which Order writes to DaError; setting
                // UpdateFailed then skips every later update part.
                InvokeDriverError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.MESSAGE,
                    DriverErrorEventArgs.DriverErrorType.CellsOrderObsolete, UpdateRow.UpdateNr, UpdateRow.NeedUpdateNr,
                    Context.UpdateNrInModule));
                Context.UpdateFailed = true;
            }

            return obsolete;
        }
    }
}
