/*
 * Starts one host for all tests and gives them helpers. Tests open SignalR connections through it,
 * and they call the Web API through one shared HttpClient. Calls that fake services record are
 * awaited from a BlockingCollection. Messages are read from the temp folder where queue messages
 * are written.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CylaLia.AppEngine;
using CylaLia.Gateway.Plugin.Hubs;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLia.Gateway.Plugin.Tests
{
    // The plug-in as the AppEngine host joins it, on a free loopback port.
    internal static class Host
    {
        /// <summary>
        /// Reading Url for the first time starts the host; every later read returns the same URL,
        /// so all tests share one server. Binding to port 0 lets the OS pick a port that is free at
        /// that moment, and the listener is stopped to release it again.
        /// </summary>
        private static readonly Lazy<string> Started = new Lazy<string>(() =>
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            Program.Start(url, typeof(WeightHub).Assembly.Location);
            return url;
        });

        public static string Url => Started.Value;
        public static readonly HttpClient Wms = new HttpClient();

        /// <summary>
        /// Setup runs before Start because the SignalR client subscribes to hub events only for
        /// handlers and proxies that exist when the connection starts.
        /// </summary>
        public static async Task<(HubConnection, IHubProxy)> Connect(string hub, Action<IHubProxy> setup = null)
        {
            var connection = new HubConnection(Url);
            var proxy = connection.CreateHubProxy(hub);
            setup?.Invoke(proxy);
            await connection.Start();
            return (connection, proxy);
        }

        public static Task<HttpResponseMessage> Get(string path) => Wms.GetAsync(Url + path);

        /// <summary>
        /// Waits up to 10 s for the next recorded call and fails the test with "no call came" when
        /// none arrives.
        /// </summary>
        public static string Next(BlockingCollection<string> calls)
        {
            Assert.True(calls.TryTake(out var call, 10000), "no call came");
            return call;
        }

        /// <summary>
        /// Queue paths have every character other than a letter, digit or dot turned into an
        /// underscore, so matching on the suffix ignores the rest of the path. Single throws when
        /// there is no such folder or more than one.
        /// </summary>
        private static string QueueFolder => Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "msmq"), "*WMSWeightScale").Single();

        public static void ClearQueue()
        {
            foreach (var file in Directory.GetFiles(QueueFolder)) File.Delete(file);
        }

        /// <summary>
        /// Polls 100 times, 100 ms apart (about 10 s). Files are named after 19-digit tick counts,
        /// so sorting by name takes the oldest message first. Only "*.xml" is matched, which skips
        /// ".tmp" files still being written. The body is an XML-serialized string that holds JSON.
        /// The file is deleted so that the next call gets the next message.
        /// </summary>
        public static JObject NextMessage()
        {
            for (var i = 0; i < 100; i++)
            {
                var file = Directory.GetFiles(QueueFolder, "*.xml").OrderBy(f => f).FirstOrDefault();
                if (file != null)
                {
                    string json;
                    using (var stream = File.OpenRead(file)) json = (string)new XmlSerializer(typeof(string)).Deserialize(stream);
                    File.Delete(file);
                    return JObject.Parse(json);
                }
                Thread.Sleep(100);
            }
            throw new Exception("no message in the queue");
        }
    }
}
