/*
 * Names the three phases of a swing, in order: windup, strike, then recovery.
 */
using System.Numerics;
using CombatCore.Animation;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;

namespace Talnodor.TopDown.Aldeto;

public enum SwingStage { Windup, Strike, Recovery, }
