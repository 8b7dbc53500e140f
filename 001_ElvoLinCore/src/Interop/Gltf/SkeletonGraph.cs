/*
 * Builds a joint hierarchy from a glTF document read through GltfReader, and computes world
 * transforms of its nodes at rest or at a time in an animation. Build first records each node's
 * parent from the Children lists. It then picks the joints (the skin joints, or every node) and
 * gives each one its nearest joint ancestor and its rest world transform. WorldTransforms does the
 * shared work: it starts from each node's rest local translation, rotation and scale, replaces
 * whatever the chosen animation's channels sample, then composes parents down the node tree,
 * caching each node's result. SampleWorldPose reads those results back in Joints order.
 */
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Interop.Gltf;

/// <summary>One skeleton joint: its node, its nearest joint ancestor and its rest-pose world transform.</summary>
public sealed class SkeletonJoint
{
    public string Name { get; set; } = "";
    public int NodeIndex { get; set; }
    /// <summary>Index into <see cref="SkeletonGraph.Joints"/>, or -1 for a root joint.</summary>
    public int ParentIndex { get; set; } = -1;
    public Vec3 RestWorldPosition { get; set; }
    public Quaternion RestWorldRotation { get; set; }
}

/// <summary>
/// The joint hierarchy of a glTF file: the joints of its skins (every node when it has no skin),
/// with rest-pose world transforms and world poses sampled from its animations. World transforms
/// include every ancestor node, joint or not.
/// </summary>
public sealed class SkeletonGraph
{
    /// <summary>
    /// Parent node of each node, or -1 for a root. If several nodes list the same child, the
    /// highest-indexed parent wins, because the loop in Build overwrites earlier entries.
    /// </summary>
    private readonly int[] _nodeParent;
    private readonly List<SkeletonJoint> _joints;

    /// <summary>
    /// Build is the only caller. It passes an empty joint list and fills it afterwards, because
    /// WorldTransforms needs the instance but not the joints.
    /// </summary>
    private SkeletonGraph(GltfReader reader, int[] nodeParent, List<SkeletonJoint> joints)
    {
        Reader = reader;
        _nodeParent = nodeParent;
        _joints = joints;
    }

    public GltfReader Reader { get; }
    public IReadOnlyList<SkeletonJoint> Joints => _joints;

    public static SkeletonGraph Build(GltfReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // A document without nodes yields a graph with no joints.
        var nodes = reader.Document.Nodes ?? [];
        var nodeParent = new int[nodes.Count];
        Array.Fill(nodeParent, -1);
        // Children that are out of range or point at the node itself are skipped. A cycle through
        // several nodes can still form, so later walks are bounded by the node count.
        for (var i = 0; i < nodes.Count; i++)
            foreach (var child in nodes[i].Children ?? [])
                if (child >= 0 && child < nodes.Count && child != i) nodeParent[child] = i;

        var jointNodes = new List<int>();
        // Joints from every skin are merged in first-seen order, with duplicates and out-of-range
        // indices dropped. This order becomes the joint order.
        foreach (var skin in reader.Document.Skins ?? [])
            foreach (var node in skin.Joints)
                if (node >= 0 && node < nodes.Count && !jointNodes.Contains(node)) jointNodes.Add(node);
        // With no usable skin joint, every node becomes a joint, in node order.
        if (jointNodes.Count == 0) jointNodes.AddRange(Enumerable.Range(0, nodes.Count));

        var graph = new SkeletonGraph(reader, nodeParent, []);
        // Rest pose of every node, computed once; a null animation applies no channels.
        var rest = graph.WorldTransforms(null, 0f);
        var jointOfNode = new Dictionary<int, int>();
        // jointNodes has no duplicates, so each node maps to exactly one joint index.
        for (var j = 0; j < jointNodes.Count; j++) jointOfNode[jointNodes[j]] = j;
        foreach (var node in jointNodes)
        {
            var parent = -1;
            var guard = 0;
            // Walks up node parents, passing over non-joint nodes, until it meets a joint. A
            // failed TryGetValue leaves parent at 0, hence the reset to -1. Example: joints are
            // nodes [3, 5] and node 5 sits under 4, which sits under 3. Node 4 is no joint, so
            // parent is reset to -1; node 3 is joint 0, so parent becomes 0.
            for (var ancestor = nodeParent[node]; ancestor >= 0 && guard++ < nodes.Count; ancestor = nodeParent[ancestor])
                if (jointOfNode.TryGetValue(ancestor, out parent)) break;
                else parent = -1;
            // An empty node name falls back to "node_" plus the node index.
            graph._joints.Add(new SkeletonJoint
            {
                Name = string.IsNullOrEmpty(nodes[node].Name) ? $"node_{node}" : nodes[node].Name!,
                NodeIndex = node,
                ParentIndex = parent,
                RestWorldPosition = rest[node].Position,
                RestWorldRotation = rest[node].Rotation,
            });
        }
        return graph;
    }

