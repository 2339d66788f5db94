/*
 * A SignalR hub that brokers weighing scales between the connections that own them and the
 * connections that read them. All hub instances share one static list of per-connection proxies,
 * each holding the scale definitions that connection registered, and every access to it is guarded
 * by a lock on that list. A connection is added on connect, fills its scales through
 * RegisterDevices, and is removed on disconnect. Readers start or stop continuous mode through
 * SendControlInstruction, which tracks their sessions on the scale and forwards the instruction to
 * the owner. Measurements the owner pushes through SendWeight then fan out to readers whose
 * sessions have not expired.
 */
using CylaLia.Gateway.Plugin.Interfaces;
using CylaLia.Gateway.Plugin.Interfaces.Models;
using CylaLia.Gateway.Plugin.Interfaces.Models.Weight;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CylaLia.Gateway.Plugin.Hubs
{
    [HubName("WeightHub")]
    public class WeightHub : Hub, IWeightHub
    {

        /// <summary>
        /// Static because the hub object does not outlive a call, so this list is the only state
        /// kept between calls; it also serves as the lock object.
        /// </summary>
        internal static readonly List<ProxyClient<WeightDefinition>> WeightHubClients = new List<ProxyClient<WeightDefinition>>();
        public WeightHub()
        {
            Console.WriteLine(nameof(WeightHub));
        }

        public List<WeightDefinition> GetDevices()
        {
            lock (WeightHubClients)
            {
                // Flattens the scales of every connection into one new list, so callers can use it
                // after the lock is released.
                return WeightHubClients.SelectMany(c => c.Objects).ToList();
            }
        }

        public void RegisterDevices(List<WeightDefinition> devices)
        {
            lock (WeightHubClients)
            {
                var connection = WeightHubClients.FirstOrDefault(weightHubClient => weightHubClient.ConnectionId == Context.ConnectionId);
                // Only a connection already added by OnConnected or OnReconnected can register; an
                // unknown caller's list is ignored.
                if (connection != null)
                {
                    // Makes the stored set mirror the incoming list: scales whose ID is missing
                    // from it are dropped, so an empty list clears them all.
                    connection.Objects.RemoveAll(o => !devices.Exists(r => r.ID == o.ID));

                    devices.ForEach(device =>
                    {
                        var existingDevice = connection.Objects.FirstOrDefault(scale => scale.ID == device.ID);

                        // Lifetimes outside 60 to 36000 are reset to 900, so 30 or 40000 become
                        // 900 while 60 and 36000 are kept.
                        if (device.SessionLifetime < 60 || device.SessionLifetime > 36000) {
                            device.SessionLifetime = 15 * 60;
                        }

                        if (existingDevice == null)
                        {
                            connection.Objects.Add(device);
                        }
                        else
                        {
                            // Properties are copied onto the stored object rather than replacing
                            // it, so its connected clients and continuous-mode flag survive
                            // re-registration.
                            existingDevice.BarCode = device.BarCode;
                            existingDevice.Localization = device.Localization;
                            existingDevice.Name = device.Name;
                            existingDevice.Range = device.Range;
                            existingDevice.Tolerance = device.Tolerance;
                            existingDevice.SessionLifetime = device.SessionLifetime;
                        }
                    });
                }
            }
        }

        public void GetWeight(string id)
        {
            // Throws a HubException back to the caller when no connection owns the scale.
            var clientId = GetClientIdByWeightId(id);
            // The requester's connection id goes along so the owner can address its answer to it.
            Clients.Client(clientId).getWeight(id,Context.ConnectionId);
        }

        public void SendWeight(string id, WeightMeasurement measurement)
        {
            lock (WeightHubClients)
            {
                // When several connections register the same ID, the first one in the list wins,
                // here and in every other lookup by ID.
                var selectedClient = WeightHubClients.FirstOrDefault(client => client.Objects.Any(weight => weight.ID == id));
                var selectedWeight = selectedClient?.Objects.FirstOrDefault(w => w.ID==id);

                if (selectedWeight != null)
                {
                    var sessionCheckTime = DateTime.Now;
                    // Expired sessions are pruned on each measurement, using one timestamp for the
                    // whole pass; ToList copies them first so the collection is not changed while
                    // being enumerated.
                    selectedWeight.ConnectedClients.Where(connectedClient => connectedClient.SessionExpirationTime <= sessionCheckTime).ToList().ForEach(connection => { selectedWeight.ConnectedClients.Remove(connection); });
                    if (selectedWeight.ConnectedClients.Any())
                    {
                        Clients.Clients(selectedWeight.ConnectedClientIDs.ToList()).sendWeight(id, measurement);
                    }
                    else
                    {
                        // With no live readers left, the owner is told to stop streaming, so
                        // measurements stop without an explicit stop request.
                        selectedWeight.InContinousMode = false;
                        Clients.Client(selectedClient.ConnectionId).sendControlInstruction(selectedWeight.ID, ControlInstructions.StopContiniousMode);
                    }
                }
            }
        }

        public void SendStableWeight(string id,string clientID, WeightMeasurement measurement)
        {
            // Forwards without any lookup or lock to whatever connection id the owner supplies,
            // such as the requester id GetWeight passed along.
            Clients.Client(clientID).sendStableWeight(id, measurement);
        }

        public void SendControlInstruction(string id, ControlInstructions controlInstruction)
        {
            lock (WeightHubClients)
            {
                var client = WeightHubClients.FirstOrDefault(c => c.Objects.Any(weight => weight.ID == id));
                if (client == null) throw new HubException("Weight not found by identifier[" + id + "]");
                var selectedWeight = client.Objects.FirstOrDefault(weight => weight.ID == id);
                // Null when the caller has no session on this scale yet.
                var requestedClient = selectedWeight.ConnectedClients.FirstOrDefault(c => c.ClientID == Context.ConnectionId);
                switch (controlInstruction)
                {
                    case ControlInstructions.StartContiniousMode:
                        {
                            selectedWeight.InContinousMode = true;

                            if (requestedClient == null)
                            {

                                selectedWeight.ConnectClient(Context.ConnectionId, selectedWeight.SessionLifetime);
                            }
                            else
                            {
                                // A repeated start refreshes the existing session instead of
                                // adding a second entry.
                                requestedClient.LastOperation = DateTime.Now;

                            }

                            break;
                        }
                    case ControlInstructions.StopContiniousMode:
                        {
                            if (requestedClient != null)
                            {
                                selectedWeight.ConnectedClients.Remove(requestedClient);
                            }

                            if (selectedWeight.ConnectedClients.Any())
                            {
                                // Other readers still hold sessions, so the stop is not forwarded
                                // and the owner keeps streaming.
                                return;
                            }
                            selectedWeight.InContinousMode = false;
                            break;
                        }
                }
                // Reached for a start, for the stop that ends the last session, and for any other
                // instruction, which changes no state and is only passed on.
                Clients.Client(client.ConnectionId).sendControlInstruction(id, controlInstruction);
            }
        }

        string GetClientIdByWeightId(string id)
        {
            lock (WeightHubClients)
            {
                var client = WeightHubClients.FirstOrDefault(c => c.Objects.Any(weight => weight.ID == id));
                if (client != null)
                {
                    return client.ConnectionId;
                }
                else
                {
                    throw new HubException("Weight not found by identifier[" + id + "]");
                }
            }
        }

        public override Task OnConnected()
        {
            lock (WeightHubClients)
            {
                WeightHubClients.Add(new ProxyClient<WeightDefinition>(Context.ConnectionId));
            }
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            lock (WeightHubClients)
            {
                var connection = WeightHubClients.FirstOrDefault(w => w.ConnectionId == Context.ConnectionId);
                if (connection != null)
                {
                    if (connection.Objects != null)
                    {
                        // The ids of the scales this connection was reading are collected first,
                        // then each is stopped through SendControlInstruction, which removes the
                        // session of this same connection id; re-entering the lock works because
                        // the same thread already holds it.
                        WeightHubClients.SelectMany(client => client.Objects.Where(obj => obj.ConnectedClientIDs.Any(clientIDs => clientIDs == connection.ConnectionId)).Select(obj => obj.ID)).ToList().ForEach(weight => SendControlInstruction(weight, ControlInstructions.StopContiniousMode));
                    }
                    WeightHubClients.Remove(connection);
                }
            }
            return base.OnDisconnected(stopCalled);
        }

        public override Task OnReconnected()
        {
            lock (WeightHubClients)
            {
                // Adds a proxy only when none exists for this id, which avoids a duplicate entry
                // if the connection is still listed.
                if (WeightHubClients.All(weightHubClient => weightHubClient.ConnectionId != Context.ConnectionId))
                {
                    WeightHubClients.Add(new ProxyClient<WeightDefinition>(Context.ConnectionId));
                }
            }
            return base.OnReconnected();
        }

    }
}
