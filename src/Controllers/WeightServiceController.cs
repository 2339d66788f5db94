/*
 * Keeps one SignalR hub client per caller IP address and exposes Web API routes that forward
 * weight-device calls to that client's hub proxy. Connect registers a client under the caller's
 * IP, Disconnect stops its connection and removes it, and the other routes find the client through
 * the Client property by the same IP. Connect has to run before the other routes, or the lookup
 * fails.
 */
using System.Collections.Generic;
using CylaLia.AppEngine.Base.Infrastructure.Controllers.API;
using System.Web.Http;
using Microsoft.AspNet.SignalR.Client;
using CylaLia.Gateway.Plugin.Extensions;
using CylaLia.Gateway.Plugin.Interfaces.Models.Weight;
using CylaLia.Gateway.Plugin.Security;

namespace CylaLia.Gateway.Plugin.Controllers
{
    public class WeightServiceController : AppEngineController
    {
        /// <summary>
        /// The dictionary is static, so every controller instance shares it, and each read or write
        /// locks on the dictionary itself.
        /// </summary>
        public static readonly Dictionary<string, WeightServiceClient> Clients = new Dictionary<string, WeightServiceClient>();


        [Route("Connect")]
        [HttpGet]
        public IHttpActionResult ConnectToHub()
        {
            lock (Clients)
            {
                // Monitor locks are reentrant, so this nested lock does not deadlock. Any existing
                // client for this IP is stopped and removed first, and the Ok or NotFound result
                // is discarded.
                DisconnectFromHub();
                WeightServiceClient client;
                if (!Clients.ContainsKey(IPAddress))
                {
                    // The port of the incoming request is passed along with the caller's IP.
                    client = new WeightServiceClient(IPAddress, Request.RequestUri.Port);
                    Clients.Add(IPAddress, client);
                }
                else
                {
                    client = Clients[IPAddress];
                }

                return Ok();
            }
        }
        [Route("Disconnect")]
        [WeightServiceAuthorize]
        public IHttpActionResult DisconnectFromHub()
        {
            lock (Clients)
            {
                if (Clients.ContainsKey(IPAddress))
                {
                    // The connection is stopped while the entry still exists, because
                    // HubConnection looks the client up in Clients.
                    HubConnection.Stop();
                    Clients.Remove(IPAddress);
                    return Ok();
                }

                return NotFound();
            }
        }

        [Route("GetDevices")]
        [WeightServiceAuthorize]
        public List<WeightDefinition> GetDevices()
        {
            // Result blocks the request thread until the hub call returns.
            return Proxy.Invoke<List<WeightDefinition>>("GetDevices").Result;
        }


        [Route("GetStableWeight")]
        [WeightServiceAuthorize]
        public IHttpActionResult GetStableWeight([FromUri]string weightId)
        {
            // The call waits for the hub invocation to finish and then returns a bare Ok with no
            // weight value.
            Proxy.Invoke("GetWeight", weightId).Wait();
            return Ok();
        }

        [Route("SendControlInstruction")]
        [HttpGet]
        [WeightServiceAuthorize]
        public IHttpActionResult SendControlInstruction([FromUri]string weightId, [FromUri]ControlInstructions controlInstruction)
        {
            Proxy.Invoke("SendControlInstruction", weightId, controlInstruction).Wait();
            return Ok();
        }

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException when no client is registered for the
        /// caller's IP.
        /// </summary>
        private WeightServiceClient Client { get { lock (Clients) return Clients[IPAddress]; } }
        public HubConnection HubConnection => Client.HubConnection;
        public IHubProxy Proxy => Client.Proxy;
        public string IPAddress => Request.GetClientIpAddress();
    }
}
