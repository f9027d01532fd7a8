/*
 * Reads the module's hybrid state and stores it in the DaState row, either as the state before the
 * order or as the state after it, depending on the target field. ReadHybridState asks the extended
 * status when the module supports two-relay commands and falls back to the plain status otherwise.
 * The after-order read also consults the before-state already in the same row, so the BeforeOrder
 * part must have run first for a crash reset to be detected.
 */
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class GetStatus : OrderPart
    {
        private readonly StatusTargetField _target;
        private readonly DataSetDa.DaStateRow _stateRow;

        public GetStatus(StatusTargetField target, DataSetDa.DaStateRow stateRow) : base(OrderTypes.GetStatus)
        {
            _target = target;
            _stateRow = stateRow;
        }

        public override void Execute()
        {
            MekmHybridState state = ReadHybridState();

            // Only the after-order read compares against the stored before-state; the before read
            // stores the raw state.
            if (_target == StatusTargetField.BeforeOrder)
            {
                _stateRow.HybridStateBefore = (int)state;
            }
            else
            {
                // Example: the before-state stored CrashPassive and the module now reports Idle,
                // so the order cleared the crash and CrashReset is stored instead of Idle.
                if ((state == MekmHybridState.Idle || state == MekmHybridState.LogOn) && WasCrashBeforeOrder())
                {
                    state = MekmHybridState.CrashReset;
                }
                _stateRow.HybridStateAfter = (int)state;
            }
            Log.InfoFormat("Module state {0}: {1}", _target, state);
        }

        private MekmHybridState ReadHybridState()
        {
            if (Connection.Capabilities.SupportsTwoRelaisCommands())
            {
                GetExtendedModuleStatusResponse status = Connection.GetExtendedModuleStatus();
                // Active is tested before passive, so a status with both crash bits set yields
                // CrashActive.
                if ((byte)(status.CrashAndLedStatus & CrashAndLedStatus.ActiveCrash) > 0)
                {
                    return MekmHybridState.CrashActive;
                }
                if ((byte)(status.CrashAndLedStatus & CrashAndLedStatus.PassiveCrash) > 0)
                {
                    return MekmHybridState.CrashPassive;
                }
                return status.ModuleStatus.IsLoggedOn ? MekmHybridState.LogOn : MekmHybridState.Idle;
            }

            // the plain status tells no active crash (as ConnectionProxy.ReadCrashDetail)
            ModuleStatus moduleStatus = Connection.GetModuleStatus();
            // Any crash in the plain status maps to CrashPassive.
            if (moduleStatus.IsCrash)
            {
                return MekmHybridState.CrashPassive;
            }
            return moduleStatus.IsLoggedOn ? MekmHybridState.LogOn : MekmHybridState.Idle;
        }

        private bool WasCrashBeforeOrder()
        {
            // Null when no before-state was recorded for this row; that never counts as a crash.
            if (_stateRow.IsHybridStateBeforeNull())
            {
                return false;
            }
            var before = (MekmHybridState)_stateRow.HybridStateBefore;
            return before == MekmHybridState.CrashActive || before == MekmHybridState.CrashPassive;
        }

        public override int GetStepCount()
        {
            return 1;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
