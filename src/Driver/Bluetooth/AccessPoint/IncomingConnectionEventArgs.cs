/*
 * Carries the address of a module that connected, and its connection, to subscribers of an
 * incoming-connection event; both values are set only in the constructor.
 */
using System;
using OBRELIA.Obdario.CrashRemote;

namespace OBRELIA.Obdario.NetManager.Driver.Bluetooth.AccessPoint
{
    class IncomingConnectionEventArgs : EventArgs
    {
        // Parameter

        public ModuleAddress ModuleAddress { get; private set; }

        // Result

        public IoControllerConnection ModuleConnection { get; private set; }

        // Constructor

        public IncomingConnectionEventArgs(ModuleAddress moduleAddress, IoControllerConnection connection)
        {
            ModuleAddress = moduleAddress;
            ModuleConnection = connection;
        }
    }
}
