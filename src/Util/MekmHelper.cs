/*
 * Extension on HybridConnection that reads the module clock and, when ReadClock throws
 * FormatException, returns midnight on 1 January 2000 instead.
 */
using System;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Util
{
    internal static class MekmHelper
    {
        internal static DateTime ReadClockMekmCompatible(this HybridConnection connection)
        {
            try
            {
                return connection.ReadClock();
            }
            catch (FormatException)
            {
                return new DateTime(2000, 1, 1, 0, 0, 0);
            }
        }
    }
}
