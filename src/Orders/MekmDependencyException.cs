using System;

namespace OBRELIA.Obdario.NetManager.Orders
{
    /// <summary>
    /// Carries no message or inner exception, so only the type identifies the failure.
    /// </summary>
    class MekmDependencyException : Exception
    {
        public MekmDependencyException()
        {
        }
    }
}
