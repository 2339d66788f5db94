/*
 * Extends a reading with the scale's ID and its measurement type; the constructor copies Weight
 * and Unit from the given reading.
 */
namespace CylaLia.Gateway.Plugin.Interfaces.Models.Weight
{
    public class WeightMeasurementExtended : WeightMeasurement
    {
        public WeightMeasurementExtended(WeightMeasurement measurement)
        {
            Weight = measurement.Weight;
            Unit = measurement.Unit;
        }

        public string WightId { get; set; }
        public MeasurementType MeasurementType { get; set; }
    }
}
