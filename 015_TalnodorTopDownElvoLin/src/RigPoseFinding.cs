namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// The verdict on one rest-pose invariant.
/// </summary>
/// <param name="Verdict">"pass", "fail", "unknown" or "not_applicable".</param>
/// <param name="Reason">Why the verdict is a fail or unknown; empty otherwise.</param>
public readonly record struct RigPoseFinding(string Verdict, string Reason)
{
    /// <summary>
    /// The invariant holds.
    /// </summary>
    public static RigPoseFinding Pass { get; } = new("pass", "");

    /// <summary>
    /// A rig with nothing to check.
    /// </summary>
    public static RigPoseFinding NotApplicable { get; } = new("not_applicable", "");

    /// <summary>
    /// The invariant is broken.
    /// </summary>
    public static RigPoseFinding Fail(string reason) => new("fail", reason);

    /// <summary>
    /// Something is missing.
    /// </summary>
    public static RigPoseFinding Unknown(string reason) => new("unknown", reason);
}
