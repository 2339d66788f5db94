/*
 * One reading: a decimal weight and its unit as free text.
 */
namespace CylaLia.Gateway.Plugin.Interfaces.Models.Weight
{
    public class WeightMeasurement
    {
        public decimal Weight { get; set; }
        public string Unit { get; set; }
    }
}
