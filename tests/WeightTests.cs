/*
 * Tests WeightHub together with the Web API routes. A fake scale service registers scales and
 * records the hub's calls as text lines. The HTTP side uses Connect, GetDevices, GetStableWeight,
 * SendControlInstruction and Disconnect. Readings the scale sends back are read as JSON from the
 * queue folder. Scale IDs carry a per-test prefix because all tests share one host.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CylaLia.Gateway.Plugin.Interfaces.Models.Weight;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLia.Gateway.Plugin.Tests
{
    public class WeightTests
    {
        /// <summary>
        /// One collection per test instance, filled by the handlers of every scale the test starts.
        /// </summary>
        private readonly BlockingCollection<string> _scaleCalls = new BlockingCollection<string>();

        // A scale service on WeightHub, recording what the hub asks of it.
        private async Task<IHubProxy> Scale(params string[] ids)
        {
            var (_, scale) = await Host.Connect("WeightHub", proxy =>
            {
                proxy.On<string, string>("getWeight", (id, clientId) => _scaleCalls.Add($"getWeight {id} {clientId}"));
                // The instruction's enum name comes first, e.g. "StartContiniousMode w4".
                proxy.On<string, ControlInstructions>("sendControlInstruction", (id, instruction) => _scaleCalls.Add($"{instruction} {id}"));
            });
            // Each scale is registered with a 60 s session lifetime.
            await scale.Invoke("RegisterDevices", ids.Select(id => new WeightDefinition { ID = id, SessionLifetime = 60 }).ToList());
            return scale;
        }

        [Fact]
        public async Task W1_RegisterDevices_ListsUpdatesAndDropsScales()
        {
            // This connection sets no handlers; it only registers and lists scales.
            var (_, scale) = await Host.Connect("WeightHub");
            await scale.Invoke("RegisterDevices", new List<WeightDefinition>
            {
                new WeightDefinition { ID = "w1-a", Name = "A", SessionLifetime = 59 },
                new WeightDefinition { ID = "w1-b", Name = "B", SessionLifetime = 36000 }
            });
            var devices = (await scale.Invoke<List<WeightDefinition>>("GetDevices")).Where(d => d.ID.StartsWith("w1-")).ToList();
            // The expected values show a lifetime of 59 coming back as 900, while 36000 is kept.
            Assert.Equal(new[] { "w1-a:A:900", "w1-b:B:36000" }, devices.Select(d => $"{d.ID}:{d.Name}:{d.SessionLifetime}"));

            // The same connection now registers only w1-a. The test expects w1-b to be gone,
            // because Single below requires one "w1-" scale. It also expects w1-a's fields to be
            // replaced and 36001 to come back as 900.
            await scale.Invoke("RegisterDevices", new List<WeightDefinition>
            {
                new WeightDefinition { ID = "w1-a", Name = "A2", BarCode = "123", Range = 30, Tolerance = 0.5m, SessionLifetime = 36001 }
            });
            var device = (await scale.Invoke<List<WeightDefinition>>("GetDevices")).Where(d => d.ID.StartsWith("w1-")).Single();
            Assert.Equal("w1-a:A2:123:30:0.5:900", $"{device.ID}:{device.Name}:{device.BarCode}:{device.Range}:{device.Tolerance}:{device.SessionLifetime}");
        }

        [Fact]
        public async Task W2_Connect_GuardsTheRoutes()
        {
            await Scale("w2");
            // Disconnect first, so the test starts without a session whatever earlier tests left;
            // GetDevices then answers 401.
            await Host.Wms.PostAsync(Host.Url + "Disconnect", null);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Host.Get("GetDevices")).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await Host.Get("Connect")).StatusCode);
            // After Connect, the same shared HttpClient can read GetDevices, and the list includes
            // the scale registered above.
            var devices = JArray.Parse(await Host.Wms.GetStringAsync(Host.Url + "GetDevices"));
            Assert.Contains(devices, d => (string)d["ID"] == "w2");
            // Two concurrent Connect calls both answer 200, so repeating Connect is accepted.
            Assert.All(await Task.WhenAll(Host.Get("Connect"), Host.Get("Connect")), r => Assert.Equal(HttpStatusCode.OK, r.StatusCode));

            Assert.Equal(HttpStatusCode.OK, (await Host.Wms.PostAsync(Host.Url + "Disconnect", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Host.Get("GetDevices")).StatusCode);
        }

        [Fact]
        public async Task W3_GetStableWeight_ReachesTheQueue()
        {
            var scale = await Scale("w3");
            // Connect opens the session the routes require; clearing the queue leaves only this
            // test's message for NextMessage.
            await Host.Get("Connect");
            Host.ClearQueue();

            Assert.Equal(HttpStatusCode.OK, (await Host.Get("GetStableWeight?weightId=w3")).StatusCode);
            // The recorded call is "getWeight <scale> <clientId>"; the client ID in call[2] is
            // passed back unchanged with the reading.
            var call = Host.Next(_scaleCalls).Split(' ');
            Assert.Equal("getWeight w3", call[0] + " " + call[1]);
            await scale.Invoke("SendStableWeight", "w3", call[2], new WeightMeasurement { Weight = 12.5m, Unit = "kg" });

            var message = Host.NextMessage();
            // MeasurementType arrives as a number, so it is cast back to the enum; the stable
            // reading is expected as StableWeight for w3.
            Assert.Equal("w3:12.5:kg:StableWeight", $"{message["WightId"]}:{message["Weight"]}:{message["Unit"]}:{(MeasurementType)(int)message["MeasurementType"]}");
        }

        [Fact]
        public async Task W4_ContinuousMode_ForwardsReadingsUntilStopped()
        {
            var scale = await Scale("w4");
            await Host.Get("Connect");
            Host.ClearQueue();

            // The HTTP instruction must reach the scale as sendControlInstruction, and the next
            // reading must then be queued as a plain Weight.
            Assert.Equal(HttpStatusCode.OK, (await Host.Get("SendControlInstruction?weightId=w4&controlInstruction=StartContiniousMode")).StatusCode);
            Assert.Equal("StartContiniousMode w4", Host.Next(_scaleCalls));
            await scale.Invoke("SendWeight", "w4", new WeightMeasurement { Weight = 3, Unit = "kg" });
            var message = Host.NextMessage();
            Assert.Equal("w4:3:Weight", $"{message["WightId"]}:{message["Weight"]}:{(MeasurementType)(int)message["MeasurementType"]}");

            await Host.Get("SendControlInstruction?weightId=w4&controlInstruction=StopContiniousMode");
            Assert.Equal("StopContiniousMode w4", Host.Next(_scaleCalls));
            // After the stop, another reading is expected to be answered with a further
            // StopContiniousMode instead of reaching the queue.
            await scale.Invoke("SendWeight", "w4", new WeightMeasurement { Weight = 4, Unit = "kg" });
            Assert.Equal("StopContiniousMode w4", Host.Next(_scaleCalls));
        }

        [Fact]
        public async Task W5_WeightHub_UnknownScaleAndDisconnectedClient()
        {
            await Scale("w5");
            var (client, hub) = await Host.Connect("WeightHub");
            // An unknown scale ID fails the hub call with a HubException carrying this exact
            // message, for GetWeight and for SendControlInstruction alike.
            var error = await Assert.ThrowsAsync<HubException>(() => hub.Invoke("GetWeight", "w5-unknown"));
            Assert.Equal("Weight not found by identifier[w5-unknown]", error.Message);
            error = await Assert.ThrowsAsync<HubException>(() => hub.Invoke("SendControlInstruction", "w5-unknown", ControlInstructions.StartContiniousMode));
            Assert.Equal("Weight not found by identifier[w5-unknown]", error.Message);

            // A non-scale WeightHub client starts continuous mode; stopping that client's
            // connection is expected to make the hub send StopContiniousMode to the scale.
            await hub.Invoke("SendControlInstruction", "w5", ControlInstructions.StartContiniousMode);
            Assert.Equal("StartContiniousMode w5", Host.Next(_scaleCalls));
            client.Stop();
            Assert.Equal("StopContiniousMode w5", Host.Next(_scaleCalls));
        }
    }
}
