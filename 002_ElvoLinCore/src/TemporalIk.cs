/*
 * Holds per-chain temporal smoothing state, which Reset clears, and tunable response times, speed
 * cap, reach inset and tolerance.
 */
using ElvoLin.Core.Math;namespace ElvoLin.Core.IK;
public sealed class TemporalIkState { internal bool Initialized; internal Vec3 Target, Bend; public void Reset(){Initialized=false;Target=Bend=Vec3.Zero;} }
public sealed class TemporalIkOptions
{
    public float TargetResponseSeconds{get;set;}=.045f;
    public float PoleResponseSeconds{get;set;}=.065f;
    public float MaxTargetSpeed{get;set;}=12f;
    public float ReachInset{get;set;}=.0015f;
    public float Tolerance{get;set;}=.001f;
}
