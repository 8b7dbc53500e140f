using System.Text.Json.Serialization;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Motion;

/// <summary>
/// One independent contact/locomotion lane. <see cref="Bones"/> is ordered root-to-tip
/// and lists the bones above <see cref="Endpoint"/>; an endpoint-only chain needs none.
/// </summary>
public sealed class LimbChainDefinition
{
    public string Name { get; set; } = string.Empty;
    public LimbChainKind Kind { get; set; } = LimbChainKind.Articulated;
    public List<string> Bones { get; set; } = new();
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// Optional helper bone beyond the endpoint (e.g. the foot's toe). It is
    /// carried along with the endpoint's solved placement at its bind-pose
    /// offset; the solver never grounds it.
    /// </summary>
    public string? Tip { get; set; }

    public float[] ContactOffset { get; set; } = new[] { 0f, 0f, 0f };

    /// <summary>
    /// Model-local direction toward which the middle joint of a
    /// <see cref="LimbChainKind.Articulated"/> chain bends.
    /// </summary>
    public float[] BendDirection { get; set; } = new[] { 0f, 0f, 1f };

    public float ReachLimit { get; set; }
    /// <summary>
    /// Chains in the same group share an automatic phase offset.
    /// </summary>
    public string GaitGroup { get; set; } = "a";

    /// <summary>
    /// <c>0..1</c> cycle offset of this chain.
    /// Negative means automatic from the grounded gait groups and
    /// <see cref="GaitControls.PhaseOffset"/>: one group 0, two groups 0
    /// versus 0.5, and 0/0.25/0.5/0.75 across four groups.
    /// </summary>
    public float PhaseOffset { get; set; } = -1f;

    /// <summary>
    /// Ungrounded chains are left out when MotionProfile.ResolvePhaseOffset collects groups.
    /// </summary>
    public bool Grounded { get; set; } = true;

    /// <summary>
    /// Derived views are not serialized; the arrays are the stored form.
    /// </summary>
    [JsonIgnore]
    public Core.Math.Vec3 ContactOffsetVector => ToVec3(ContactOffset, Core.Math.Vec3.Zero);
    [JsonIgnore]
    public Core.Math.Vec3 BendDirectionVector => ToVec3(BendDirection, new Core.Math.Vec3(0, 0, 1));

    /// <summary>
    /// A null array or one with fewer than three entries gives the fallback; entries past the third
    /// are ignored.
    /// </summary>
    internal static Core.Math.Vec3 ToVec3(float[] values, Core.Math.Vec3 fallback) =>
        values == null || values.Length < 3 ? fallback : new Core.Math.Vec3(values[0], values[1], values[2]);

    /// <summary>
    /// Lists and arrays are copied, so editing the clone leaves the source intact. Null members
    /// stay null.
    /// </summary>
    public LimbChainDefinition Clone() => new()
    {
        Name = Name,
        Kind = Kind,
        Bones = Bones == null ? null! : new List<string>(Bones),
        Endpoint = Endpoint,
        Tip = Tip,
        ContactOffset = ContactOffset == null ? null! : (float[])ContactOffset.Clone(),
        BendDirection = BendDirection == null ? null! : (float[])BendDirection.Clone(),
        ReachLimit = ReachLimit,
        GaitGroup = GaitGroup,
        PhaseOffset = PhaseOffset,
        Grounded = Grounded,
    };
}
