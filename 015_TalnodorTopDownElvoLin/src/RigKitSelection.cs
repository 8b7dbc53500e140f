namespace Talnodor.TopDown.ElvoLin;

/// <summary>Pairs a rig adapter with its modular kit.</summary>
public readonly record struct RigKitSelection(ElvoLinRigAdapter Rig, ModularRigKit Kit);
