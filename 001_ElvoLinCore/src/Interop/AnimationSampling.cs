using ElvoLin.Core.Interop.Gltf;

namespace ElvoLin.Core.Interop;

public static class AnimationSampling
{
    /// <summary>
    /// One warning per scale channel of the animation that may scale its node: the importers carry
    /// rotation and translation only. A channel whose accessor bounds show a constant unit scale is
    /// not reported.
    /// </summary>
    public static IEnumerable<string> UnsupportedScaleWarnings(GltfDocument document, int animationIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Animations is null || animationIndex < 0 || animationIndex >= document.Animations.Count) yield break;
        var animation = document.Animations[animationIndex];
        foreach (var channel in animation.Channels)
        {
            if (!string.Equals(channel.Target.Path, "scale", StringComparison.Ordinal)) continue;
            if (channel.Sampler >= 0 && channel.Sampler < animation.Samplers.Count)
            {
                var output = animation.Samplers[channel.Sampler].Output;
                var accessor = output >= 0 && output < document.Accessors.Count ? document.Accessors[output] : null;
                if (accessor?.Min is { } min && accessor.Max is { } max
                    && min.Concat(max).All(v => MathF.Abs(v - 1f) <= 1e-4f)) continue;
            }
            var node = channel.Target.Node is int index && document.Nodes is { } nodes && index >= 0 && index < nodes.Count
                ? nodes[index].Name ?? $"node_{index}"
                : "?";
            yield return $"scale animation on '{node}' is not supported and is ignored.";
        }
    }
}
