/*
 * Computes lowercase hex SHA-256 fingerprints that tie a hosted assignment first to its enrollment
 * and then to a snapshot of accounts. Enrollment checks the client, store binding, base URL,
 * policy digest and RSA public key, then hashes them together with a digest of the key. Snapshot
 * takes that enrollment digest and hashes it with one line per account. Digest is the shared
 * format check for both digests.
 */
using Talnodor.Platform.Sdk.Protection;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Documentation;

public sealed record DocumentationHistoryHostedAssignmentPage(
    int SchemaVersion,
    string ClientId,
    Guid RootStoreId,
    string Engine,
    string Profile,
    long Revision,
    string NativeBaseUrl,
    string EnrollmentSha256,
    string SnapshotSha256,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    int Offset,
    int Total,
    DocumentationHistoryHostedAccount[] Accounts,
    string NextCursor,
    bool Complete);

public static class DocumentationHistoryHostedPaging
{
    public const int PageSize = 50;
    public const int MaxAccounts = 10_000;
    public const int MaxCursorCharacters = 4096;
    public const int MaxPageBytes = 262_144;

    public static string Enrollment(
        string client,
        Guid root,
        string engine,
        string profile,
        long revision,
        string nativeBaseUrl,
        string policy,
        string publicKey)
    {
        // The derived value is discarded: the call matters only for what it does with root, engine
        // and profile, and it runs before the checks below.
        _ = DocumentationHistoryHostedStores.Derive(
            root,
            "binding-check",
            string.Empty,
            engine,
            profile);
        if (
            string.IsNullOrWhiteSpace(client) ||
            client.Length > 128 ||
            client.Any(char.IsControl) ||
            revision < 1 ||
            !Uri.TryCreate(nativeBaseUrl, UriKind.Absolute, out var locator) ||
            locator.Scheme is not ("http" or "https") ||
            locator.UserInfo.Length > 0 ||
            locator.Query.Length > 0 ||
            locator.Fragment.Length > 0 ||
            locator.AbsolutePath != "/" ||
            !Digest(policy) ||
            publicKey is null ||
            publicKey.Length is < 1 or > 8192 ||
            publicKey.Contains("PRIVATE KEY", StringComparison.Ordinal))
        {
            throw new ArgumentException("Invalid hosted enrollment binding.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey.AsSpan());
        // The import above throws if the PEM holds no key; keys outside 2048 to 6144 bits are
        // rejected here.
        if (rsa.KeySize is < 2048 or > 6144)
        {
            throw new ArgumentException("Invalid hosted signing key.");
        }

        const string separator = "\n";
        // AbsoluteUri gives the normalized URL form. The key enters as uppercase hex of its
        // SubjectPublicKeyInfo hash, while Hash lowercases only the outer result.
        return Hash(string.Join(
            separator,
            "hosted-assignment-enrollment-v2",
            client,
            root.ToString("N"),
            engine,
            profile,
            revision.ToString(CultureInfo.InvariantCulture),
            locator.AbsoluteUri,
            policy,
            Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()))));
    }

    public static string Snapshot(
        string enrollment,
        IReadOnlyList<DocumentationHistoryHostedAccount> accounts)
    {
        if (!Digest(enrollment) || accounts.Count > MaxAccounts)
        {
            throw new ArgumentException("Invalid assignment snapshot.");
        }

        // Accounts are hashed in the given order, so reordering them changes the digest. A null
        // SyncRequestedUtc leaves an empty field after the last colon, and an empty list hashes
        // the enrollment followed by "\n".
        return Hash(
            enrollment + "\n" + string.Join(
                "\n",
                accounts.Select(account =>
                    DocumentationHistoryAttestation.Scope(account.AccountId, account.Project) +
                    ":" +
                    account.StoreId.ToString("N") +
                    ":" +
                    account.SyncRequestedUtc?.UtcTicks.ToString(CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// Uppercase hex fails, so only the lowercase form that Hash returns passes.
    /// </summary>
    public static bool Digest(string? value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
