/*
 * Holds one import report message: code, severity and message are required, while source and
 * target are optional.
 */
namespace ElvoLin.Core.AnimationContracts;

public sealed class AnimationImportReportEntry
{
    public required string Code { get; init; }
    public required string Severity { get; init; }
    public required string Message { get; init; }
    public string? Source { get; init; }
    public string? Target { get; init; }
}
