/*
 * Version-1 contract for email decisions: a capability record and a receipt request, both
 * defaulting their version and assembly hash from the static protocol class, whose compatibility
 * check tests such a pair against its two constants.
 */
using System;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomEmailDecisionCapability
{
    public string ProtocolVersion { get; init; } = ProjectRoomEmailDecisionProtocol.Version;
    public bool CanParse { get; init; }
    public bool CanRender { get; init; }
    public bool CanRelay { get; init; }
    public bool CanExecute { get; init; }
    public bool CanListRequests { get; init; }
    public string ProtocolAssemblyHash { get; init; } =
        ProjectRoomEmailDecisionProtocol.AssemblyManifestHash;
}

public static class ProjectRoomEmailDecisionProtocol
{
    public const string Version = "awp-email-decision-v1";
    public const string AssemblyManifestHash =
        "bc286a5d5a676d53d95ac6e7d76c3605084ad0466b33aee294294032a45c3528";

    /// <summary>
    /// Both values must match: the version ordinally, so case matters, and the hash ignoring case,
    /// so an uppercase hex form still passes; null for either argument returns false.
    /// </summary>
    public static bool IsCompatible(string protocolVersion, string protocolAssemblyHash)
    {
        return string.Equals(protocolVersion, Version, StringComparison.Ordinal) &&
            string.Equals(
                protocolAssemblyHash,
                AssemblyManifestHash,
                StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record ProjectRoomEmailDecisionLlmCandidate
{
    public string ActionId { get; init; }
    public double Confidence { get; init; }
    public bool Ambiguous { get; init; }
    public string? Note { get; init; }
}

public sealed record ProjectRoomEmailDecisionReceiptRequest
{
    public string ProtocolVersion { get; init; } = ProjectRoomEmailDecisionProtocol.Version;
    public string ProtocolAssemblyHash { get; init; } =
        ProjectRoomEmailDecisionProtocol.AssemblyManifestHash;
    public required string RequestId { get; init; }
    public required string ProviderMessageId { get; init; }
    public string? ProviderThreadId { get; init; }
    public string? InternetMessageId { get; init; }
    public required string SenderAddress { get; init; }
    public required string BodyText { get; init; }
    public string? BodyHtml { get; init; }
    public DateTimeOffset ReceivedUtc { get; init; }
    /// <summary>
    /// Sender authentication results are carried as plain flags; nothing here checks them.
    /// </summary>
    public bool DmarcPassed { get; init; }
    public bool SpfAlignedPassed { get; init; }
    public bool DkimAlignedPassed { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so an unset value is still a string.
    /// </summary>
    public string ObservedTargetVersion { get; init; } = string.Empty;
    /// <summary>
    /// Null when no model suggestion accompanies the request.
    /// </summary>
    public ProjectRoomEmailDecisionLlmCandidate? LlmCandidate { get; init; }
}
