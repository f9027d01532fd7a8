/*
 * Preloads fixed address prefixes. AddEntry strips the colons, so each becomes an anchored regex
 * matched against the colon-free PhysicalAddress text.
 */
namespace OBRELIA.Obdario.NetManager.Driver.Bluetooth
{
    class DefaultBluetoothMacFilter : MacFilter
    {
        public DefaultBluetoothMacFilter()
        {
            AddEntry("^00:0B:53:");
            AddEntry("^00:01:95:");
            AddEntry("^44:C1:5C");
            AddEntry("^84:DD:20");
            AddEntry("^EC:24:B8");
            AddEntry("^50:72:24");
            AddEntry("^00:80:25");
            AddEntry("^F8:33:31");
        }
    }
}
