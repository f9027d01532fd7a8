using System;
using OBRELIA.Obdario.CrashRemote;

namespace OBRELIA.Obdario.NetManager.Driver
{
    public class GprmcData
    {
        public DateTime Time { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double SpeedInKnots { get; set; }
        public double Bearing { get; set; }
        public bool IsValid { get; set; }

        public static GprmcData FromMekmCommon(IGprmcData input)
        {
            return new GprmcData
            {
                Time = input.Time,
                Latitude = input.Latitude,
                Longitude = input.Longitude,
                SpeedInKnots = input.SpeedInKnots,
                Bearing = input.Bearing,
                IsValid = input.IsValid
            };
        }
    }
}
