/*
 * Probing strategy for SmartLock hybrids. It uses a single 115200 baud, 2-stop-bit setting, treats
 * every configuration as a bootloader candidate, and marks each connection to expect the AtMega
 * bootloader. Probe packets alternate between a module-address request and a bootloader version
 * request, driven by a per-instance counter, so successive calls on one instance depend on each
 * other.
 */
using System;
using System.Collections.Generic;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver.Impl.Util;

namespace OBRELIA.Obdario.NetManager.HybridTypeStrategy.Impl
{
    /*
     * SmartLockException, SmartLockControl
     */
    public class SmartLockStrategy : HybridTypeStrategy
    {
        /// <summary>
        /// Index of the next probe packet to send; it stays 0 or 1 through the modulo step in
        /// GetNextProbePacket.
        /// </summary>
        private int _nextProbePacket = 0;

        internal override bool SupportsHybrid(byte type, byte version)
        {
            return HybridCapabilities.ForVersion(type, version).IsSmartLock();
        }

        internal override List<SerialConfig> GetSerialConfig()
        {
            return new List<SerialConfig>()
            {
                new SerialConfig {Baudrate = 115200, StopBits = 2}
            };
        }


        internal override bool UsesPeriodicDtrReset => false;

        internal override bool CheckForBootloaderAtThisConfig(SerialConfig config)
        {
            // bootloader is always running.
            return true;
        }

        /// <summary>
        /// Sets ExpectAtMegaBootloader on each connection handed in; the base implementation leaves
        /// connections unchanged.
        /// </summary>
        internal override void ConfigureConnection(HybridConnection connection)
        {
            connection.ExpectAtMegaBootloader = true;
        }

        /// <summary>
        /// Calls alternate: the first returns the module-address command, the second the bootloader
        /// version command, and the third starts over with the address command.
        /// </summary>
        internal override byte[] GetNextProbePacket()
        {
            byte[] packet;
            switch (_nextProbePacket)
            {
                case 0:
                    packet = HybridProtocol.BuildGetModuleAddressCommand();
                    break;
                case 1:
                    packet = AtMegaProtocol.BuildBootloaderGetVersionCommand();
                    break;
                default:
                    throw new NotSupportedException();
            }
            _nextProbePacket = (_nextProbePacket + 1)%2;
            return packet;
        }

        internal override string GetFtdiDescription()
        {
            return "D+M ProgramCableIR";
        }
    }
}
