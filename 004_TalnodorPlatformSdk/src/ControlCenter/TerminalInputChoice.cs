namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>Fixed host-reported terminal answer chip (no host secret is sent).</summary>
public sealed record TerminalInputChoice(string Id, string Label);
