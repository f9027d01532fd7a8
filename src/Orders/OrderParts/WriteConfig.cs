using System.Reflection;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class WriteConfig : OrderPart
    {
        private static readonly WriteConfigStep[] Steps =
        {
            WriteConfigStep.ReadConfigByte,
            WriteConfigStep.WriteConfigByte,
            WriteConfigStep.SetRelaisTime,
            WriteConfigStep.WriteDmTimes,
            WriteConfigStep.SetRelaisAnsTime,
            WriteConfigStep.WriteEventsTimer
        };

        private readonly DataSetDa.DaUpdateRow _updateRow;
        private readonly DataSetDa.DaConfigurationRow _configRow;

        private int _stepProgress;
        private byte? _moduleConfigByte;

        public WriteConfig(DataSetDa.DaUpdateRow updateRow, DataSetDa.DaConfigurationRow configRow,
            DataSetDa.DaStateRow stateRow) : base(OrderTypes.Config)
        {
            _updateRow = updateRow;
            _configRow = configRow;
        }

        public override bool IsObsolete()
        {
            if (Context.UpdateFailed)
            {
                return true;
            }
            if (_updateRow != null && _updateRow.UpdateNr != 0 && Context.UpdateNrInModule > _updateRow.UpdateNr)
            {
                Log.WarnFormat("Config is obsolete. Update #{0}, module #{1}", _updateRow.UpdateNr, Context.UpdateNrInModule);
                InvokeDriverError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.MESSAGE,
                    DriverErrorEventArgs.DriverErrorType.CellsOrderObsolete, _updateRow.UpdateNr, _updateRow.NeedUpdateNr,
                    Context.UpdateNrInModule));
                Context.UpdateFailed = true;
                return true;
            }
            return false;
        }

        public override void Execute()
        {
            Log.InfoFormat("Writing configuration of module {0}", Connection.ModuleAddress);
            foreach (WriteConfigStep step in Steps)
            {
                CheckForAbort();
                try
                {
                    ExecuteStep(step);
                }
                catch (CommandNotSupportedException)
                {
                    ReportNotSupported(step);
                }
                _stepProgress++;
                InvokeProgressChanged();
            }
        }

        private void ExecuteStep(WriteConfigStep step)
        {
            switch (step)
            {
                case WriteConfigStep.ReadConfigByte:
                    if (!_configRow.IsConfigByteNull())
                    {
                        _moduleConfigByte = Connection.ReadConfigByte();
                    }
                    break;

                case WriteConfigStep.WriteConfigByte:
                    // not read: not asked for or not supported
                    if (_moduleConfigByte != null && _moduleConfigByte != _configRow.ConfigByte)
                    {
                        Log.DebugFormat("Config byte: {0:X2} -> {1:X2}", _moduleConfigByte, _configRow.ConfigByte);
                        Connection.WriteConfigByte(_configRow.ConfigByte);
                    }
                    break;

                case WriteConfigStep.SetRelaisTime:
                    if (!_configRow.IsRelaisTimeNull())
                    {
                        Connection.WriteRelaisTime(_configRow.RelaisTime);
                    }
                    break;

                case WriteConfigStep.WriteDmTimes:
                    if (!_configRow.IsDmTimesNull())
                    {
                        Connection.WriteDmTimes(_configRow.DmTimes);
                    }
                    break;

                case WriteConfigStep.SetRelaisAnsTime:
                    if (!_configRow.IsRelaisAnsTimeNull())
                    {
                        if (Connection.Capabilities.SupportsTwoRelaisCommands())
                        {
                            Connection.WriteRelaisAnsTime(_configRow.RelaisAnsTime);
                        }
                        else
                        {
                            ReportNotSupported(step);
                        }
                    }
                    break;

                case WriteConfigStep.WriteEventsTimer:
                    if (!_configRow.IsEventsTimerConfigNull())
                    {
                        if (FlashHybridOrSmartLockFirmware.HasEventsTimer(Connection.HybridType, Connection.HybridVersion))
                        {
                            Connection.WriteEventsTimer(new EventsTimerConfiguration(_configRow.EventsTimerConfig));
                        }
                        else
                        {
                            ReportNotSupported(step);
                        }
                    }
                    break;
            }
        }

        private void ReportNotSupported(WriteConfigStep step)
        {
            Log.WarnFormat("{0} not supported by hybrid type {1} version {2}", step, Connection.HybridType,
                Connection.HybridVersion);
            InvokeDriverError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING,
                DriverErrorEventArgs.DriverErrorType.InsufficientHardwareCapabilities, step.ToString()));
        }

        public override int GetStepProgress()
        {
            return _stepProgress;
        }

        public override int GetStepCount()
        {
            return Steps.Length;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
