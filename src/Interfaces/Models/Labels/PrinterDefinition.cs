/*
 * Describes a printer by nothing but its settable string ID.
 */
namespace CylaLia.Gateway.Plugin.Interfaces.Models.Labels
{
    public class PrinterDefinition
    {
        public string ID { get; set; }
    }
}
