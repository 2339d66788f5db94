// Stand-in for the AppEngine host program: loads a plug-in and serves its SignalR hubs
// (under /signalr) and its Web API on one HttpListener port, through OwinServer.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Owin;
using CylaLia.AppEngine.Base.Infrastructure.Plugins;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using StructureMap;

namespace CylaLia.AppEngine
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine($"AppEngine listening on {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string url, string pluginPath)
        {
            var plugin = Assembly.LoadFrom(pluginPath);
            var types = plugin.GetTypes();
            Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PluginInitializer))));
            new Container((Registry)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(Registry)))));

            GlobalHost.DependencyResolver.Register(typeof(IProtectedData), () => new OwinServer.PassThroughProtectedData());
            var config = new HttpConfiguration();
            // Only the plug-in's controllers: under Mono, scanning SignalR.Core fails on its unserved Microsoft.Owin.Security.
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(t => t.Assembly == plugin && !t.IsAbstract && typeof(ApiController).IsAssignableFrom(t)));
            config.MapHttpAttributeRoutes();
            config.EnsureInitialized();
            var webApi = new HttpMessageHandlerAdapter(null, new HttpMessageHandlerOptions
            {
                MessageHandler = new HttpServer(config),
                BufferPolicySelector = new OwinBufferPolicySelector(),
                ExceptionLogger = ExceptionServices.GetLogger(config),
                ExceptionHandler = ExceptionServices.GetHandler(config),
                AppDisposing = CancellationToken.None
            });

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var _ = Task.Run(() => OwinServer.Serve(context, webApi));
                }
            });
        }
    }
}
