using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// A device's answer to one terminal input request and revision. The owner's challenge carries
/// Digest() of it, so the signed approval covers exactly this answer.
/// </summary>
public sealed record TerminalInputAnswer(string RequestId, string Revision, TerminalInputAnswerKind Kind, string? Value = null)
{
    public string Digest() => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Join('\n', RequestId, Revision, Kind.ToString(), Value ?? ""))));
}
