using System;
using System.Collections.Generic;
using System.Reflection;
using OBRELIA.Obdario.IndoorLocator.Api;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Util;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// Keeps the time of the next connect attempt for each module address. Every read and write of
    /// TargetHosts locks on the dictionary itself.
    /// </summary>
    public abstract class AbstractPollingDriver : ObreliaDriver
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected internal Dictionary<ModuleAddress, DateTime> TargetHosts = new Dictionary<ModuleAddress, DateTime>();

        internal AbstractPollingDriver(string mekmName, Guid mekmId, bool fetchAccInfo, bool performAccConfig):
            base(mekmName, mekmId, false, fetchAccInfo, performAccConfig) { }

	    /// <summary>
	    /// A module seen for the first time gets the current time as its next try. This entry also
	    /// registers the module, so later ScheduleNextConnectTry calls for it take effect.
	    /// </summary>
	    protected void SendModuleInfo(ModuleAddress moduleAddress, ModuleInfoEventArgs.ModuleAction currentAction)
	    {
		    DateTime nextTry;
		    lock (TargetHosts)
		    {
			    if (!TargetHosts.ContainsKey(moduleAddress))
			    {
				    TargetHosts[moduleAddress] = DateTime.Now;
			    }
			    nextTry = TargetHosts[moduleAddress];
		    }
		    var arg = new ModuleInfoEventArgs(moduleAddress, currentAction, nextTry);
		    Log.Debug($"NextConnectTry suggested {arg.NextConnectTry}");
		    TriggerModuleInfo(arg);
	    }

	    /// <summary>
	    /// Only modules that already have an entry are updated. Unknown addresses are ignored, so
	    /// an entry has to exist before a schedule can be set.
	    /// </summary>
	    protected override void ScheduleNextConnectTry(ModuleAddress remoteAddress, DateTime nextTry)
	    {
		    lock (TargetHosts)
		    {
			    if (!TargetHosts.ContainsKey(remoteAddress)) return;  // Driver is not handling this remote module
			    if (TargetHosts[remoteAddress] != nextTry)  // Log for non-initial triggers
			    {
				    Log.Debug($"Next scheduled connect changed to {nextTry}");
			    }
			    TargetHosts[remoteAddress] = nextTry;
		    }
	    }
    }
}
