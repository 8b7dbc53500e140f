/*
 * Pairs a skill pose sample with a direction given as X and Z.
 */
using System.Numerics;
namespace Talnodor.TopDown.Aldeto;
public readonly record struct CommittedSkillFrame(SkillPoseSample Pose, float DirectionX, float DirectionZ);
