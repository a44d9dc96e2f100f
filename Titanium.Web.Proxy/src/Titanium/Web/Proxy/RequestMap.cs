/*
 * Keeps one RequestData per client connection id in a concurrent dictionary: Add gives the id a
 * new GUID string, Get looks it up, and Remove drops it.
 */
using System;
using System.Collections.Concurrent;

namespace Titanium.Web.Proxy
{
    /// <summary>
    /// Per-connection data, kept from the start of a client connection until its end.
    /// </summary>
    public class RequestMap
    {
        public class RequestData
        {
            public string m_requestId;
        }

        private readonly ConcurrentDictionary<int, RequestData> map = new ConcurrentDictionary<int, RequestData>();

        public void Add(int clientConnectionId)
        {
            // Adding an id that is already present replaces its entry, so that connection's GUID
            // changes.
            map[clientConnectionId] = new RequestData { m_requestId = Guid.NewGuid().ToString() };
        }

        public bool Get(int clientConnectionId, out RequestData data)
        {
            return map.TryGetValue(clientConnectionId, out data);
        }

        public void Remove(int clientConnectionId)
        {
            map.TryRemove(clientConnectionId, out _);
        }
    }
}
