/*
 * Loads, saves and deletes one platform session kept as a JSON file, and adds expiry helpers to
 * the session type. Save writes the whole session to a uniquely named temporary file, owner-only
 * on non-Windows systems, then moves it over the session path, so a half-written file is never
 * left there. Load treats a missing file, or any I/O, access or JSON error, as no session.
 */
using System.Text.Json;
using Talnodor.Platform.Sdk.Auth;

namespace Galtarex.Accounts;

public static class TalnodorSessionState
{
    extension(TalnodorSession session)
    {
        // ExpiresAtUnix is read as seconds since the Unix epoch, in UTC.
        public DateTimeOffset ExpiresUtc => DateTimeOffset.FromUnixTimeSeconds(session.ExpiresAtUnix);

        /// <summary>A session with a token that has not yet expired.</summary>
        public bool IsActive => !string.IsNullOrEmpty(session.Token) && session.ExpiresUtc > DateTimeOffset.UtcNow;
    }
}

/// <summary>
/// The signed-in session of one platform and environment, kept in a file only the current user
/// can read. A missing or unreadable file means no session.
/// </summary>
public sealed class TalnodorSessionStore(string directory)
{
    public const string FileName = "session.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _path = Path.Combine(directory, FileName);

    public TalnodorSession? Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<TalnodorSession>(File.ReadAllText(_path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(TalnodorSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The overload that takes a Unix mode applies only off Windows; there the directory is
        // owner-only, with the execute bit needed to reach files inside.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
        else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew throws rather than write into an existing file at the temporary name.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options)) JsonSerializer.Serialize(stream, session, Json);
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this deletes only
            // what a failed write or move left behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
