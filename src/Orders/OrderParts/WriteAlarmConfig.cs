/*
 * Brings the module's three sets of maintenance timer limits (runtime, effective runtime and
 * date-based) in line with a DaConfiguration row. For each set it reads the module's values and
 * replaces each one with the matching config column when that column is not null. It then bounds
 * some values and writes the set only when something changed or when the order is a first init or
 * module change. _stepProgress counts the reads and writes so that GetStepProgress can report up
 * to 6.
 */
using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class WriteAlarmConfig : OrderPart
    {
        private int _stepProgress;
        private readonly DataSetDa.DaConfigurationRow _configRow;
        private readonly bool _isFirstInitOrModuleChange;

        public WriteAlarmConfig(DataSetDa.DaConfigurationRow configRow, bool isFirstInitOrModuleChange) : base(OrderTypes.ConfigAlarm)
        {
            _configRow = configRow;
            _isFirstInitOrModuleChange = isFirstInitOrModuleChange;
        }

        public override bool IsObsolete()
        {
            // The part is treated as obsolete whenever the module lacks F10 command support.
            return !Connection.Capabilities.SupportsF10Commands();
        }

        public override void Execute()
        {
            MaintenanceTimerDurationConfig btrDurations = Connection.ReadMaintenanceTimerDuration(MaintenanceTimerType.Runtime);
            _stepProgress++;
            long btrWarning = btrDurations.WarningDuration;
            long btrAlarm = btrDurations.AlarmDuration;
            long btrOverdue = btrDurations.DueDuration;
            if (!_configRow.IsBtrWarningNull())
            {
                btrWarning = _configRow.BtrWarning;
            }
            if (!_configRow.IsBtrAlarmNull())
            {
                btrAlarm = _configRow.BtrAlarm;
            }
            if (!_configRow.IsBtrOverdueNull())
            {
                btrOverdue = _configRow.BtrOverdue;
            }
            // Only a negative warning is raised to 0, and only overdue is capped at 1099511627775;
            // the alarm value is passed on unbounded. For example, config BtrWarning -5 with
            // module limits 100/200/300 gives 0/200/300. That differs from the module, so it is
            // written.
            if (btrWarning < 0)
            {
                btrWarning = 0L;
            }
            if (btrOverdue > 1099511627775L)
            {
                btrOverdue = 1099511627775L;
            }
            // A first init or module change forces the write even when the values match the
            // module.
            if (_isFirstInitOrModuleChange || btrWarning != btrDurations.WarningDuration ||
                    btrAlarm != btrDurations.AlarmDuration || btrOverdue != btrDurations.DueDuration)
            {
                Connection.WriteMaintenanceTimerDuration(MaintenanceTimerType.Runtime, btrWarning, btrAlarm, btrOverdue);
            }
            else
            {
                Log.Debug("Skipping write of Btr maintenance timers (not changed).");
            }
            _stepProgress++;
            // The effective runtime set follows the same read, merge, bound and compare rules as
            // the runtime set.
            MaintenanceTimerDurationConfig effDurations = Connection.ReadMaintenanceTimerDuration(MaintenanceTimerType.EffectiveRuntime);
            _stepProgress++;
            long effWarning = effDurations.WarningDuration;
            long effAlarm = effDurations.AlarmDuration;
            long effOverdue = effDurations.DueDuration;
            if (!_configRow.IsEffWarningNull())
            {
                effWarning = _configRow.EffWarning;
            }
            if (!_configRow.IsEffAlarmNull())
            {
                effAlarm = _configRow.EffAlarm;
            }
            if (!_configRow.IsEffOverdueNull())
            {
                effOverdue = _configRow.EffOverdue;
            }
            if (effWarning < 0)
            {
                effWarning = 0L;
            }
            if (effOverdue > 1099511627775L)
            {
                effOverdue = 1099511627775L;
            }
            if (_isFirstInitOrModuleChange || effWarning != effDurations.WarningDuration ||
                    effAlarm != effDurations.AlarmDuration || effOverdue != effDurations.DueDuration)
            {
                Connection.WriteMaintenanceTimerDuration(MaintenanceTimerType.EffectiveRuntime, effWarning, effAlarm, effOverdue);
            }
            else
            {
                Log.Debug("Skipping write of EffBtr maintenance timers (not changed).");
            }
            _stepProgress++;
            MaintenanceTimerTimeConfig time = Connection.ReadMaintenanceTimerTime();
            _stepProgress++;
            DateTime? uvvWarning = time.WarningTime;
            DateTime? uvvAlarm = time.AlarmTime;
            DateTime? uvvOverdue = time.DueTime;
            if (!_configRow.IsUvvWarningNull())
            {
                uvvWarning = _configRow.UvvWarning;
            }
            if (!_configRow.IsUvvAlarmNull())
            {
                uvvAlarm = _configRow.UvvAlarm;
            }
            if (!_configRow.IsUvvOverdueNull())
            {
                uvvOverdue = _configRow.UvvOverdue;
            }
            // Date limits are not bounded. Since null == null counts as unchanged, limits that are
            // missing in both the module and the config lead to a skip, not an error.
            if (!_isFirstInitOrModuleChange && uvvWarning == time.WarningTime 
                && uvvAlarm == time.AlarmTime && uvvOverdue == time.DueTime)
            {
                Log.Debug("Skipping write of Uvv maintenance timers (not changed).");
            }
            else if (uvvWarning != null && uvvAlarm != null && uvvOverdue != null)
            {
                Connection.WriteMaintenanceTimerTime(uvvWarning.Value, uvvAlarm.Value, uvvOverdue.Value);
                // Only an actual write brings progress to 6; the skip branch leaves it at 5.
                _stepProgress++;
            }
            else
            {
                // This is reached when something changed, or a write is forced, but at least one
                // date is still null after merging. Nothing is written for the date set, while the
                // two duration sets have already been handled.
                throw new ArgumentNullException("Cannot write maintenance timers because of missing values");
            }
        }

        public override int GetStepProgress()
        {
            return _stepProgress;
        }

        public override int GetStepCount()
        {
            return 6;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
