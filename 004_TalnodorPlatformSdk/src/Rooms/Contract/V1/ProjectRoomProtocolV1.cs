using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// Statuses allowed on the interactive command envelope.
/// Stability axis: frozen compatibility surface once deployed widely; evolve additively.
/// </summary>
[JsonConverter(typeof(RoomActionEnvelopeStateJsonConverter))]
public enum RoomActionEnvelopeState
{
    /// <summary>
    /// Zero is the default for an unset field, so a missing or unrecognized status reads as Unknown
    /// rather than as a real state.
    /// </summary>
    Unknown = 0,
    Proposed,
    Available,
    Executing,
    Completed,
    Dismissed,
    Superseded,
    MergedInto,
    Expired
}

/// <summary>
/// Mutates-row vs touches-project-only command scope.
/// Stability axis: frozen compatibility surface once deployed widely; evolve additively.
/// </summary>
[JsonConverter(typeof(ProjectRoomCommandScopeJsonConverter))]
public enum ProjectRoomCommandScope
{
    /// <summary>
    /// Zero default keeps an absent scope from silently meaning Row or Project.
    /// </summary>
    Unknown = 0,
    Row,
    Project
}

/// <summary>
/// Typed argument slots eliminate stringly verb grammars inside the UI assistant.
/// Stability axis: frozen compatibility surface once deployed widely; evolve additively.
/// </summary>
[JsonConverter(typeof(ProjectRoomCommandArgumentKindJsonConverter))]
public enum ProjectRoomCommandArgumentKind
{
    /// <summary>
    /// Unset argument slots deserialize as Unknown, never as a concrete kind.
    /// </summary>
    Unknown = 0,
    RowId,
    ProjectSlug,
    Text,
    VersionNo,
    RelationKind,
    RelationId
}

/// <summary>
/// Reversibility hints for commands; reversible effects and destructive gestures are kept separate.
/// Stability axis: frozen compatibility surface once deployed widely; evolve additively.
/// </summary>
[JsonConverter(typeof(ProjectRoomCommandReversibilityJsonConverter))]
public enum ProjectRoomCommandReversibility
{
    /// <summary>
    /// Unknown at zero means an unset hint is never taken as Safe.
    /// </summary>
    Unknown = 0,
    Safe,
    Versioned,
    Destructive
}

/// <summary>
/// Honest degraded-mode enum surfaced inside envelopes instead of generic exceptions.
/// Stability axis: frozen compatibility surface once deployed widely; evolve additively.
/// </summary>
[JsonConverter(typeof(ProjectRoomCapabilityModeJsonConverter))]
public enum ProjectRoomCapabilityMode
{
    /// <summary>
    /// Here zero is Full, so an envelope without a mode reads as fully capable, unlike the other
    /// enums.
    /// </summary>
    Full = 0,
    DegradedQueued,
    ProvisionalLocal,
    ReadOnlySafe
}
