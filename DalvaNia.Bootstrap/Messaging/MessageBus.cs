/*
 * Publish/subscribe bus that keys handlers by the exact static type argument, so Publish<Base>
 * does not reach Subscribe<Derived> handlers. One lock guards the dictionary. Publish copies the
 * handler list under the lock and invokes the copy outside it, so handlers can subscribe or
 * unsubscribe during delivery without affecting the current round. If a handler throws, the
 * handlers after it are not called and the exception reaches the publisher.
 */
using DalvaNia.Core.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DalvaNia.Bootstrap.Messaging
{
    public class MessageBus : IMessageBus
    {
        private readonly Dictionary<Type, List<Delegate>> _subscribers = new Dictionary<Type, List<Delegate>>();
        private readonly object _lock = new object();

        public void Publish<T>(T message)
        {
            List<Delegate> handlers;
            lock (_lock)
            {
                var type = typeof(T);
                if (!_subscribers.TryGetValue(type, out var list)) return;
                handlers = new List<Delegate>(list); // snapshot
            }
            foreach (var h in handlers)
            {
                ((Action<T>)h)(message);
            }
        }

        public IDisposable Subscribe<T>(Action<T> handler)
        {
            lock (_lock)
            {
                var type = typeof(T);
                if (!_subscribers.ContainsKey(type))
                    _subscribers[type] = new List<Delegate>();
                // Subscribing the same delegate twice stores it twice, so it runs twice per
                // message. Each disposal removes one occurrence.
                _subscribers[type].Add(handler);
            }

            return new Subscription(() =>
            {
                lock (_lock)
                {
                    if (_subscribers.TryGetValue(typeof(T), out var list))
                        list.Remove(handler);
                }
            });
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _unsubscribe;
            private bool _disposed;
            public Subscription(Action unsubscribe) => _unsubscribe = unsubscribe;
            public void Dispose()
            {
                // The flag makes Dispose idempotent, so a second call cannot remove another copy
                // of the same handler.
                if (_disposed) return;
                _disposed = true;
                _unsubscribe();
            }
        }
    }
}
