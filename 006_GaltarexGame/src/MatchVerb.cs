namespace Galtarex.Game;

/// <summary>
/// One menu verb offered in the match client's bottom bar. It couples a
/// key hint — a keycap label plus the chord it stands for, as <see cref="ControlLegend"/>
/// spells it — with the goal it achieves.
/// </summary>
/// <param name="Id">Stable identifier of the verb.</param>
/// <param name="KeyCap">The keycap a player reads.</param>
/// <param name="Label">What the verb achieves.</param>
public sealed record MatchVerb(string Id, string KeyCap, string Label, bool Clickable);

/// <summary>
/// The bottom-bar policy: which labelled verbs a client holds, per seat and per active
/// master tool, in a stable, readable order. It does not know about drawing,
/// so the rule stays testable while the layouts move.
/// </summary>
public static class MatchVerbBar
{
    /// <summary>
    /// The verbs a client holds right now. A challenger gets a labelled verb per
    /// commitment, cast included. The master gets one clickable verb per chosen
    /// character (<see cref="ControlLegend.Triggers"/> bounds how many), then its
    /// primary tool, release, steer, swing, camera, tool and the campaign picker.
    /// Both seats end with ready, help and leave.
    /// </summary>
    public static IReadOnlyList<MatchVerb> For(
        bool isMaster,
        IReadOnlyList<string> creatorSlots,
        MasterTool activeTool,
        bool returnsToBattlefield)
    {
        var verbs = new List<MatchVerb>();
        if (!isMaster)
        {
            // A challenger presses keys — the legend's row, in its order: move, run,
            // jump, the challenger's primary (the sword swing) and cast.
            // None of these is a clickable verb.
            verbs.Add(new MatchVerb("move", ControlLegend.Move.Chord, Loc.T("verb.move"), false));
            verbs.Add(new MatchVerb("run", ControlLegend.Run.Chord, Loc.T("verb.run"), false));
            verbs.Add(new MatchVerb("jump", ControlLegend.Jump.Chord, Loc.T("verb.jump"), false));
            verbs.Add(new MatchVerb("swing", ControlLegend.ChallengerPrimary.Chord, Loc.T("verb.swing"), false));
            verbs.Add(new MatchVerb("cast", ControlLegend.Cast.Chord, Loc.T("verb.cast"), false));
            // The camera belongs to seeing, so both seats carry the same keys.
            verbs.Add(new MatchVerb("camera", Loc.T("verb.camera.keys"), Loc.T("verb.camera"), false));
        }
        else
        {
            // The chosen characters, each addressed by its one-based number,
            // in the campaign section's order.
            int triggers = Math.Min(creatorSlots.Count, ControlLegend.Triggers.Keys.Count);
            // The count is the smaller of slot count and trigger keys, so characters beyond the
            // last trigger key get no verb and an empty slot list adds none. Example: 5 slots and
            // 3 keys give 3 verbs.
            for (int index = 0; index < triggers; index++)
            {
                // The id is zero-based and the keycap one-based: slot 0 is "trigger-0" on key "1".
                // The label is the slot text as given, not passed through Loc.
                verbs.Add(new MatchVerb(
                    $"trigger-{index}",
                    $"{index + 1}",
                    creatorSlots[index],
                    true));
            }

            // Every tool other than Spawn and Trap falls to the possess label.
            string primary = activeTool switch
            {
                MasterTool.Spawn => Loc.T("verb.primary.spawn"),
                MasterTool.Trap => Loc.T("verb.primary.trap"),
                _ => Loc.T("verb.primary.possess"),
            };
            verbs.Add(new MatchVerb("primary", ControlLegend.MasterPrimary.Chord, primary, false));
            verbs.Add(new MatchVerb("release", ControlLegend.Release.Chord, Loc.T("verb.release"), true));
            verbs.Add(new MatchVerb("steer", ControlLegend.Move.Chord, Loc.T("verb.steer"), false));
            // The master's swing shares the challenger's "swing" id and label but uses the
            // MasterAttack chord.
            verbs.Add(new MatchVerb("swing", ControlLegend.MasterAttack.Chord, Loc.T("verb.swing"), false));
            verbs.Add(new MatchVerb("camera", Loc.T("verb.camera.keys"), Loc.T("verb.camera"), false));
            verbs.Add(new MatchVerb("tool", ControlLegend.Tool.Chord, Loc.T("verb.tool"), true));
            // The campaign picker: cycle the campaign charge you will plant.
            verbs.Add(new MatchVerb("pick-prev", "PgUp", Loc.T("verb.previous"), true));
            verbs.Add(new MatchVerb("pick-next", "PgDn", Loc.T("verb.next"), true));
        }

        // Appended after both branches, so every list ends with ready, help, leave in that order.
        verbs.Add(new MatchVerb("ready", ControlLegend.Ready.Chord, Loc.T("verb.ready"), true));
        verbs.Add(new MatchVerb("help", ControlLegend.Help.Chord, Loc.T("verb.help"), true));
        // The id stays "leave" either way; only the label switches.
        verbs.Add(new MatchVerb(
            "leave",
            ControlLegend.ExitMatch.Chord,
            Loc.T(returnsToBattlefield ? "verb.leave" : "verb.close"),
            true));
        return verbs;
    }
}
