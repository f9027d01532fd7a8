/*
 * Probing strategy for the non-SmartLock hybrid family. It offers four serial settings, looks for
 * a bootloader at only one of them, and probes with a get-module-address command on every call.
 */
using System.Collections.Generic;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver.Impl.Util;

namespace OBRELIA.Obdario.NetManager.HybridTypeStrategy.Impl
{
    /*
     * xAccution, xLockmaster, xControl, EC440, IM440, IM2
     */
    public class GalnetorStrategy : HybridTypeStrategy
    {
        /// <summary>
        /// Accepts exactly the type and version pairs that SmartLockStrategy rejects, since both
        /// test IsSmartLock with opposite sense.
        /// </summary>
        internal override bool SupportsHybrid(byte type, byte version)
        {
            return !HybridCapabilities.ForVersion(type, version).IsSmartLock();
        }

        internal override List<SerialConfig> GetSerialConfig()
        {
            // A new list is built on each call, in this order: 115200 with 1 then 2 stop bits,
            // then 9600 with 1 then 2.
            return new List<SerialConfig>()
            {
                new SerialConfig {Baudrate = 115200, StopBits = 1},
                new SerialConfig {Baudrate = 115200, StopBits = 2},
                new SerialConfig {Baudrate = 9600, StopBits = 1},
                new SerialConfig {Baudrate = 9600, StopBits = 2}
            };
        }

        internal override bool UsesPeriodicDtrReset => true;

        /// <summary>
        /// Of the four configurations, only the third (9600 baud, 1 stop bit) answers true.
        /// </summary>
        internal override bool CheckForBootloaderAtThisConfig(SerialConfig config)
        {
            // either series uses same baudrate and just one of the two stopbits.
            // smartlockcontrol only uses 2 stopbits.
            return config.Baudrate == 9600 && config.StopBits == 1;
        }

        internal override byte[] GetNextProbePacket()
        {
            return HybridProtocol.BuildGetModuleAddressCommand();
        }
    }
}
