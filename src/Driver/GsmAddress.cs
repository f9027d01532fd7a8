using System;

namespace OBRELIA.Obdario.NetManager.Driver
{
    public class GsmAddress : ModuleAddress, IEquatable<GsmAddress>
    {
        public string PhoneNumber { get; private set; }

        public GsmAddress(string phoneNumber)
        {
            PhoneNumber = phoneNumber;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return PhoneNumber;
        }

        public bool Equals(GsmAddress other)
        {
            return (PhoneNumber != null) && (PhoneNumber.Equals(other.PhoneNumber));
        }
    }
}
