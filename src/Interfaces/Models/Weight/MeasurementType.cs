/*
 * Tells a plain reading from a stable one: Weight is 0, StableWeight is 1.
 */
namespace CylaLia.Gateway.Plugin.Interfaces.Models.Weight
{
    public enum MeasurementType
    {
        Weight,
        StableWeight
    }
}
