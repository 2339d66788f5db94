// Stand-in for the AppEngine host's base of a plug-in's initializer; the host creates it on load.
namespace CylaLia.AppEngine.Base.Infrastructure.Plugins
{
    public abstract class PluginInitializer
    {
    }
}
