/*
 * Plugin initializer with an empty constructor; its behaviour comes from PluginInitializer.
 */
using CylaLia.AppEngine.Base.Infrastructure.Plugins;

namespace CylaLia.Gateway.Plugin
{
    public class ProxyPluginInitializer : PluginInitializer
    {
        public ProxyPluginInitializer()
        {
        }
    }
}
