using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Reads the module state (<see cref="MekmHybridState"/>) before or after the order into DaState.HybridStateBefore
    /// or DaState.HybridStateAfter.
    /// </summary>
    /// <remarks>
    /// Modules with the extended status tell active from passive crash; with the plain status a crash counts as
    /// passive (as ConnectionProxy.ReadCrashDetail does). After the order, a crash that was there before the order and
    /// is gone now is reported as <see cref="MekmHybridState.CrashReset"/>.
    /// </remarks>
    internal class GetStatus : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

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

            if (_target == StatusTargetField.BeforeOrder)
            {
                _stateRow.HybridStateBefore = (int)state;
            }
            else
            {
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
            if (Connection.Capabilities != null && Connection.Capabilities.SupportsTwoRelaisCommands())
            {
                GetExtendedModuleStatusResponse status = Connection.GetExtendedModuleStatus();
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

            ModuleStatus moduleStatus = Connection.GetModuleStatus();
            if (moduleStatus.IsCrash)
            {
                return MekmHybridState.CrashPassive;
            }
            return moduleStatus.IsLoggedOn ? MekmHybridState.LogOn : MekmHybridState.Idle;
        }

        private bool WasCrashBeforeOrder()
        {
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
    }
}
