namespace Galtarex.Host.Serve;

using System.Diagnostics.CodeAnalysis;

/// <summary>
///     A durable, bodyless account of why the first authoritative frame could not
///     be represented inside the participant protocol.
/// </summary>
public sealed record InitialSnapshotFailure(
    string Code,
    string Stage,
    string? ExceptionType,
    int BodyBytes = -1);

/// <summary>
///     Encodes a snapshot without letting one implausible world turn into exception
///     evidence of an entire match server.
/// </summary>
public static class InitialSnapshotFrame
{
    /// <summary>
    /// On false, frame is empty and failure is set. Serializer exceptions become a failure record
    /// instead of escaping.
    /// </summary>
    public static bool TryPrepare(Func<byte[]> serialize, out byte[] frame, [NotNullWhen(false)] out InitialSnapshotFailure? failure)
    {
        ArgumentNullException.ThrowIfNull(serialize);
        frame = [];
        failure = null;
        byte[] body;
        try
        {
            body = serialize();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not AccessViolationException)
        {
            failure = new InitialSnapshotFailure(
                "InitialSnapshotUnavailable", "snapshot-serialization", exception.GetType().Name);
            return false;
        }

        // An envelope that refuses the body records only its length, so the failure never carries
        // snapshot content.
        if (Net.WireProtocol.TryEncodeEnvelope(Net.WireOpcode.InitialSnapshotResponse, body, out frame))
            return true;

        failure = new InitialSnapshotFailure(
            "InitialSnapshotTooLarge", "wire-envelope", null, body.Length);
        return false;
    }
}
