/*
 * Writes two fixed transponder entries, one Supervisor and one FreeUser, to modules whose
 * capabilities report App and 0815 transponders.
 */
using System;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// If the module supports App or 0815 Transponder, these get added here.
    /// </summary>
    internal class WritePredefinedTransponders : OrderPart
    {
        public WritePredefinedTransponders() : base(Mekm.OrderTypes.None)
        {
        }

        public override bool IsObsolete()
        {
            // Connection.Capabilities must be non-null here; modules without these transponders
            // skip the part.
            if (Connection.Capabilities.HasAppAnd0815Transponders() == false)
            {
                return true;
            }
            return base.IsObsolete();
        }

        public override void Execute()
        {
            // Two writes, matching the step count of 2.
            Connection.WriteEEPromData12ByteTransponder(2, 258, true, true, Hybrid.UserType.Supervisor, new DateTime(2063, 12, 29));
            Connection.WriteEEPromData12ByteTransponder(3, 259, true, true, Hybrid.UserType.FreeUser, new DateTime(2000, 1, 1));
        }

        public override int GetStepCount()
        {
            return 2;
        }
    }
}
