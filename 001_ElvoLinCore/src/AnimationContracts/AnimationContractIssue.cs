namespace ElvoLin.Core.AnimationContracts;

/// <summary>One violation of an animation contract: a stable code, the JSON path and a message.</summary>
public sealed record AnimationContractIssue(string Code, string Path, string Message);
