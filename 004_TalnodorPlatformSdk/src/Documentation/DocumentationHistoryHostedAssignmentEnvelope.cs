/*
 * Defines the records in a hosted history assignment envelope and derives a repeatable store Guid
 * for each account from a root store id, engine, profile and account scope.
 */
namespace Talnodor.Platform.Sdk.Documentation;

using System;
using System.Linq; using System.Security.Cryptography; using System.Text;
using System.Text.Json; using System.Text.Json.Serialization;

/// <summary>
/// SyncRequestedUtc is left out of the JSON when it is null.
/// </summary>
public sealed record DocumentationHistoryHostedAccount(string AccountId,
 string Project, Guid StoreId) { [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public DateTimeOffset? SyncRequestedUtc { get; init; } }

public sealed record DocumentationHistoryHostedAssignments(Guid RootStoreId, string Engine,
 string Profile, long Revision, DocumentationHistoryHostedAccount[] Accounts, bool Complete);

public static class DocumentationHistoryHostedStores {
 /// <summary>
 /// Throws on an empty root, an engine other than "psa" or "documenter", a null, empty or
 /// over-100-character profile, profile characters other than ASCII letters, digits, '-', '.' or
 /// '_', or control characters in the account.
 /// </summary>
 public static Guid Derive(Guid root, string account, string project, string engine,
  string profile) { if (root == Guid.Empty || (engine != "psa" &&
  engine != "documenter") || profile is not { Length: > 0 and <= 100 } ||
  profile.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_') ||
  account.Any(char.IsControl)) throw new ArgumentException("Invalid hosted history binding.");
  // The Guid is the first 16 bytes of the SHA-256 of the prefixed string, read big-endian, so
  // equal inputs give equal ids.
  var scope = DocumentationHistoryAttestation.Scope(account, project); return new(SHA256.HashData(
   Encoding.UTF8.GetBytes("documentation-hosted-store-v1:" + root.ToString("N") + ":" + engine +
    ":" + profile + ":" + scope)).AsSpan(0, 16), true); }
}
