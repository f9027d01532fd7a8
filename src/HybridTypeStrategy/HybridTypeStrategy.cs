/*
 * Base for per-family hybrid probing strategies. Subclasses supply the serial configurations to
 * try, which configuration to check for a bootloader, the probe packets and whether DTR resets are
 * periodic. By default, every hybrid type is accepted, the connection is left unchanged, and a
 * fixed FTDI description is returned.
 */
using System.Collections.Generic;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver.Impl.Util;

namespace OBRELIA.Obdario.NetManager.HybridTypeStrategy
{
    public abstract class HybridTypeStrategy
    {
        internal abstract bool UsesPeriodicDtrReset { get; }
        internal abstract List<SerialConfig> GetSerialConfig();
        internal abstract bool CheckForBootloaderAtThisConfig(SerialConfig config);
        internal abstract byte[] GetNextProbePacket();

        internal virtual bool SupportsHybrid(byte type, byte version)
        {
            return true;
        }

        internal virtual void ConfigureConnection(HybridConnection connection)
        {
        }

        internal virtual string GetFtdiDescription()
        {
            return "D+M ProgramCable";
        }
    }
}
