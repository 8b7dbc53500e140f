/*
 * Holds one page of hosted account assignments, with offset, total, next cursor and completion
 * flag alongside the issuing and expiry metadata.
 */
namespace Talnodor.Platform.Sdk.Documentation;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Infrastructure;

/// <summary>
/// Record equality compares every component, but the Accounts array is compared by reference, not
/// by contents.
/// </summary>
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
    string? NextCursor,
    bool Complete);
