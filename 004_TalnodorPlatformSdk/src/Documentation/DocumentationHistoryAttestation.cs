/*
 * Builds attestation strings for documentation history: a SHA-256 scope from account and project,
 * then version-tagged strings that join that scope with protocol digests of an event or a
 * resolution.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace Talnodor.Platform.Sdk.Documentation;

public static class DocumentationHistoryAttestation
{
    public static string Scope(string account, string project = "")
    {
        if (string.IsNullOrWhiteSpace(account) || account.Length > 450 || project.Length > 100 ||
            project.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.'))
            throw new ArgumentException("Invalid history account/project scope.");
        // The length prefix marks where the account ends; account "ab" with an empty project
        // hashes "2:ab:".
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(account.Length + ":" + account + ":" + project)));
    }
    /// <summary>
    /// The receipt id is cleared before digesting, so the string does not depend on the receipt
    /// that may later carry it.
    /// </summary>
    public static string Event(string scope, DocumentationHistoryEvent value)
        => "documentation-history-privacy-v1:" + scope + ":" +
           DocumentationHistoryProtocol.Digest(value with { Privacy = value.Privacy with { ReceiptId = "" } });
    /// <summary>
    /// The store id is formatted "N" (32 hex digits, no hyphens) to keep the ':' separators
    /// unambiguous.
    /// </summary>
    public static string Resolution(string scope, Guid store, DocumentationHistoryResolution resolution, string policySha256)
        => "documentation-history-resolution-v1:" + scope + ":" + store.ToString("N") + ":" + policySha256 + ":" +
           DocumentationHistoryProtocol.Digest(resolution);
}
