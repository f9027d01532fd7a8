/*
 * Two order exceptions with fixed messages: one is a ModuleChangedException, and the other an
 * OrderAbortedException raised after flashing an unknown module.
 */
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Mekm
{
    public class WrongModuleFlashedException : ModuleChangedException
    {
        public WrongModuleFlashedException() : base("Flashed wrong module")
        {
        }
    }

    public class UnknownModuleFlashedException : OrderAbortedException
    {
        public UnknownModuleFlashedException() : base("Aborting order after flashing unknown module")
        {
        }
    }
}
