using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace DraroNor.Server
{
    // Lightweight signalling: each /api/vote/{id}/events stream waits here. Notify
    // releases every waiter subscribed to that id so each can send the
    // tally immediately instead of waiting up to its 15-second refresh.
    public sealed class VoteBus
    {
        /// <summary>
        /// Per-id waiter lists; the dictionary is concurrent but each List is not, so every access
        /// to a list happens under a lock on that list.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<SemaphoreSlim>> _subs = new();

        public SemaphoreSlim Subscribe(string id)
        {
            // Initial count zero, so a waiter blocks until Notify releases it.
            var ss = new SemaphoreSlim(0);
            var lst = _subs.GetOrAdd(id, _ => new List<SemaphoreSlim>());
            lock (lst) lst.Add(ss);
            return ss;
        }
        public void Unsubscribe(string id, SemaphoreSlim s)
        {
            if (_subs.TryGetValue(id, out var lst))
                lock (lst) lst.Remove(s);
        }
        public void Notify(string id)
        {
            if (_subs.TryGetValue(id, out var lst))
                lock (lst)
                    foreach (var s in lst)
                        try { s.Release(); } catch { }
        }
    }
}
