using System.Collections.Generic;
using System.Linq;

namespace Talnodor.TopDown.Core;

/// <summary>
/// Owns one renderable resource per long-lived authoritative actor. Resources are made on first request
/// and released once their actor is no longer live.
/// </summary>
public sealed class ActorRegistry<T> : System.IDisposable
{
    private readonly Dictionary<ActorKey, T> _actors = [];
    private readonly System.Func<ActorKey, T> create;
    private readonly System.Action<T>? release;

    public ActorRegistry(System.Func<ActorKey, T> create, System.Action<T>? release = null) { this.create = create; this.release = release; }
    public IReadOnlyDictionary<ActorKey, T> Actors => _actors;

    public T Get(ActorKey key)
    {
        // The factory runs only on a miss, so each key keeps one resource until Retain drops it.
        if (!_actors.TryGetValue(key, out T? actor)) _actors[key] = actor = create(key);
        return actor;
    }

    public void Retain(IEnumerable<ActorKey> live)
    {
        HashSet<ActorKey> keys = live.ToHashSet();
        // Stale keys are copied out first, since removing while enumerating the dictionary would
        // throw; each resource is released after its entry is gone.
        foreach (ActorKey key in _actors.Keys.Where(key => !keys.Contains(key)).ToArray()) { T actor = _actors[key]; _actors.Remove(key); release?.Invoke(actor); }
    }

    /// <summary>
    /// Retaining nothing releases every resource.
    /// </summary>
    public void Dispose() => Retain(System.Array.Empty<ActorKey>());
}
