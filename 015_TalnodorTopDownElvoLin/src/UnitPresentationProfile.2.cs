/*
 * Holds unit presentation settings: kit name, team numbers, colours, shadow opacity and marker
 * toggle, plus delegates that decide boss and crown display from an AI agent snapshot and a
 * SnapshotScene.
 */
using BrileTec.Simulation.AI;
using SFML.Graphics;

namespace Talnodor.TopDown.ElvoLin;

public sealed record UnitPresentationProfile
{
    public string PlayerKit { get; init; } = "hero";

    public int FriendlyTeam { get; init; } = 1;

    public int HostileTeam { get; init; } = 2;

    /// <summary>
    /// The default is the identity map, so each id comes back unchanged.
    /// </summary>
    public Func<int, int> CreatureTemplate { get; init; } = id => id;

    /// <summary>
    /// True only for a nonzero scene BossCreatureId equal to the agent's template id, e.g.
    /// BossCreatureId 7 matches template 7.
    /// </summary>
    public Func<AIAgentSnapshot, SnapshotScene, bool> IsBoss { get; init; } = (agent, scene) =>
        scene.BossCreatureId != 0 && agent.CreatureTemplateId == scene.BossCreatureId;

    /// <summary>
    /// With the scene default PossessedEntityId of -1, this matches only an agent whose EntityId is
    /// -1.
    /// </summary>
    public Func<AIAgentSnapshot, SnapshotScene, bool> ShowCrown { get; init; } = (agent, scene) =>
        agent.EntityId == scene.PossessedEntityId;

    public Color Friendly { get; init; } = new(96, 186, 255);

    public Color Hostile { get; init; } = new(232, 104, 96);

    public Color Boss { get; init; } = new(255, 176, 64);

    public byte ShadowOpacity { get; init; } = 48;

    public bool TeamMarkers { get; init; } = true;
}
