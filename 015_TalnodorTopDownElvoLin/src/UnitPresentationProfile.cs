using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using SFML.Graphics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// The data that distinguishes rendering the hero from rendering a dispatched unit. The shared renderer takes
/// one of these rather than being written once per entity type, so a mount of some other kind is described by
/// new data instead of a third copy. Reads the snapshot only.
/// </summary>
public sealed record UnitPresentationProfile
{
    /// <summary>The kit whose rig and cast animations the unit uses: the Rig folder's directory name.</summary>
    public string PlayerKit { get; init; } = "hero";

    /// <summary>The team treated as friendly: healthy positions read blue, and full health hides the bar.</summary>
    public int FriendlyTeam { get; init; } = 1;

    /// <summary>The team treated as hostile: healthy positions read red.</summary>
    public int HostileTeam { get; init; } = 2;

    /// <summary>The creature art a hostile unit is drawn with.</summary>
    public Func<int, int> CreatureTemplate { get; init; } = static id => id;

    /// <summary>Whether hostile-team agents are drawn as the larger boss art.</summary>
    public Func<AIAgentSnapshot, SnapshotScene, bool> IsBoss { get; init; } =
        static (agent, scene) => scene.BossCreatureId != 0 && agent.CreatureTemplateId == scene.BossCreatureId;

    /// <summary>
    /// Whether a unit is shown carrying the possession crown: the player's own unit does, and a war party
    /// member does not.
    /// </summary>
    public Func<AIAgentSnapshot, SnapshotScene, bool> ShowCrown { get; init; } =
        static (agent, scene) => agent.EntityId == scene.PossessedEntityId;

    /// <summary>Ring colour for a healthy unit on the friendly team.</summary>
    public Color Friendly { get; init; } = new(96, 186, 255);

    /// <summary>Ring colour for a healthy unit on the hostile team.</summary>
    public Color Hostile { get; init; } = new(232, 104, 96);

    /// <summary>Ring colour for any unit read as boss-sized, whatever its team.</summary>
    public Color Boss { get; init; } = new(255, 176, 64);

    /// <summary>Alpha of the flat ring under the unit, beneath the directional contact shadow.</summary>
    public byte ShadowOpacity { get; init; } = 48;

    /// <summary>Whether a unit on the friendly team is marked as such at all.</summary>
    public bool TeamMarkers { get; init; } = true;

    /// <summary>The small HUD indicators drawn alongside each unit (see <see cref="UnitIndicatorTheme"/>).</summary>
    public UnitIndicatorTheme Indicators { get; init; } = new();

    /// <summary>
    /// Whether the unit's data-driven skill-trigger particle effects are rendered. Only the possessed hero
    /// renders these (companions live in other rooms, and the possessed unit is the one whose ability the
    /// plaza plays back); the field is off for every other consumer, which keeps their frames byte-identical.
    /// </summary>
    public bool SkillParticles { get; init; }

    /// <summary>King-line rank for burst-effect screen-shake intensity.</summary>
    public int SkillEffectRank { get; init; }

    /// <summary>Navigation radius of the given player, in tiles.</summary>
    public Func<PlayerSnapshot, float>? PlayerRadius { get; init; }

    /// <summary>Navigation radius of the given agent, in tiles.</summary>
    public Func<AIAgentSnapshot, float>? AgentRadius { get; init; }

    /// <summary>The footprint never shrinks below this diameter, so a small body stays easy to read.</summary>
    public float MinimumDisplayedWidth { get; init; }
}
