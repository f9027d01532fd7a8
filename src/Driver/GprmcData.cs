using System;
using System.Globalization;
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

        /// <summary>
        /// Parses an NMEA $GPRMC sentence (time, validity, latitude, longitude, speed in knots, bearing, date).
        /// </summary>
        public static GprmcData FromString(string sentence)
        {
            // Everything from '*' on is dropped, so the checksum never reaches the fields; field 9
            // is the date, hence at least ten fields.
            var fields = sentence.Split('*')[0].Split(',');
            if (fields.Length < 10 || fields[0] != "$GPRMC")
            {
                throw new FormatException("Not a GPRMC sentence: " + sentence);
            }
            // Date ddMMyy plus time hhmmss with fractional seconds cut, e.g. "230394" +
            // "123519.00" gives 1994-03-23 12:35:19 UTC.
            var time = fields[1].Length == 0 || fields[9].Length == 0 ? default(DateTime) // no fix: time and date empty
                : DateTime.ParseExact(fields[9] + fields[1].Split('.')[0], "ddMMyyHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            // Only status "A" counts as valid; empty fields give 0, so a sentence without fix
            // yields position 0,0 and the default time.
            return new GprmcData
            {
                Time = time,
                IsValid = fields[2] == "A",
                Latitude = ParseCoordinate(fields[3], fields[4] == "S"),
                Longitude = ParseCoordinate(fields[5], fields[6] == "W"),
                SpeedInKnots = fields[7].Length == 0 ? 0 : double.Parse(fields[7], CultureInfo.InvariantCulture),
                Bearing = fields[8].Length == 0 ? 0 : double.Parse(fields[8], CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// NMEA gives ddmm.mmmm: 4807.038 becomes 48 + 7.038/60 = 48.1173; south and west turn
        /// negative.
        /// </summary>
        private static double ParseCoordinate(string value, bool negative)
        {
            if (value.Length == 0)
            {
                return 0;
            }
            var raw = double.Parse(value, CultureInfo.InvariantCulture);
            var degrees = Math.Floor(raw / 100) + (raw % 100) / 60;
            return negative ? -degrees : degrees;
        }

        /// <summary>
        /// The position as MEKM's position text: latitude;longitude in decimal degrees, then the UTC time.
        /// </summary>
        public string ToMekmString()
        {
            // Invariant culture keeps '.' as decimal separator next to ';', e.g.
            // "48.117300;11.516667;1994-03-23 12:35:19".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.000000};{1:0.000000};{2:yyyy-MM-dd HH:mm:ss}", Latitude, Longitude, Time);
        }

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
