// A stand-in for the RelationshipEngine library (RelationshipEngine, .Core, .Diagnostics,
// .GameFramework.Combat), written from the callers in this repository.
namespace RelationshipEngine
{
    /// <summary>Something one entity did to another, recorded by the engine.</summary>
    public abstract class Signal
    {
        private protected Signal(ulong sourceId, ulong targetId, string context)
        {
            SourceId = sourceId;
            TargetId = targetId;
            Context = context ?? string.Empty;
        }

        internal ulong SourceId { get; }
        internal ulong TargetId { get; }
        internal string Context { get; }
    }
}

namespace RelationshipEngine.Core
{
    public enum RelationshipStateType
    {
        Neutral,
        Ally,
        Hostile,
    }

    public enum StatusTag
    {
        Alive,
        Dead,
    }

    /// <summary>
    /// How an entity takes what happens to it: higher neuroticism feels fear more; the "courage"
    /// custom trait (0..1) steadies it.
    /// </summary>
    public sealed class Personality
    {
        public float Neuroticism { get; init; } = 0.5f;
        public Dictionary<string, float> CustomTraits { get; init; } = new();
    }

    /// <summary>The engine's relationships at one moment, for diagnostics.</summary>
    public sealed class EngineSnapshot
    {
        internal EngineSnapshot()
        {
        }
    }
}

namespace RelationshipEngine.Diagnostics
{
    public enum BalanceAssessmentProfile
    {
    }

    public enum BalanceAssessmentStatus
    {
    }

    public enum BalanceFindingSeverity
    {
    }
}

namespace RelationshipEngine.GameFramework.Combat
{
    public enum TargetingStance
    {
        Nearest,
        FocusWeakest,
        FocusHighestThreat,
        StrikeBackline,
        ProtectAlly,
    }
}
