/*
 * Sign-in data shapes: a session with a token and Unix-seconds expiry, two login request forms,
 * and an error body whose message may be absent.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Auth;

public sealed record TalnodorSession(string UserId, string DisplayName, string Token, long ExpiresAtUnix);

public sealed record DeviceCodeExchangeRequest(string Provider, string? Code, string? CodeVerifier, string DeviceId, string DeviceLabel, string RedirectUri, string? AccessToken = null, string? IdToken = null, string? Nonce = null, string? UserId = null, string? DisplayName = null, string? Email = null, string? ClientId = null, string? ClientSecret = null, string? TranslationLanguage = null);

/// <summary>
/// When ClientKind is null it is left out of written JSON, while the other null fields here are
/// still written as null.
/// </summary>
public sealed record PasswordLoginRequest(
    string Username,
    string Password,
    string? DeviceLabel,
    string? DeviceId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientKind = null);

public sealed record TalnodorError(string? Error);
