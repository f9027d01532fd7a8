/*
 * Constant string keys that name per-connection attributes for GPS position, cellular flag and V6
 * info response.
 */
namespace OBRELIA.Obdario.NetManager.Util
{
    class ConnectionAttribute
    {
        public ConnectionAttribute() { }

        internal static readonly string GpsPosition = "GpsPosition";
        internal static readonly string IsCellularModule = "IsCellularModule";
        internal static readonly string V6GetInfoResponse = "V6GetInfoResponse";
    }
}
