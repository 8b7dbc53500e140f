/*
 * Spreads mask weights across a skeleton by breadth-first relaxation. It first builds parent and
 * child maps, then seeds a queue with clamped positive anchor weights of known bones. Each
 * dequeued bone passes its weight times the falloff to its parent, its children, or both, and each
 * bone keeps the highest weight that reaches it. The skeleton overload flattens bones into
 * name-parent pairs and delegates.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Offline authoring helpers for partial-body masks. Runtime sampling remains exact: masks are finished clip data and
/// never add hierarchy walks to gameplay playback.
/// </summary>
public static class BoneMaskHierarchy
{
    private const float WeightEpsilon = 0.0001f;

    /// <summary>
    /// Expands an explicitly selected mask through an authored skeleton hierarchy. The returned mask contains the
    /// positive selections of known bones plus bounded-depth descendants/ancestors. Each inherited weight is explicit;
    /// no undeclared bone becomes a hidden active weight.
    /// </summary>
    /// <param name="falloff">Per-edge multiplier in [0,1]. One preserves the anchor by depth; zero selects only anchors.</param>
    public static BoneMaskData Feather(
        BoneMaskData mask,
        IReadOnlyList<(string Name, string? Parent)> bones,
        float falloff,
        BoneMaskFalloffDirection direction = BoneMaskFalloffDirection.Both,
        int maxDepth = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(mask);
        ArgumentNullException.ThrowIfNull(bones);

        // Clamping keeps the falloff at one or below, so a weight can never grow along an edge. A
        // negative maxDepth acts as zero.
        float conservedFraction = System.Math.Clamp(falloff, 0f, 1f);
        int depthLimit = System.Math.Max(0, maxDepth);
        var parentByBone = new Dictionary<string, string?>(StringComparer.Ordinal);
        var childrenByParent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach ((string name, string? parent) in bones)
        {
            if (string.IsNullOrEmpty(name)) continue;
            parentByBone[name] = parent;
            if (string.IsNullOrEmpty(parent)) continue;
            if (!childrenByParent.TryGetValue(parent, out List<string>? children))
            {
                children = [];
                childrenByParent[parent] = children;
            }
            children.Add(name);
        }

        bool includeUp = direction is BoneMaskFalloffDirection.Ancestors or BoneMaskFalloffDirection.Both;
        bool includeDown = direction is BoneMaskFalloffDirection.Descendants or BoneMaskFalloffDirection.Both;
        var result = new Dictionary<string, float>(StringComparer.Ordinal);
        var distance = new Dictionary<string, int>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        foreach ((string name, float requestedWeight) in mask.Weights ?? [])
        {
            // Bones missing from the hierarchy and non-finite weights are dropped, so the result
            // holds known bones only.
            if (string.IsNullOrEmpty(name) || !parentByBone.ContainsKey(name) || !float.IsFinite(requestedWeight)) continue;
            float anchorWeight = System.Math.Clamp(requestedWeight, 0f, 1f);
            if (anchorWeight <= 0f) continue;
            result[name] = anchorWeight;
            distance[name] = 0;
            queue.Enqueue(name);
        }

        // A zero falloff or a zero depth ends the search at once, which returns just the anchors.
        while (conservedFraction > 0f && depthLimit > 0 && queue.Count > 0)
        {
            string current = queue.Dequeue();
            int currentDistance = distance[current];
            // Bones at the depth limit keep their weight but are not expanded further.
            if (currentDistance >= depthLimit) continue;
            // For example, an anchor of 1.0 with falloff 0.5 gives 0.5 to its neighbours and 0.25
            // one edge further. Spreading stops once a candidate drops to 0.0001 or below.
            float candidate = result[current] * conservedFraction;
            if (candidate <= WeightEpsilon) continue;
            int nextDistance = currentDistance + 1;

            if (includeUp && parentByBone.TryGetValue(current, out string? parent) && !string.IsNullOrEmpty(parent))
                Relax(parent, candidate, nextDistance, result, distance, queue);
            if (includeDown && childrenByParent.TryGetValue(current, out List<string>? children))
                foreach (string child in children)
                    Relax(child, candidate, nextDistance, result, distance, queue);
        }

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
        var bones = new List<(string Name, string? Parent)>();
        foreach (Bone bone in skeleton.Bones) bones.Add((bone.Name, bone.Parent));
        return Feather(mask, bones, falloff, direction, maxDepth);
    }

    private static void Relax(
        string target,
        float candidate,
        int candidateDistance,
        Dictionary<string, float> result,
        Dictionary<string, int> distance,
        Queue<string> queue)
    {
        // Only a strictly higher weight replaces an existing one and re-queues the bone. Because
        // weights only shrink along edges, the search ends.
        if (result.TryGetValue(target, out float existing) && candidate <= existing) return;
        result[target] = candidate;
        distance[target] = candidateDistance;
        queue.Enqueue(target);
    }
}
