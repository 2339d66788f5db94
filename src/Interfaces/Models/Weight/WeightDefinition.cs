/*
 * Describes one scale, its settings and the client sessions attached to it. ConnectedClientIDs is
 * computed from ConnectedClients each time it is enumerated, so it always reflects the current
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.Gateway.Plugin.Interfaces.Models.Weight
{
    public class WeightDefinition
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string BarCode { get; set; }
        public string Localization { get; set; }
        public decimal Range { get; set; }
        public decimal Tolerance { get; set; }
        public int SessionLifetime { get; set; }
        public bool InContinousMode { get; set; }
        public List<ConnectedClient> ConnectedClients { get; } = new List<ConnectedClient>();
        public IEnumerable<string> ConnectedClientIDs => ConnectedClients.Select(c => c.ClientID);

        /// <summary>
        /// Stamps the new session with the local current time. The ID is not checked against
        /// existing entries, so connecting the same ID twice leaves two sessions.
        /// </summary>
        public void ConnectClient(string clientId, int sessionLifetime)
        {
            ConnectedClients.Add(new ConnectedClient { ClientID = clientId, SessionLifetime = sessionLifetime, LastOperation = DateTime.Now });
        }
    }
}
