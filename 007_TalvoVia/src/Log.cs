namespace TalvoVia;

/// <summary>Engine log: one line per message on standard error, tagged with its level.</summary>
public static class Log
{
    private static readonly object gate = new();

    public static void Debug(string message) => Write("debug", message);
    public static void Info(string message) => Write("info", message);
    public static void Warn(string message) => Write("warn", message);
    public static void Error(string message) => Write("error", message);

    private static void Write(string level, string message)
    {
        lock (gate) Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}");
    }
}
