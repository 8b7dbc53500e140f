/*
 * Groups six float weights, one per targeting factor, and maps each targeting stance to a preset
 * set of them.
 */
namespace RelationshipEngine.GameFramework.Combat
{
    public readonly record struct TargetWeights(
        float Proximity,
        float LowHealth,
        float Threat,
        float Vulnerability,
        float FocusFire,
        float Protect)
    {
        /// <summary>
        /// Every factor is 1.0, so none outweighs another; it is also the fallback for any stance
        /// not matched below.
        /// </summary>
        public static TargetWeights Balanced { get; } = new(1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f);

        public static TargetWeights ForStance(TargetingStance stance)
        {
            // Arguments follow the constructor order Proximity, LowHealth, Threat, Vulnerability,
            // FocusFire, Protect, so StrikeBackline weights Vulnerability at 2.0 against Proximity
            // at 0.3.
            return stance switch
            {
                TargetingStance.Nearest => new TargetWeights(1.0f, 0.2f, 0.3f, 0.2f, 0.4f, 0.6f),
                TargetingStance.FocusWeakest => new TargetWeights(0.45f, 1.6f, 0.7f, 1.1f, 1.5f, 0.8f),
                TargetingStance.FocusHighestThreat => new TargetWeights(0.45f, 0.7f, 1.8f, 1.3f, 0.9f, 1.1f),
                TargetingStance.StrikeBackline => new TargetWeights(0.3f, 1.0f, 0.7f, 2.0f, 0.9f, 0.7f),
                TargetingStance.ProtectAlly => new TargetWeights(0.55f, 0.8f, 0.9f, 0.9f, 0.9f, 2.0f),
                _ => Balanced
            };
        }
    }
}
