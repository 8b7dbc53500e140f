namespace Talnodor.TopDown.ElvoLin;

/// <summary>Names a rig together with its project and contract files.</summary>
public sealed record RigDefinition(string Name, string ProjectFile, string ContractFile, string ContractId);
