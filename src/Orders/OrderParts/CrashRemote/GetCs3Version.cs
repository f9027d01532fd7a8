using System;
using log4net;
using System.Reflection;
using MekmDataSetDa;
using OBRELIA.Obdario.Hybrid;
using OrderTypes = OBRELIA.Obdario.NetManager.Mekm.OrderTypes;
using OBRELIA.Obdario.NetManager.Driver;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote
{
    internal class GetCs3Version : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataSetDa.DaStateRow _stateRow;

        public GetCs3Version(DataSetDa.DaStateRow stateRow)
            : base(OrderTypes.None)
        {
            _stateRow = stateRow;
        }

        public override void Execute()
        {
            string longVersion;
            try
            {
                longVersion = Connection.Cs3ReadModuleID();
            }
            catch (SubModuleNotRespondingException)
            {
                // When the module does not respond, a warning driver error is raised and both
                // version fields stay unchanged.
                Log.Warn("Crash Remote is not responding");
                InvokeDriverError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING, DriverErrorEventArgs.DriverErrorType.Cs3Timeout));
                return;
            }
            Log.Info("Crash Remote Version: " + longVersion);
            String shortVersion = longVersion;
            // The short version is cut at the last " * ", so "A * B * C" becomes "A * B". A
            // version without " * " is kept whole.
            int starPos = shortVersion.LastIndexOf(" * ", StringComparison.Ordinal);
            if (starPos > -1)
            {
                shortVersion = shortVersion.Substring(0, starPos);
            }
            // Appends to versions already stored by other parts. An empty value gives "CS3:x", and
            // "X" gives "X;CS3:x". Running this twice appends a second CS3 entry.
            _stateRow.DeviceVersion = String.IsNullOrEmpty(_stateRow.DeviceVersion)
                ? "CS3:" + shortVersion
                : (_stateRow.DeviceVersion + ";CS3:" + shortVersion);
            // Long versions are joined line by line in the same way.
            _stateRow.DeviceVersionLong = _stateRow.IsDeviceVersionLongNull()
                ? longVersion
                : (_stateRow.DeviceVersionLong + Environment.NewLine + longVersion);
        }

        public override int GetStepCount()
        {
            return 1;
        }
    }
}
