using log4net;
using MekmApi.Common;
using OBRELIA.Obdario.NetManager.Driver;

namespace OBRELIA.Obdario.NetManager
{
    public static class NetManager
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Optional. When it is null, DriverAggregation skips reporting module positions here.
        /// </summary>
        public static INetManagerDataProvider DataProvider { get; set; }

        /*
         * Methods used to report changes to status icons from GUI outside of status reporting messages from modules
         */
        public static void UpdateModuleStatusIcons(uint moduleAddress, int dbId, string[] icons)
        {
            // The service is resolved on every call. A missing registration throws to the caller.
            Log.Info("API UpdateModuleStatusIcons");
            var indoorLocatorService = IocUtil.Resolve<OBRELIA.Obdario.IndoorLocator.Api.IIndoorLocatorService>();
            indoorLocatorService.ReportModuleStatusIconsChanged(moduleAddress,dbId,icons);
        }
    }
}
