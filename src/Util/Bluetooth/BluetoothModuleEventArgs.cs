/*
 * Carries a module address and, for inquiry results, its class-of-device string.
 */
using System;
using OBRELIA.Obdario.NetManager.Driver;

namespace OBRELIA.Obdario.NetManager.Util.Bluetooth
{
    public class BluetoothModuleEventArgs : EventArgs
    {
        public BluetoothAddress Address { get; set; }
        public string CoD { get; set; }
    }
}
