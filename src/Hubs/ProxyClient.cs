/*
 * Pairs one hub connection ID with the objects that connection registered; the list starts empty
 * and is never replaced, only changed in place.
 */
using System.Collections.Generic;

namespace CylaLia.Gateway.Plugin.Hubs
{
    internal class ProxyClient<T> where T:class
    {
        private ProxyClient()
        {
            this.Objects = new List<T>();
        }
        public ProxyClient(string connectionId):this()
        {
            this.ConnectionId = connectionId;
        }
        internal List<T> Objects { get; }
        internal string ConnectionId { get; private set; }
    }
}
