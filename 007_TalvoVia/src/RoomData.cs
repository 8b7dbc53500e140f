using SFML.System;

namespace TalvoVia;

/// <summary>
/// A game's set of rooms: names the rooms, builds a room's instances in <see cref="SetDesign"/>, and
/// holds the active room's instances (creation order, depth order, colliders).
/// </summary>
public abstract class RoomData
{
    private readonly List<GameObject> byDepth = [];
    private readonly List<GameObject> byCollision = [];
    private int nextCreationKey;
    private bool depthDirty;

    /// <summary>The room names this set can load.</summary>
    public abstract IReadOnlyList<string> GetRooms();

    /// <summary>Builds the named room's instances with <see cref="PutInstance"/>.</summary>
    public abstract void SetDesign(string roomName);

    /// <summary>Re-reads the rooms' content from disk; false when this set has nothing to reload.</summary>
    public virtual bool ReloadContent() => false;

    /// <summary>The loaded room's name; null before a room is loaded.</summary>
    public string? RoomName { get; private set; }

    /// <summary>The room's instances keyed by creation order.</summary>
    public SortedList<int, GameObject> Instances_SortedByCreation { get; } = new();

    /// <summary>Adds an instance at <paramref name="depth"/> to the room.</summary>
    public void PutInstance(GameObject instance, short depth)
    {
        ArgumentNullException.ThrowIfNull(instance);
        instance.Room = null;
        instance.Depth = depth;
        instance.Room = this;
        InstanceBookkeeping.Add(Instances_SortedByCreation, byDepth, byCollision, ref nextCreationKey, instance);
    }

    /// <summary>Adds a scene-placed instance at <paramref name="position"/>. A legacy numeric id, when the
    /// scene gave no string id, becomes the instance's scene id.</summary>
    public void PutSceneInstance(GameObject instance, Vector2f position, short depth, int? legacyInstanceId)
    {
        ArgumentNullException.ThrowIfNull(instance);
        instance.Position = position;
        if (instance.SceneInstanceId is null && legacyInstanceId is { } legacy)
            instance.SceneInstanceId = InstanceIdentity.LegacyId(legacy);
        PutInstance(instance, depth);
    }

    /// <summary>The instances in depth order, after dropping deleted ones and re-sorting changed depths.</summary>
    internal IReadOnlyList<GameObject> InstancesByDepth()
    {
        InstanceBookkeeping.RemoveMarked(Instances_SortedByCreation, byDepth, byCollision);
        if (depthDirty)
        {
            InstanceBookkeeping.ResortByDepthDescending(byDepth);
            depthDirty = false;
        }
        return byDepth;
    }

    internal void DepthChanged() => depthDirty = true;

    /// <summary>Empties the room, tells <paramref name="left"/> and builds <paramref name="roomName"/>.</summary>
    internal void Enter(string roomName, Action left)
    {
        foreach (GameObject instance in Instances_SortedByCreation.Values)
        {
            instance.IsMarkedToBeDeleted = true;
            instance.Room = null;
        }
        Instances_SortedByCreation.Clear();
        byDepth.Clear();
        byCollision.Clear();
        depthDirty = false;
        RoomName = roomName;
        // The old room's listeners leave before the new room's instances are built (and subscribe).
        left();
        SetDesign(roomName);
    }
}
