/*
 * Holds one client session: it expires SessionLifetime seconds after LastOperation, so 10:00:00
 * with 60 expires at 10:01:00.
 */
using System;

namespace CylaLia.Gateway.Plugin.Interfaces.Models.Weight
{
    public class ConnectedClient
    {
        public string ClientID { get; set; }
        public int SessionLifetime { get; set; }
        public DateTime LastOperation { get; set; }
        public DateTime SessionExpirationTime => LastOperation.AddSeconds(SessionLifetime);
    }
}
