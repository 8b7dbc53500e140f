using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Interop;

/// <summary>What the classifier found: target bone → source joint index, position-driven feet, and notes on each step.</summary>
public sealed class StructuralClassification
{
    public List<string> Notes { get; } = [];
    public Dictionary<string, int> ByTarget { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, LegPositionBone> Legs { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Finds a humanoid in a skeleton by its shape alone, in the map's forward-fixed frame (+Y up, +Z
/// forward, the character's left at +X): the hips are the first joint with two branches reaching
/// down and one reaching up; the chest is where the up branch forks sideways; the neck and head
/// continue upward; each sideways fork is an arm (clavicle, upper arm, forearm, hand) and each
/// downward branch a leg whose foot becomes a position-driven bone under the hips. Dropped joints
/// and targets that are already mapped are left alone.
/// </summary>
public static class StructuralClassifier
{
    public static StructuralClassification Classify(SkeletonGraph graph, BoneMapConfig map, List<string> alreadyMapped)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(map);
        var result = new StructuralClassification();
        var joints = graph.Joints;
        if (joints.Count == 0)
        {
            result.Notes.Add("no joints to classify.");
            return result;
        }

        var fix = map.ForwardFix();
        var position = joints.Select(j => fix.Rotate(j.RestWorldPosition)).ToArray();
        var children = new List<int>[joints.Count];
        for (var i = 0; i < joints.Count; i++) children[i] = [];
        for (var i = 0; i < joints.Count; i++)
            if (joints[i].ParentIndex >= 0 && !map.IsDropped(joints[i].Name)) children[joints[i].ParentIndex].Add(i);

        var height = position.Max(p => p.Y) - position.Min(p => p.Y);
        if (height <= 1e-6f)
        {
            result.Notes.Add("the skeleton has no height; nothing classified.");
            return result;
        }

        // Lowest and highest point, and widest sideways reach, of each joint's subtree.
        var low = new float[joints.Count];
        var high = new float[joints.Count];
        var wide = new float[joints.Count];
        void Extent(int j)
        {
            low[j] = high[j] = position[j].Y;
            wide[j] = MathF.Abs(position[j].X);
            foreach (var c in children[j])
            {
                Extent(c);
                low[j] = MathF.Min(low[j], low[c]);
                high[j] = MathF.Max(high[j], high[c]);
                wide[j] = MathF.Max(wide[j], wide[c]);
            }
        }
        foreach (var root in Enumerable.Range(0, joints.Count).Where(j => joints[j].ParentIndex < 0)) Extent(root);

        var taken = new HashSet<string>(alreadyMapped ?? [], StringComparer.OrdinalIgnoreCase);
        void Claim(string target, int joint)
        {
            if (taken.Add(target)) result.ByTarget[target] = joint;
        }

        // Hips: breadth-first, the first joint with two branches reaching a quarter height below
        // it and one reaching above it.
        int hips = -1;
        var queue = new Queue<int>(Enumerable.Range(0, joints.Count).Where(j => joints[j].ParentIndex < 0));
        while (queue.Count > 0 && hips < 0)
        {
            var j = queue.Dequeue();
            var down = children[j].Count(c => low[c] < position[j].Y - 0.25f * height);
            var up = children[j].Count(c => high[c] > position[j].Y + 0.1f * height);
            if (down >= 2 && up >= 1) hips = j;
            foreach (var c in children[j]) queue.Enqueue(c);
        }
        if (hips < 0)
        {
            result.Notes.Add("no hips found: no joint has two legs below and a spine above it.");
            return result;
        }
        Claim("hips", hips);
        result.Notes.Add($"hips: '{joints[hips].Name}'.");

        // Legs: the two lowest-reaching downward branches, each followed down its lowest child.
        var legs = children[hips].Where(c => low[c] < position[hips].Y - 0.25f * height).OrderBy(c => low[c]).Take(2).ToList();
        foreach (var leg in legs)
        {
            var chain = Follow(leg, children, c => -low[c]);
            var foot = chain[System.Math.Min(2, chain.Count - 1)];
            var side = position[chain[^1]].X >= position[hips].X ? "l" : "r";
            if (taken.Add($"{side}_foot"))
            {
                result.Legs[$"{side}_foot"] = new LegPositionBone { SourceJoint = joints[foot].Name, Parent = "hips" };
                result.Notes.Add($"{side}_foot: '{joints[foot].Name}' (position-driven).");
            }
        }

        // Spine up to the chest, the first joint whose children reach out sideways.
        var upChild = children[hips].Where(c => high[c] > position[hips].Y + 0.1f * height).OrderByDescending(c => high[c]).FirstOrDefault(-1);
        if (upChild < 0) return result;
        var lateral = 0.15f * height;
        var chest = -1;
        for (var j = upChild; j >= 0; j = children[j].OrderByDescending(c => high[c]).FirstOrDefault(-1))
        {
            if (children[j].Count(c => MathF.Abs(position[c].X - position[j].X) > 0.02f * height && wide[c] > MathF.Abs(position[j].X) + lateral) >= 2)
            {
                chest = j;
                break;
            }
        }
        if (chest < 0)
        {
            result.Notes.Add("no chest found: the spine never forks into two arms.");
            return result;
        }
        if (upChild != chest) Claim("spine", upChild);
        Claim("chest", chest);
        result.Notes.Add($"chest: '{joints[chest].Name}'.");

        var arms = children[chest].Where(c => wide[c] > MathF.Abs(position[chest].X) + lateral).OrderByDescending(c => wide[c]).Take(2).ToList();
        var neck = children[chest].Where(c => !arms.Contains(c)).OrderByDescending(c => high[c]).FirstOrDefault(-1);
        if (neck >= 0)
        {
            Claim("neck", neck);
            var head = children[neck].OrderByDescending(c => high[c]).FirstOrDefault(-1);
            Claim("head", head >= 0 ? head : neck);
        }

        foreach (var arm in arms)
        {
            var chain = Follow(arm, children, c => wide[c]);
            var side = position[chain[^1]].X >= position[chest].X ? "l" : "r";
            // Four or more joints start with a clavicle; fewer start at the upper arm.
            var names = chain.Count >= 4
                ? new[] { "shoulder", "upperarm", "forearm", "hand" }
                : new[] { "upperarm", "forearm", "hand" };
            for (var k = 0; k < names.Length && k < chain.Count; k++) Claim($"{side}_{names[k]}", chain[k]);
            result.Notes.Add($"{side} arm: '{joints[chain[0]].Name}' … '{joints[chain[System.Math.Min(names.Length, chain.Count) - 1]].Name}'.");
        }
        return result;
    }

    /// <summary>The joint and its descendants, always stepping to the child scoring highest.</summary>
    private static List<int> Follow(int start, List<int>[] children, Func<int, float> score)
    {
        var chain = new List<int> { start };
        for (var j = start; children[j].Count > 0 && chain.Count < 64;)
        {
            j = children[j].OrderByDescending(score).First();
            chain.Add(j);
        }
        return chain;
    }
}
