using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Process-wide logging for the host and the game: lines at or above the configured level go to
/// the console (stderr, so a program's own output stays clean) and, when one is configured, to the
/// log file. <see cref="Apply"/> may be called again to change the level or the sinks.
/// </summary>
public static class LoggingBootstrap
{
    private static readonly object Gate = new();
    private static GaltarexLogLevel _level = GaltarexLogLevel.Info;
    private static bool _console = true;
    private static string _component = "galtarex";
    private static StreamWriter? _file;

    /// <summary>
    /// Takes the level and sinks from <paramref name="config"/>. A file that cannot be opened
    /// throws (IOException, UnauthorizedAccessException, NotSupportedException) and leaves the
    /// previous settings in force.
    /// </summary>
    public static void Apply(GaltarexLoggingConfig config, string component)
    {
        ArgumentNullException.ThrowIfNull(config);
        StreamWriter? file = null;
        if (!string.IsNullOrWhiteSpace(config.File))
        {
            // Appends, so restarts keep the earlier lines.
            file = new StreamWriter(new FileStream(config.File, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true,
            };
        }

        lock (Gate)
        {
            _file?.Dispose();
            _file = file;
            _level = config.Level;
            _console = config.Console;
            _component = string.IsNullOrWhiteSpace(component) ? "galtarex" : component;
        }
    }

    public static void Debug(string message) => Write(GaltarexLogLevel.Debug, message);
    public static void Info(string message) => Write(GaltarexLogLevel.Info, message);
    public static void Warn(string message) => Write(GaltarexLogLevel.Warn, message);
    public static void Error(string message) => Write(GaltarexLogLevel.Error, message);

    /// <summary>Closes the log file; console logging stays as configured.</summary>
    public static void Shutdown()
    {
        lock (Gate)
        {
            _file?.Dispose();
            _file = null;
        }
    }

    private static void Write(GaltarexLogLevel level, string message)
    {
        lock (Gate)
        {
            // Off is the highest level, so it silences everything.
            if (_level == GaltarexLogLevel.Off || level < _level)
                return;
            var line = $"{DateTime.UtcNow:HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{_component}] {message}";
            if (_console)
                Console.Error.WriteLine(line);
            _file?.WriteLine(line);
        }
    }
}
