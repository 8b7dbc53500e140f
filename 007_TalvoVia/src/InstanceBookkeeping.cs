namespace TalvoVia;

/// <summary>The SFML-free instance bookkeeping shared by <see cref="RoomData"/> and
/// <see cref="EventRoomData"/>: creation ordering, deferred deletion and the stable depth order.</summary>
/// <remarks>Plain lists keep the stable depth shape (descending depth; ties keep insertion order).
/// Keep the shape SFML-free and unit-testable.</remarks>
public static class InstanceBookkeeping
{
    /// <summary>Registers a new instance: depth order (after existing equal depths), creation order, collision order.</summary>
    public static void Add<T>(SortedList<int, T> byCreation, List<T> byDepth, List<T> byCollision,
        ref int nextCreationKey, T instance) where T : IInstance
    {
        // New instances go after existing equal depths, so equal-depth instances stay in creation
        // order.
        InsertByDepthDescending(byDepth, instance);
        // Post-increment gives each instance a unique, increasing creation key.
        byCreation.Add(nextCreationKey++, instance);
        if (instance.HasCollision) byCollision.Add(instance);
    }

    /// <summary>Removes instances marked deleted from all three structures, in creation order.</summary>
    public static void RemoveMarked<T>(SortedList<int, T> byCreation, List<T> byDepth, List<T> byCollision)
        where T : IInstance
    {
        for (var i = 0; i < byCreation.Count; i++)
        {
            var instance = byCreation.Values[i];
            if (!instance.IsMarkedToBeDeleted) continue;
            // List.Remove is a linear search that removes only the first occurrence.
            byDepth.Remove(instance);
            byCollision.Remove(instance);
            byCreation.RemoveAt(i);
            // RemoveAt shifts the later entries down, so the same index is checked again.
            i--;
        }
    }

    /// <summary>Re-sorts the depth-order list descending by depth, keeping ties in their current order.</summary>
    public static void ResortByDepthDescending<T>(List<T> byDepth) where T : IInstance
    {
        // OrderBy is a stable sort, so ties keep their current relative order.
        var sorted = byDepth.OrderBy(instance => -instance.Depth).ToList();
        byDepth.Clear();
        byDepth.AddRange(sorted);
    }

    /// <summary>Inserts before the first instance whose depth is less than the new depth.</summary>
    public static void InsertByDepthDescending<T>(List<T> byDepth, T instance) where T : IInstance
    {
        var index = 0;
        while (index < byDepth.Count && byDepth[index].Depth >= instance.Depth) index++;
        byDepth.Insert(index, instance);
    }
}
