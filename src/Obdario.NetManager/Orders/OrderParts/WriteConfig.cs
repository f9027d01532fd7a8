using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Writes the module configuration of DaConfiguration step by step (<see cref="WriteConfigStep"/>): config byte,
    /// relay time, Hybrid DM times, relay alarm time and events timer.
    /// </summary>
    /// <remarks>
    /// A step whose DaConfiguration value is null leaves the module as it is. A step the module does not support is
    /// skipped with a warning (InsufficientHardwareCapabilities). The steps for the variable configuration (VDI, V6 GPS,
    /// Beladungssensor) are not supported by the driver. The configuration belongs to the order's update: the part is
    /// obsolete when the module already holds a newer update.
    /// </remarks>
    internal class WriteConfig : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly WriteConfigStep[] Steps =
        {
            WriteConfigStep.ReadConfigByte,
            WriteConfigStep.WriteConfigByte,
            WriteConfigStep.SetRelaisTime,
            WriteConfigStep.WriteDmTimes,
            WriteConfigStep.SetRelaisAnsTime,
            WriteConfigStep.WriteEventsTimer,
            WriteConfigStep.WriteVdiConfig,
            WriteConfigStep.WriteV6GpsConfig,
            WriteConfigStep.WriteBeladungssensorConfig
        };

        // Length of the events timer block (EventsTimerConfiguration)
        private const int EventsTimerConfigLength = 12;

        private readonly DataSetDa.DaUpdateRow _updateRow;
        private readonly DataSetDa.DaConfigurationRow _configRow;
        private readonly DataSetDa.DaStateRow _stateRow;

        private int _stepProgress;
        private byte? _moduleConfigByte;
        private bool _configByteNotSupported;

        public WriteConfig(DataSetDa.DaUpdateRow updateRow, DataSetDa.DaConfigurationRow configRow,
            DataSetDa.DaStateRow stateRow) : base(OrderTypes.Config)
        {
            _updateRow = updateRow;
            _configRow = configRow;
            _stateRow = stateRow;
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
            Log.InfoFormat("Writing configuration of module {0}", _stateRow != null ? _stateRow.HybridID : 0);
            foreach (WriteConfigStep step in Steps)
            {
                CheckForAbort();
                ExecuteStep(step);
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
                        try
                        {
                            _moduleConfigByte = Connection.ReadConfigByte();
                        }
                        catch (CommandNotSupportedException)
                        {
                            _configByteNotSupported = true;
                            ReportNotSupported(step);
                        }
                    }
                    break;

                case WriteConfigStep.WriteConfigByte:
                    if (!_configRow.IsConfigByteNull() && !_configByteNotSupported)
                    {
                        if (_moduleConfigByte == _configRow.ConfigByte)
                        {
                            Log.DebugFormat("Skipping write of config byte {0:X2} (not changed).", _configRow.ConfigByte);
                        }
                        else
                        {
                            Log.DebugFormat("Config byte: {0:X2} -> {1:X2}", _moduleConfigByte, _configRow.ConfigByte);
                            Connection.WriteConfigByte(_configRow.ConfigByte);
                        }
                    }
                    break;

                case WriteConfigStep.SetRelaisTime:
                    if (!_configRow.IsRelaisTimeNull())
                    {
                        try
                        {
                            Connection.WriteRelaisTime(_configRow.RelaisTime);
                        }
                        catch (CommandNotSupportedException)
                        {
                            ReportNotSupported(step);
                        }
                    }
                    break;

                case WriteConfigStep.WriteDmTimes:
                    if (!_configRow.IsDmTimesNull())
                    {
                        try
                        {
                            Connection.WriteDmTimes(_configRow.DmTimes);
                        }
                        catch (CommandNotSupportedException)
                        {
                            ReportNotSupported(step);
                        }
                    }
                    break;

                case WriteConfigStep.SetRelaisAnsTime:
                    if (!_configRow.IsRelaisAnsTimeNull())
                    {
                        if (Connection.Capabilities != null && Connection.Capabilities.SupportsTwoRelaisCommands())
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
                        byte[] eventsTimerConfig = _configRow.EventsTimerConfig;
                        if (eventsTimerConfig.Length != EventsTimerConfigLength)
                        {
                            throw new ArgumentException(string.Format(
                                "DaConfiguration.EventsTimerConfig must have {0} bytes, has {1}",
                                EventsTimerConfigLength, eventsTimerConfig.Length));
                        }
                        if (FlashHybridOrSmartLockFirmware.HasEventsTimer(Connection.HybridType, Connection.HybridVersion))
                        {
                            Connection.WriteEventsTimer(new EventsTimerConfiguration(eventsTimerConfig));
                        }
                        else
                        {
                            ReportNotSupported(step);
                        }
                    }
                    break;

                default:
                    Log.DebugFormat("Skipping {0} (variable configuration, not supported)", step);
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
    }
}