    /// <summary>The joint with this name: an exact match first, then one that differs only in case.</summary>
    public int? FindJoint(string name)
    {
        // An exact match wins even over an earlier case-only match. With joints "Hand" then
        // "hand", FindJoint("hand") returns 1.
        for (var i = 0; i < _joints.Count; i++)
            if (string.Equals(_joints[i].Name, name, StringComparison.Ordinal)) return i;
        for (var i = 0; i < _joints.Count; i++)
            if (string.Equals(_joints[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
        return null;
    }

    /// <summary>
    /// World rotation and position of every joint (indexed like <see cref="Joints"/>) at
    /// <paramref name="time"/> seconds into the animation; a null animation gives the rest pose.
    /// Times outside the keyed range hold the first or last key.
    /// </summary>
    public (Quaternion Rotation, Vec3 Translation)[] SampleWorldPose(int? animationIndex, float time)
    {
        // Transforms are resolved for all nodes, non-joints included, because joint world
        // transforms depend on every ancestor.
        var world = WorldTransforms(animationIndex, time);
        var pose = new (Quaternion Rotation, Vec3 Translation)[_joints.Count];
        for (var j = 0; j < _joints.Count; j++)
            pose[j] = (world[_joints[j].NodeIndex].Rotation, world[_joints[j].NodeIndex].Position);
        return pose;
    }

    private (Vec3 Position, Quaternion Rotation)[] WorldTransforms(int? animationIndex, float time)
    {
        var nodes = Reader.Document.Nodes ?? [];
        var local = new (Vec3 T, Quaternion R, Vec3 S)[nodes.Count];
        // Channels only overwrite these rest values, so unanimated properties keep their rest
        // pose.
        for (var i = 0; i < nodes.Count; i++) local[i] = RestLocal(nodes[i]);

        if (animationIndex is int index)
        {
            var animations = Reader.Document.Animations;
            // A non-null index must name an existing animation.
            if (animations is null || index < 0 || index >= animations.Count) throw new ArgumentOutOfRangeException(nameof(animationIndex));
            var animation = animations[index];
            foreach (var channel in animation.Channels)
            {
                // Channels without a target node, or with a node or sampler index out of range,
                // are ignored.
                if (channel.Target.Node is not int node || node < 0 || node >= nodes.Count) continue;
                if (channel.Sampler < 0 || channel.Sampler >= animation.Samplers.Count) continue;
                // Rotation samples are 4 floats, translation and scale 3; any other path gets
                // width 0 and is skipped.
                var width = channel.Target.Path switch { "rotation" => 4, "translation" or "scale" => 3, _ => 0 };
                if (width == 0) continue;
                var value = Sample(animation.Samplers[channel.Sampler], width, time);
                // A sampler with no keys leaves the rest value in place.
                if (value is null) continue;
                // When several channels drive the same node and path, the last one wins. Rotations
                // are renormalized because interpolated quaternions need not be unit length.
                local[node] = channel.Target.Path switch
                {
                    "rotation" => (local[node].T, new Quaternion(value[0], value[1], value[2], value[3]).Normalized(), local[node].S),
                    "translation" => (new Vec3(value[0], value[1], value[2]), local[node].R, local[node].S),
                    _ => (local[node].T, local[node].R, new Vec3(value[0], value[1], value[2])),
                };
            }
        }

        // Null marks a node not yet resolved, so each node is composed only once.
        var world = new (Vec3 Position, Quaternion Rotation, Vec3 Scale)?[nodes.Count];
        (Vec3 Position, Quaternion Rotation, Vec3 Scale) Resolve(int node, int depth)
        {
            if (world[node] is { } done) return done;
            var (t, r, s) = local[node];
            // The depth bound stops recursion on a parent cycle; the node is then treated as a
            // root.
            var parent = _nodeParent[node];
            (Vec3, Quaternion, Vec3) result = parent >= 0 && depth < nodes.Count
                ? Compose(Resolve(parent, depth + 1), t, r, s)
                : (t, r, s);
            world[node] = result;
            return result;
        }
        var output = new (Vec3 Position, Quaternion Rotation)[nodes.Count];
        // Parents are resolved on demand by the recursion, so index order needs no topological
        // sort.
        for (var i = 0; i < nodes.Count; i++)
        {
            var (position, rotation, _) = Resolve(i, 0);
            output[i] = (position, rotation);
        }
        return output;
    }

    /// <summary>Scale is carried per axis and applied to child translations, which is exact for uniform scale.</summary>
    private static (Vec3, Quaternion, Vec3) Compose((Vec3 Position, Quaternion Rotation, Vec3 Scale) parent, Vec3 t, Quaternion r, Vec3 s)
    {
        // Parent scale multiplies the child translation per axis before the parent rotation turns
        // it. Example: parent at (0,1,0) with identity rotation and scale (2,2,2), child t
        // (0,0.5,0), gives world position (0,2,0).
        var scaled = new Vec3(t.X * parent.Scale.X, t.Y * parent.Scale.Y, t.Z * parent.Scale.Z);
        // Rotation is parent times child, renormalized to limit drift; scales multiply per axis.
        return (parent.Position + parent.Rotation.Rotate(scaled),
            (parent.Rotation * r).Normalized(),
            new Vec3(s.X * parent.Scale.X, s.Y * parent.Scale.Y, s.Z * parent.Scale.Z));
    }

    private static (Vec3 T, Quaternion R, Vec3 S) RestLocal(GltfNode node)
    {
        // A 16-value matrix takes precedence. When Decompose reports failure, the code falls
        // through to the separate translation, rotation and scale.
        if (node.Matrix is { Length: 16 } m)
        {
            // glTF stores the matrix column-major, which is System.Numerics' row-vector layout.
            var matrix = new System.Numerics.Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
            if (System.Numerics.Matrix4x4.Decompose(matrix, out var scale, out var rotation, out var translation))
                return (new Vec3(translation.X, translation.Y, translation.Z),
                    new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W).Normalized(),
                    new Vec3(scale.X, scale.Y, scale.Z));
        }
        // Arrays of the wrong length are ignored, and identity defaults apply.
        var tr = node.Translation is { Length: 3 } a ? new Vec3(a[0], a[1], a[2]) : Vec3.Zero;
        // A zero-length quaternion normalizes to identity.
        var rot = node.Rotation is { Length: 4 } q ? new Quaternion(q[0], q[1], q[2], q[3]).Normalized() : Quaternion.Identity;
        var sc = node.Scale is { Length: 3 } b ? new Vec3(b[0], b[1], b[2]) : new Vec3(1f, 1f, 1f);
        return (tr, rot, sc);
    }

    /// <summary>The sampler's value at <paramref name="time"/>; null when it has no keys.</summary>
    private float[]? Sample(GltfAnimationSampler sampler, int width, float time)
    {
        // Keys are read through the reader on every call; nothing is cached.
        var times = Reader.ReadFloats(sampler.Input);
        var values = Reader.ReadFloats(sampler.Output);
        var cubic = string.Equals(sampler.Interpolation, "CUBICSPLINE", StringComparison.OrdinalIgnoreCase);
        // A cubic-spline key holds in-tangent, value and out-tangent.
        var stride = cubic ? width * 3 : width;
        // The key count is the smaller of the time count and the number of whole value groups.
        // Example: a cubic rotation has stride 12, so 5 times and 48 values give 4 keys.
        var count = System.Math.Min(times.Length, values.Length / stride);
        if (count == 0) return null;
        // For cubic keys this skips the in-tangent and returns the middle value group.
        float[] Value(int key) => values.AsSpan(key * stride + (cubic ? width : 0), width).ToArray();
        // Times before the first key or after the last hold the end value.
        if (count == 1 || time <= times[0]) return Value(0);
        if (time >= times[count - 1]) return Value(count - 1);
        // Assuming ascending times, k ends at the last key at or before time, at most count-2.
        // Example: times [0,1,2] with time 1.5 give k=1 and u=0.5.
        var k = 0;
        while (k < count - 2 && time >= times[k + 1]) k++;
        var span = times[k + 1] - times[k];
        // A zero-length interval gives u=0, which selects key k.
        var u = span > 0f ? (time - times[k]) / span : 0f;
        // STEP holds key k until the next key's time.
        if (string.Equals(sampler.Interpolation, "STEP", StringComparison.OrdinalIgnoreCase)) return Value(k);
        var a = Value(k);
        var b = Value(k + 1);
        var result = new float[width];
        if (cubic)
        {
            // Hermite basis with tangents scaled by the key interval.
            float u2 = u * u, u3 = u2 * u;
            for (var c = 0; c < width; c++)
            {
                // The out-tangent of key k is its third group, the in-tangent of key k+1 its first
                // group; both are scaled by the interval length.
                var outTangent = values[k * stride + 2 * width + c] * span;
                var inTangent = values[(k + 1) * stride + c] * span;
                result[c] = (2 * u3 - 3 * u2 + 1) * a[c] + (u3 - 2 * u2 + u) * outTangent + (-2 * u3 + 3 * u2) * b[c] + (u3 - u2) * inTangent;
            }
            // Cubic rotations leave here unnormalized; WorldTransforms normalizes them.
            return result;
        }
        if (width == 4)
        {
            // Any interpolation other than STEP or CUBICSPLINE, missing included, is treated as
            // linear; rotations use Slerp along the shorter arc.
            var q = Quaternion.Slerp(new Quaternion(a[0], a[1], a[2], a[3]), new Quaternion(b[0], b[1], b[2], b[3]), u);
            return [q.X, q.Y, q.Z, q.W];
        }
        // Component-wise blend. Example: a=0, b=10, u=0.25 gives 2.5.
        for (var c = 0; c < width; c++) result[c] = a[c] + (b[c] - a[c]) * u;
        return result;
    }
}
