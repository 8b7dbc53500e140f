/*
 * Spreads bone mask weights from seed bones across the skeleton's parent and child links. Feather
 * builds parent and child maps from a name and parent list, queues the clamped positive seeds,
 * then passes each bone's weight times the falloff to its neighbors through Relax, which keeps
 * only improvements. The Skeleton overload just converts its bones into that list.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Pure graph diffusion for bone mask authoring/runtime preparation. Feathering never removes
/// influence below the configured weight; it only relaxes outward through the selected topology.
/// </summary>
public static class BoneMaskHierarchy
{
    private const float WeightEpsilon = 0.0001f;

    /// <summary>
    /// Produces the maximum-influence diffusion from explicit weighted seeds. A seed propagates
    /// to a neighbor as <c>sourceWeight * falloff</c>; multi-source overlaps keep the maximum.
    /// Both parent->child and child->parent traversal use the same bone relationship graph.
    /// </summary>
    public static BoneMaskData Feather(
        BoneMaskData mask,
        IReadOnlyList<(string Name, string? Parent)> bones,
        float falloff,
        BoneMaskFalloffDirection direction = BoneMaskFalloffDirection.Both,
        int maxDepth = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(mask);
        ArgumentNullException.ThrowIfNull(bones);

        // Falloff is clamped to [0, 1]; a falloff of 0 or a maxDepth of zero or less returns only
        // the clamped seeds.
        float conservedFraction = System.Math.Clamp(falloff, 0f, 1f);
        int allowedDepth = System.Math.Max(0, maxDepth);
        var parentByBone = new Dictionary<string, string?>(StringComparer.Ordinal);
        var childrenByBone = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Bones with empty names are skipped; a repeated name keeps its last parent but is listed
        // as a child of every parent it was paired with.
        foreach ((string name, string? parent) in bones)
        {
            if (string.IsNullOrEmpty(name)) continue;
            parentByBone[name] = parent;
            if (string.IsNullOrEmpty(parent)) continue;
            if (!childrenByBone.TryGetValue(parent, out var children))
            {
                children = new List<string>();
                childrenByBone[parent] = children;
            }
            children.Add(name);
        }

        bool towardParent = direction is BoneMaskFalloffDirection.ChildToParent or BoneMaskFalloffDirection.Both;
        bool towardChildren = direction is BoneMaskFalloffDirection.ParentToChild or BoneMaskFalloffDirection.Both;
        var result = new Dictionary<string, float>(StringComparer.Ordinal);
        var distance = new Dictionary<string, int>(StringComparer.Ordinal);
        var queue = new Queue<string>();

        foreach (var seed in mask.Weights ?? new Dictionary<string, float>())
        {
            // Seeds that name bones absent from the topology, non-finite values and weights that
            // clamp to zero are dropped, so those bones never appear in the result.
            if (string.IsNullOrEmpty(seed.Key) || !parentByBone.ContainsKey(seed.Key) || !float.IsFinite(seed.Value)) continue;
            float seedWeight = System.Math.Clamp(seed.Value, 0f, 1f);
            if (seedWeight <= 0f) continue;
            result[seed.Key] = seedWeight;
            distance[seed.Key] = 0;
            queue.Enqueue(seed.Key);
        }

        if (conservedFraction > 0f && allowedDepth > 0)
        {
            while (queue.Count > 0)
            {
                string boneName = queue.Dequeue();
                int currentDistance = distance[boneName];
                // Depth counts hops from the bone's last improvement, not along the shortest path;
                // with maxDepth 1 only direct neighbors of seeds receive weight.
                if (currentDistance >= allowedDepth) continue;

                // A 0.8 seed with falloff 0.5 gives its parent 0.4 and its grandparent 0.2;
                // spreading stops once the passed weight is 0.0001 or less.
                float transmitted = result[boneName] * conservedFraction;
                if (transmitted <= WeightEpsilon) continue;
                int nextDistance = currentDistance + 1;

                if (towardParent && parentByBone.TryGetValue(boneName, out string? parent) && !string.IsNullOrEmpty(parent))
                    Relax(parent, transmitted, nextDistance, result, distance, queue);

                if (towardChildren && childrenByBone.TryGetValue(boneName, out var children))
                {
                    foreach (string child in children)
                        Relax(child, transmitted, nextDistance, result, distance, queue);
                }
            }
        }

        // Bones that are never reached are absent from the returned weights rather than stored as
        // zero.
        return new BoneMaskData { Weights = result };
    }

    public static BoneMaskData Feather(
        BoneMaskData mask,
        Skeleton skeleton,
        float falloff,
        BoneMaskFalloffDirection direction = BoneMaskFalloffDirection.Both,
        int maxDepth = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(skeleton);
        var topology = new List<(string Name, string? Parent)>();
        foreach (var bone in skeleton.Bones) topology.Add((bone.Name, bone.Parent));
        return Feather(mask, topology, falloff, direction, maxDepth);
    }

    private static void Relax(
        string target,
        float candidate,
        int candidateDistance,
        Dictionary<string, float> result,
        Dictionary<string, int> distance,
        Queue<string> queue)
    {
        // Equal or weaker candidates are ignored, so a bone is queued again only when its weight
        // rises, and its distance then becomes the length of the new path.
        if (result.TryGetValue(target, out float existing) && candidate <= existing) return;
        result[target] = candidate;
        distance[target] = candidateDistance;
        queue.Enqueue(target);
    }
}
