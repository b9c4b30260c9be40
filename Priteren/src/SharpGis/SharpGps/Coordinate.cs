using System;
using System.Globalization;

namespace SharpGis.SharpGps
{
    /// <summary>
    /// A position in decimal degrees.
    /// </summary>
    public class Coordinate
    {
        private double _longitude;
        private double _latitude;

        public Coordinate(double longitude, double latitude)
        {
            _longitude = longitude;
            _latitude = latitude;
        }

        public double Longitude { get { return _longitude; } set { _longitude = value; } }
        public double Latitude { get { return _latitude; } set { _latitude = value; } }
    }

    /// <summary>
    /// Parsing helpers the NMEA sentence classes share.
    /// </summary>
    public static class GPSHandler
    {
        /// <summary>
        /// "ddmm.mmmm" (or "dddmm.mmmm") and a hemisphere letter to decimal degrees; S and W are
        /// negative.
        /// </summary>
        public static double GPSToDecimalDegrees(string DM, string Dir)
        {
            double value = double.Parse(DM, NumberStyles.Float, CultureInfo.InvariantCulture);
            double degrees = Math.Floor(value / 100);
            double result = degrees + (value - degrees * 100) / 60;
            return (Dir == "S" || Dir == "W") ? -result : result;
        }

        public static int intTryParse(string str)
        {
            int value;
            return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static bool dblTryParse(string str, out double value)
        {
            return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
