// Small replacement for the OWIN HttpListener server, which is not served: turns each
// HttpListenerContext into an OWIN environment for SignalR's HubDispatcher or Web API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.Owin;

namespace CylaLia.AppEngine
{
    internal static class OwinServer
    {
        public static async Task Serve(HttpListenerContext context, OwinMiddleware webApi)
        {
            var request = context.Request;
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers)
            {
                requestHeaders[name] = request.Headers.GetValues(name);
            }
            // The cancellation token is always CancellationToken.None, so a client that drops its
            // connection does not cancel the request, unlike the OWIN HttpListener server, which
            // cancels it.
            var environment = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["owin.Version"] = "1.0",
                ["owin.CallCancelled"] = CancellationToken.None,
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestScheme"] = request.Url.Scheme,
                ["owin.RequestPathBase"] = "",
                ["owin.RequestPath"] = request.Url.AbsolutePath,
                ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                ["owin.RequestProtocol"] = "HTTP/" + request.ProtocolVersion,
                ["owin.RequestHeaders"] = requestHeaders,
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                ["server.RemoteIpAddress"] = request.RemoteEndPoint.Address.ToString(),
                ["server.IsLocal"] = request.IsLocal
            };
            var body = new ResponseBody(context.Response, environment);
            environment["owin.ResponseBody"] = body;
            try
            {
                if (request.Url.AbsolutePath.StartsWith("/signalr", StringComparison.OrdinalIgnoreCase))
                {
                    var dispatcher = new HubDispatcher(new HubConfiguration());
                    dispatcher.Initialize(GlobalHost.DependencyResolver);
                    await dispatcher.ProcessRequest(environment);
                }
                else
                {
                    environment["owin.ResponseStatusCode"] = 404; // the end of the pipeline, where no route matched
                    await webApi.Invoke(new OwinContext(environment));
                }
                body.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        /// <summary>
        /// Protect and Unprotect return their input unchanged, so SignalR's connection tokens
        /// travel in plain text, unlike SignalR's default protected data, which encrypts them.
        /// </summary>
        internal class PassThroughProtectedData : IProtectedData
        {
            public string Protect(string data, string purpose) => data;
            public string Unprotect(string protectedValue, string purpose) => protectedValue;
        }

        private class ResponseBody : Stream
        {
            private readonly HttpListenerResponse _response;
            private readonly IDictionary<string, object> _environment;
            private bool _started;

            public ResponseBody(HttpListenerResponse response, IDictionary<string, object> environment)
            {
                _response = response;
                _environment = environment;
            }

            // Status and headers go out before the first byte of the body.
            public void Start()
            {
                if (_started) return;
                _started = true;
                _response.StatusCode = _environment.TryGetValue("owin.ResponseStatusCode", out var status) ? (int)status : 200;
                foreach (var header in (IDictionary<string, string[]>)_environment["owin.ResponseHeaders"])
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        _response.ContentLength64 = long.Parse(header.Value[0]);
                    else
                        _response.Headers[header.Key] = string.Join(",", header.Value);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Start();
                _response.OutputStream.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                Start();
                _response.OutputStream.Flush();
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
