/*
 * Two enum values that start and stop a scale's continuous mode.
 */
namespace CylaLia.Gateway.Plugin.Interfaces.Models.Weight
{
    public enum ControlInstructions
    {
        StartContiniousMode,
        StopContiniousMode
    }
}
