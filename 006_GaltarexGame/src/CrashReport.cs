using System.Text;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// Records crash diagnostics to a log file.
/// The console disclosure is intentionally written only after the file write
/// has definitely succeeded or definitely failed.
/// </summary>
public static class CrashReport
{
    public const string FileName = "galtarex-crash.log";

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    public static void Write(Exception crash, string? path = null)
    {
        path ??= DefaultPath;
        // Stays false on any swallowed write failure, so the notice never names a file that was
        // not written.
        var written = false;
        try
        {
            File.WriteAllText(path, Compose(crash, DateTimeOffset.Now), Encoding.UTF8);
            written = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }

        try
        {
            // crash?. keeps a null crash from throwing here.
            Galtarex.Match.LoggingBootstrap.Warn("Galtarex stopped unexpectedly: " + crash?.GetType().Name + ": " + crash?.Message);
            Console.Error.WriteLine(Notice(written, path));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    public static string Notice(bool written, string path)
        => written ? Loc.T("crash.notice", ("file", path)) : Loc.T("crash.noticeNoFile");

    /// <summary>Produces the exact durable artifact without coupling tests to a host window.</summary>
    public static string Compose(Exception crash, DateTimeOffset when)
    {
        var report = new StringBuilder();
        report.AppendLine("Galtarex stopped unexpectedly.");
        // The zzz specifier includes the offset, so local times from different machines compare.
        report.AppendLine($"When: {when:yyyy-MM-dd HH:mm:ss zzz}");
        report.AppendLine($"Build: {GameOptions.VersionLine}");
        report.AppendLine($"Language: {Loc.Language}");
        report.AppendLine();
        report.AppendLine(crash?.ToString() ?? "No exception object was available.");
        return report.ToString();
    }
}
