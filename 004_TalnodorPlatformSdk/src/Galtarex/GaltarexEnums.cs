using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// Client/service display state for galtarex rooms.
/// </summary>
/// <remarks>
/// Stability: compatibility-critical protocol enum. All values are part of the galtarex public surface.
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter<GaltarexRoomState>))]
public enum GaltarexRoomState
{
    /// <summary>
    /// Serialized by name, so renaming a member breaks the wire contract while reordering does not.
    /// </summary>
    Unknown = 0,
    Reserving,
    Lobby,
    Running,
    Settling,
    Completed,
    Refunding,
    Refunded,
    Failed,
    Spawning,
    Dead,
    Settled,
    Aborted,
}

/// <summary>
/// Wallet ledger operation categories.
/// </summary>
/// <remarks>
/// Stability: compatibility-critical protocol enum. Values are part of the galtarex wallet operation contract.
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter<GaltarexWalletOperationKind>))]
public enum GaltarexWalletOperationKind
{
    /// <summary>
    /// Zero default leaves an unset operation as Unknown instead of a booking kind.
    /// </summary>
    Unknown = 0,
    ReserveStake,
    ReserveEntry,
    Payout,
    /// <summary>
    /// ReturnStake and Refund are distinct names, so each keeps its own wire value.
    /// </summary>
    ReturnStake,
    Refund,
}
