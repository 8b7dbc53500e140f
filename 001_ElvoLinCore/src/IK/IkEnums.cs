namespace ElvoLin.Core.IK;

/// <summary>Which way an arm's elbow bends relative to the body, from <see cref="ArmBendSignal"/>.</summary>
public enum ArmBendDirection
{
    Unknown,
    Straight,
    Inward,
    Outward
}

/// <summary>Side of a point around an endpoint-to-endpoint axis, from <see cref="PivotRelationSignal.Classify"/>.</summary>
public enum AxisSide
{
    Unknown,
    OnAxis,
    Positive,
    Negative
}

/// <summary>
/// A pivot's side relative to a reference point, from <see cref="PivotRelationSignal.ClassifyRelative"/>.
/// The second names are the same values as the Talnodor top-down painters call them: a reference
/// that lies on the axis (no side can be decided) reads Coincident, a pivot on the axis Inline, and
/// the two decided sides ReferenceForward and ReferenceBackward.
/// </summary>
public enum RelativeAxisSide
{
    Unknown,
    OnAxis,
    SameSideAsReference,
    OppositeSideFromReference,
    Coincident = Unknown,
    Inline = OnAxis,
    ReferenceForward = SameSideAsReference,
    ReferenceBackward = OppositeSideFromReference
}
