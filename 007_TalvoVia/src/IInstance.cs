namespace TalvoVia;

/// <summary>What the instance bookkeeping reads of an instance: its draw depth, whether it
/// collides and whether it waits to be removed.</summary>
public interface IInstance
{
    short Depth { get; }
    bool HasCollision { get; }
    bool IsMarkedToBeDeleted { get; }
}

/// <summary>Marks an instance that blocks movement.</summary>
public interface ISolid
{
}
