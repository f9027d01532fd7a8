/*
 * Sets or clears repair mode on the module, and the flag decides the order type. Modules without
 * F10 command support get a warning log and a driver error event instead. In that case the method
 * returns without contacting the module further.
 */
using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
	internal class SetRepairMode : OrderPart
	{
		private readonly bool _activateRepairMode;

		public SetRepairMode(bool activate)
			: base(activate ? OrderTypes.SetRepairMode : OrderTypes.ClearRepairMode)
		{
		    _activateRepairMode = activate;
		}

        public override void Execute()
        {
            if (!Connection.Capabilities.SupportsF10Commands())
            {
                Log.Warn("Setting repair mode not supported by hybrid version");
                InvokeDriverError(new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING,
                    DriverErrorEventArgs.DriverErrorType.InsufficientHardwareCapabilities, "RepairMode"));
                return;
            }
			// The current module status, crash/LED status and battery value are read and passed
			// back together with the flag. A reply without battery data raises an exception before
			// anything is written.
			var status = Connection.GetExtendedModuleStatus();
			if (status.Battery == null)
			{
				throw new Exception("Illegal state: No battery state returned");
			}
			Connection.SetRelaisAndLed(status.ModuleStatus, status.CrashAndLedStatus, status.Battery, _activateRepairMode);
		}

        public override int GetStepCount()
        {
            return 2;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
