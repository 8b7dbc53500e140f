/*
 * Lazily builds one actor per key on first Get and keeps it. Retain evicts actors whose keys are
 * absent from the live set and passes each to release. Dispose evicts all of them.
 */
namespace Talnodor.TopDown.Core;

/// <summary>Core actor cache. It owns identity and lifetime policy, not assets, tooling, or GUI types.</summary>
public sealed class ActorRegistry<T> : IDisposable {
	private readonly Func<ActorKey, T> create;
	private readonly Action<T>? release;
	private readonly Dictionary<ActorKey, T> _actors;
	public ActorRegistry(Func<ActorKey, T> create,Action<T>? release=null) {this.create=create;this.release=release;_actors=new();}
	public IReadOnlyDictionary<ActorKey,T> Actors=>_actors;
	public T Get(ActorKey key) {if(!_actors.TryGetValue(key,out var actor))_actors[key]=actor=create(key);return actor;}
	public void Dispose()=>Retain([]);
	public void Retain(IEnumerable<ActorKey> live) {
		var keep=live.ToHashSet();
		// Keys are snapshotted with ToArray because removing from the dictionary while enumerating
		// it would throw.
		foreach(var key in _actors.Keys.Where(key=>!keep.Contains(key)).ToArray()) {var actor=_actors[key];_actors.Remove(key);release?.Invoke(actor);}
	}
}
