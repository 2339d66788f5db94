/*
 * Declares an empty interface, so implementing it adds no members.
 */
namespace CylaLia.Gateway.Plugin.Interfaces
{
    public interface IWeightHub
    {
    }
}
