using System;

namespace eComShipping
{
    /// <summary>
    /// Great-circle distance between two points given in degrees of latitude and longitude.
    /// </summary>
    public static class GeoCodeCalc
    {
        public static double CalcDistance(double lat1, double lng1, double lat2, double lng2,
            GeoCodeCalcMeasurement measurement = GeoCodeCalcMeasurement.Miles)
        {
            // Earth radius: 3956 for miles, 6367 (kilometres) for any other measurement.
            double radius = measurement == GeoCodeCalcMeasurement.Miles ? 3956.0 : 6367.0;
            double dLat = toRadian(lat2 - lat1);
            double dLng = toRadian(lng2 - lng1);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) +
                Math.Cos(toRadian(lat1)) * Math.Cos(toRadian(lat2)) * Math.Pow(Math.Sin(dLng / 2), 2);
            // Math.Min keeps rounding from pushing sqrt(a) above 1, where Asin gives NaN. Example:
            // (0,0) to (0,1) gives a ≈ 7.615e-5, so about 69.04 miles.
            return radius * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        private static double toRadian(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
