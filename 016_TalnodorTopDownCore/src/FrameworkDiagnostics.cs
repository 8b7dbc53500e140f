using System.Reflection;

namespace Talnodor.TopDown.Core;

/// <summary>Shared package-version and loss-free warning hook for adapter boundaries.</summary>
public static class FrameworkDiagnostics
{
    /// <summary>
    /// Prefers the informational version, then the assembly version, then "unknown".
    /// </summary>
    public static string PackageIdentity(Type type) =>
        type.Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
        type.Assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>Receives actionable boundary faults; defaults to trace warnings.</summary>
    public static Action<string> Warning { get; set; } = message => System.Diagnostics.Trace.TraceWarning(message);

    /// <summary>Receives nonfatal framework milestones; defaults to trace information.</summary>
    public static Action<string> Information { get; set; } = message => System.Diagnostics.Trace.TraceInformation(message);

    /// <summary>
    /// Exceptions from a Warning handler propagate to the caller, while Info swallows handler
    /// exceptions.
    /// </summary>
    public static void Warn(string message) => Warning(message);
    public static void Info(string message)
    {
        try { Information(message); } catch { }
    }
}
