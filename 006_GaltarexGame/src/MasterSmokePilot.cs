using Galtarex.Contracts;
using TalvoVia;

namespace Galtarex.Game;

/// <summary>
/// Places content on a timer for smoke tests, one action every 45 loops until the match finishes.
/// </summary>
public sealed class MasterSmokePilot : GameObject
{
    public MasterSmokePilot(IMatchView view, IMasterVerbs verbs) : base(nameof(MasterSmokePilot), false)
    { _view = view; _verbs = verbs; }

    readonly IMatchView _view;
    readonly IMasterVerbs _verbs;

    /// <summary>Game steps before the master acts - enough for a challenger to wander up to them.</summary>
    const int StepsBetweenActions = 45;
    const int UnitsPerTrap = 4;

    /// <summary>Seven metres out from the arena's centre.</summary>
    const float RingMetres = 7f;

    int _steps;
    int _actions;

    /// What was dropped, for the log to confirm the whole dance went through and not just some of it.
    public (int Units, int Traps, int Rejected) Placed { get; private set; }

    public override void Loop()
    {
        // The increment comes before the modulo, so the first action happens on step 45, not step
        // 0.
        if (_view.IsFinished || ++_steps % StepsBetweenActions != 0) return;

        // After every four units comes a trap, round-robining the palettes as far as they go.
        // The golden angle spreads the drops around a ring about the arena's centre.
        float angle = _actions * 2.399963f;
        float x = _view.Arena.CenterX + MathF.Cos(angle) * RingMetres;
        float z = _view.Arena.CenterZ + MathF.Sin(angle) * RingMetres;

        var (units, traps, rejected) = Placed;
        // Actions 4, 9, 14… are traps. With no trap palette those fall through to a unit.
        if (_actions % (UnitsPerTrap + 1) == UnitsPerTrap && _view.TrapPalette.Count > 0)
        {
            // Each palette cycles by the count of its own kind placed so far.
            _verbs.PlaceTrap(traps % _view.TrapPalette.Count, x, z);
            traps++;
        }
        else if (_view.SpawnPalette.Count > 0)
        {
            _verbs.SpawnUnit(units % _view.SpawnPalette.Count, x, z);
            units++;
        }

        // Counts the action whenever the view holds a rejection after the call.
        if (_view.LastRejection is not null) rejected++; // Evidence the budget is being enforced
        Placed = (units, traps, rejected);
        _actions++;
    }

    public override void Draw() { }
}
