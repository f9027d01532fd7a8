/*
 * Reads the module's status into a DaState row. All nullable status columns are cleared first.
 * They are then filled from the extended status when the module supports two-relay commands;
 * otherwise only HWStateD0 is filled, from the regular status. Any column the module did not
 * report therefore stays null instead of holding an earlier value.
 */
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Driver;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
	internal class GetExtendedStatus : OrderPart
	{
		private readonly DataSetDa.DaStateRow _stateRow;

		public GetExtendedStatus(DataSetDa.DaStateRow stateRow) : base(OrderTypes.None)
		{
			_stateRow = stateRow;
		}

		public override void Execute()
		{
			_stateRow.SetRepairModeNull();
			_stateRow.SetBatteryStateNull();
			_stateRow.SetUvvStateNull();
			_stateRow.SetBtrAlarmStateNull();
			_stateRow.SetEffAlarmStateNull();
			_stateRow.SetHWStateD0Null();
			_stateRow.SetHWStateD1Null();
			_stateRow.SetHWStateD2Null();
			_stateRow.SetHWStateD6Null();
			_stateRow.SetHWStateD7Null();

            // D0 to D2 are always written in this branch; everything else depends on whether the
            // reply carries battery data.
            if (Connection.Capabilities.SupportsTwoRelaisCommands())
            {
                GetExtendedModuleStatusResponse status = Connection.GetExtendedModuleStatus();
                
                _stateRow.HWStateD0 = (byte) status.ModuleStatus.RawStatus;
                _stateRow.HWStateD1 = (byte)status.StatusAddress;
                _stateRow.HWStateD2 = (byte)status.CrashAndLedStatus;

                // Without battery data this block is skipped, so RepairMode, BatteryState, the
                // three timer states, D6 and D7 all remain null. Each timer state is also set only
                // when its own value is present.
                if (status.Battery != null)
                {
                    _stateRow.RepairMode = status.RepairMode;
                    _stateRow.BatteryState = (byte)status.Battery;

                    if (status.MaintenanceTimerDue != null)
                    {
                        _stateRow.UvvState = (byte) status.MaintenanceTimerDue;
                    }

                    if (status.MaintenanceTimerBhz != null)
                    {
                        _stateRow.BtrAlarmState = (byte) status.MaintenanceTimerBhz;
                    }

                    if (status.MaintenanceTimerEffBhz != null)
                    {
                        _stateRow.EffAlarmState = (byte) status.MaintenanceTimerEffBhz;
                    }

                    _stateRow.HWStateD6 = status.D6Data;
                    _stateRow.HWStateD7 = status.D7Data;
                }
            }
            else
            {
                // In this fallback only HWStateD0 is set; all other columns stay null from the
                // reset above.
                Log.Warn("Module does not support extended status, fetching regular status");

                ModuleStatus status = Connection.GetModuleStatus();
                _stateRow.HWStateD0 = (byte) status.RawStatus;
            }
		}

		public override int GetStepCount()
		{
			return 1;
		}

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
