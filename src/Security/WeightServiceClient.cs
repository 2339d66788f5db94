/*
 * Connects as a SignalR client to the WeightHub on localhost at the given port and forwards each
 * weight message to a remote MSMQ queue as JSON. Both handlers wrap the measurement in a
 * WeightMeasurementExtended tagged with the sender id. The only difference between them is the
 * MeasurementType they set: Weight or StableWeight. Construction blocks until the hub connection
 * has started.
 */
using CylaLia.AppEngine.Base.Infrastructure.Utils.Extensions;
using CylaLia.Gateway.Plugin.Interfaces.Models.Weight;
using Microsoft.AspNet.SignalR.Client;
using System.Messaging;

namespace CylaLia.Gateway.Plugin.Security
{

    public class WeightServiceClient
    {

        private readonly HubConnection _hubConnection;
        private readonly IHubProxy _proxy;
        private readonly MessageQueue _queue;
        public HubConnection HubConnection => _hubConnection;
        public IHubProxy Proxy => _proxy;
        public string ConnectionId => _hubConnection?.ConnectionId;

        public WeightServiceClient(string msmqIp, int port)
        {
            _hubConnection = new HubConnection($"http://localhost:{port}/");
            _proxy = _hubConnection.CreateHubProxy("WeightHub");

            // Addresses the private queue WMSWeightScale on the host msmqIp directly over TCP; the
            // formatter serializes each JSON string as the message body.
            _queue = new MessageQueue($"FormatName:Direct=TCP:{msmqIp}\\private$\\WMSWeightScale")
            {
                Formatter = new XmlMessageFormatter(new System.Type[] { typeof(string) })
            };

            //SignalR
            _proxy.On<string, WeightMeasurement>("sendWeight", (id, measurement) =>
            {
                string json = (new WeightMeasurementExtended(measurement)
                {
                    WightId = id,
                    MeasurementType = MeasurementType.Weight
                }).ToJson();
                _queue.Send(json);
            });
            _proxy.On<string, WeightMeasurement>("sendStableWeight", (id, measurement) =>
            {
                string json = (new WeightMeasurementExtended(measurement)
                {
                    WightId = id,
                    MeasurementType = MeasurementType.StableWeight
                }).ToJson();
                _queue.Send(json);
            });

            // The handlers are registered before Start so they are in place when messages arrive;
            // Wait blocks the constructor, and a failed start surfaces from it as an exception.
            _hubConnection.Start().Wait();
        }


    }
}
