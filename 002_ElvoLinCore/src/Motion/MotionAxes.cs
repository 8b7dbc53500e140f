using System.Text.Json.Serialization;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Motion;

/// <summary>Model-local axes and scale used by a motion profile.</summary>
public sealed class MotionAxes
{
    public float[] Up { get; set; } = new[] { 0f, 1f, 0f };
    public float[] Forward { get; set; } = new[] { 0f, 0f, 1f };

    /// <summary>Authored source units per metre. Metric actions multiply by this.</summary>
    public float UnitsPerMetre { get; set; } = 1f;

    /// <summary>
    /// A null or short array falls back to +Y up and +Z forward.
    /// </summary>
    [JsonIgnore]
    public Core.Math.Vec3 UpVector => LimbChainDefinition.ToVec3(Up, new Core.Math.Vec3(0, 1, 0));
    [JsonIgnore]
    public Core.Math.Vec3 ForwardVector => LimbChainDefinition.ToVec3(Forward, new Core.Math.Vec3(0, 0, 1));

    /// <summary>
    /// Both arrays are copied; a null array stays null in the copy.
    /// </summary>
    public MotionAxes Clone() => new()
    {
        Up = Up == null ? null! : (float[])Up.Clone(),
        Forward = Forward == null ? null! : (float[])Forward.Clone(),
        UnitsPerMetre = UnitsPerMetre,
    };
}
