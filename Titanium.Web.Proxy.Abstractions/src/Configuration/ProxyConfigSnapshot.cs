/*
 * Defines an immutable routes-and-clusters snapshot and an in-memory provider that publishes it.
 * Update builds each new snapshot under a lock with the next generation number and makes it
 * current. It then calls a copied list of subscriber callbacks after the lock is released.
 * Subscribe adds a callback and returns a handle whose disposal removes it under the same lock,
 * and Current reads the latest snapshot under that lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Titanium.Web.Proxy.Abstractions.Clusters;
using Titanium.Web.Proxy.Abstractions.Routing;

namespace Titanium.Web.Proxy.Abstractions.Configuration
{
    /// <summary>
    /// Immutable config snapshot. Provider-specific types stay out of request/data-plane code;
    /// the file and programmatic providers both populate this contract.
    /// </summary>
    public sealed class ProxyConfigSnapshot
    {
        public long Generation
        {
            get;
            init;
        }

        public IReadOnlyList<RouteConfig> Routes
        {
            get;
            init;
        } = System.Array.Empty<RouteConfig>();

        public IReadOnlyList<ClusterConfig> Clusters
        {
            get;
            init;
        } = System.Array.Empty<ClusterConfig>();
    }

    /// <summary>
    /// Programmatic provider that also doubles as the test-friendly provider. Publish a new snapshot
    /// with an Update() call; the provider increments the generation and invokes subscribers.
    /// </summary>
    public sealed class InMemoryProxyConfigProvider : IProxyConfigProvider
    {
        private readonly Lock _gate = new Lock();
        private readonly List<Action<ProxyConfigSnapshot>> _subscribers = new();
        /// <summary>
        /// Starts as an empty snapshot with generation 0 and empty route and cluster lists, so the
        /// first Update publishes generation 1.
        /// </summary>
        private ProxyConfigSnapshot _current = new ProxyConfigSnapshot();

        /// <summary>Last published snapshot.</summary>
        public ProxyConfigSnapshot Current
        {
            get
            {
                using (_gate.EnterScope())
                {
                    return _current;
                }
            }
        }

        /// <summary>Publish a new snapshot and notify subscribers.</summary>
        public void Update(IReadOnlyList<RouteConfig> routes, IReadOnlyList<ClusterConfig> clusters)
        {
            Action<ProxyConfigSnapshot>[] targets;
            ProxyConfigSnapshot snapshot;
            using (_gate.EnterScope())
            {
                snapshot = new ProxyConfigSnapshot
                {
                    Generation = _current.Generation + 1,
                    Routes = routes,
                    Clusters = clusters,
                };
                _current = snapshot;
                // Copying the subscribers lets callbacks run outside the lock, so a callback that
                // subscribes or disposes its subscription does not change the list being
                // enumerated.
                targets = _subscribers.ToArray();
            }

            foreach (Action<ProxyConfigSnapshot> callback in targets)
            {
                callback(snapshot);
            }
        }

        /// <summary>
        /// Does not replay the current snapshot; a new subscriber only sees later Update calls.
        /// </summary>
        public IDisposable Subscribe(Action<ProxyConfigSnapshot> onChange)
        {
            ArgumentNullException.ThrowIfNull(onChange);
            using (_gate.EnterScope())
            {
                _subscribers.Add(onChange);
            }

            return new Subscription(() =>
            {
                using (_gate.EnterScope())
                {
                    // List.Remove drops one registration equal to this delegate, so the same
                    // delegate subscribed twice needs two disposals.
                    _subscribers.Remove(onChange);
                }
            });
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _dispose;

            public Subscription(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose() => _dispose();
        }
    }
}
