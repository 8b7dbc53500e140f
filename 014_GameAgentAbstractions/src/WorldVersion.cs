namespace GameAgent.Abstractions;

/// <summary>
/// Which world state an observation was projected from: the snapshot an intent names in
/// <see cref="ActionIntent.BasedOnSnapshotId"/>, and its tick.
/// </summary>
public readonly record struct WorldVersion(long SnapshotId, int Tick);
