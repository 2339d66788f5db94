/*
 * StructureMap registry for the plugin; its constructor registers nothing.
 */
namespace CylaLia.Gateway.Plugin
{
    using StructureMap;

    public class ProxyPluginRegistry : Registry
    {
        public ProxyPluginRegistry()
        {
        }
    }
}
