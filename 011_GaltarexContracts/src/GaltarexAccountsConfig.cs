/*
 * Holds account settings and turns them into a platform base URL and a session folder for each
 * origin. ResolveSessionDirectory calls ResolveBaseUrl and ResolveDirectory, so their rules apply
 * together with its own environment and origin checks.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galtarex.Contracts;

public sealed record GaltarexAccountsConfig
{
    public const string DefaultPlatformBaseUrl = "https://platform.example";
    public string Environment { get; init; } = "prod";
    public bool PublicMatches { get; init; }
    public bool Enabled { get; init; } = true;
    public string PlatformBaseUrl { get; init; } = "";
    public string DataDirectory { get; init; } = "";
    public string ResolveBaseUrl() => Environment == "dev" && string.IsNullOrWhiteSpace(PlatformBaseUrl) ? throw new ArgumentException("Development accounts require an explicit platformBaseUrl; production is never a fallback.") : (string.IsNullOrWhiteSpace(PlatformBaseUrl) ? DefaultPlatformBaseUrl : PlatformBaseUrl.TrimEnd('/'));
    public string ResolveDirectory() => string.IsNullOrWhiteSpace(DataDirectory) ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Galtarex") : DataDirectory;
    public string ResolveSessionDirectory()
    {
        if (Environment is not ("prod" or "dev")) throw new ArgumentException("Expected prod or dev environment.");
        var baseUrl = new Uri(ResolveBaseUrl(), UriKind.Absolute);
        // Only a bare origin passes. Plain http is allowed only for loopback hosts, and any path,
        // query, user info or fragment is rejected.
        if (baseUrl.Scheme is not "https" and not "http" || baseUrl.Scheme == "http" && !baseUrl.IsLoopback || baseUrl.AbsolutePath != "/" || baseUrl.Query.Length != 0 || baseUrl.UserInfo.Length != 0 || baseUrl.Fragment.Length != 0) throw new ArgumentException("Account platform must be an HTTPS origin or loopback development origin.");
        // Hashing the absolute URI gives each origin its own folder name, so sessions for
        // different platforms stay apart.
        var scope = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(baseUrl.AbsoluteUri)));
        return Path.Combine(ResolveDirectory(), "sessions", Environment, scope);
    }
}
