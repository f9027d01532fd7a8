/*
 * Lookups keyed by module address and database id, plus a transponder-to-person-name query and a
 * sink for reported module positions.
 */
using System.Collections.Generic;

namespace OBRELIA.Obdario.NetManager
{
    public interface INetManagerDataProvider
    {
        string GetModuleName(uint moduleAddress, int dbId);
        bool IsModuleCurrentlyNeeded(uint moduleAddress, string gpsPosition, bool supportsGpsLog);
        IEnumerable<string> GetModuleStatusIcons(uint moduleAddress, int dbId);
        string GetPersonNameByTransponder(long transponderId);
        void ReportModulePosition(uint moduleAddress, int dbId, string positionText);
    }
}
