/*
 * Declares the units, miles or kilometers, for geocode distance calculations.
 */
using Swaf.BizObj;
using Swaf.BGuid;


namespace eComShipping
{
    public enum GeoCodeCalcMeasurement { Miles, Kilometers }
}
