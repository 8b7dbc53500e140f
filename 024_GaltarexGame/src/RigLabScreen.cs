/*
 * Renders a debugging screen that draws the game's rigged character animations in grids so poses
 * can be inspected. Rows come from the painter's kit catalog, built once in the constructor.
 * Static pages lazily sample fixed clip phases and cache them. Two review pages instead run a
 * fixed-step simulation over time. A benchmark mode paints 200 walking rigs and prints timing
 * statistics to the console. Loop handles paging keys, and DrawGUI chooses benchmark, review or
 * static drawing on every frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CombatCore.Attacks;
using TalvoVia;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.ElvoLin;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.Aldeto;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>Drawable inventory of every bone-driven animation state this game can request.</summary>
public sealed class RigLabScreen : GameObject
{
    /// <summary>
    /// Row captions for the skills review page; their count sets that page's row count and lines up
    /// by index with SkillPoseTimeline.SkillIds.
    /// </summary>
    private static readonly string[] SkillLabels =
    [
        "Weapon swap", "Taunt", "Cleave", "Guard", "Seismic slam", "Poison Arrow", "Storm Link", "Blink"
    ];

    /// <summary>
    /// Weapon codes for each row of the movement review page, in row order.
    /// </summary>
    private static readonly int[] ReviewWeapons =
    [
        0, 1002, 1006, 1031, 1041, 1007, 1040, 1117, 1042
    ];

    /// <summary>
    /// Set by Space on a static page; while true DrawGUI shows the review regardless of the current
    /// page.
    /// </summary>
    private bool _reviewMode;
    private bool _reviewPaused;
    private int _captureFrame;
    private float _reviewTime;
    /// <summary>
    /// Engine time at the previous review draw; -1 marks "never drawn" so the first frame gets a
    /// zero delta.
    /// </summary>
    private float _reviewWall = -1f;
    /// <summary>
    /// Per-row review state, sized 9 to hold the larger of the two row counts (8 skills, 9
    /// weapons); gaits feed back into the next clip selection and facing is smoothed across steps.
    /// </summary>
    private readonly string[] _reviewGaits = new string[9];
    private readonly FacingState[] _reviewFacing = new FacingState[9];
    private readonly RigPoseFrame[] _reviewFrames = new RigPoseFrame[9];
    private readonly ClipChoice[] _reviewClips = new ClipChoice[9];
    private readonly SwingSample?[] _reviewSwings = new SwingSample?[9];
    private void ReviewKeys()
    {
        if (Engine.IsKeyPressed(Keyboard.Key.B)) RigLabReviewOptions.Overlay = !RigLabReviewOptions.Overlay;
        if (Engine.IsKeyPressed(Keyboard.Key.Space))
        {
            // Space only enters review mode from a static page; once in review, or on a review
            // page, it toggles pause instead.
            if (Page < StaticPageCount && !_reviewMode) _reviewMode = true;
            else _reviewPaused = !_reviewPaused;
        }
    }

    /// <summary>
    /// Advances the review simulation to a target time in fixed steps, then draws each row in eight
    /// headings 45 degrees apart, optionally with bone overlays, and saves numbered screenshots
    /// when a sequence directory is set.
    /// </summary>
    private void DrawAnimationReview(Vector2f size, bool skills)
    {
        var selected = _painter.Select(null, "challenger");
        var rig = selected.Rig;
        if (rig == null) return;
        int rows = skills ? SkillLabels.Length : ReviewWeapons.Length;
        float wall = Engine.ElapsedSeconds;
        // Wall-clock delta is clamped to 0.1 s so a stall cannot force a long catch-up loop.
        float delta = _reviewWall < 0f ? 0f : Math.Clamp(wall - _reviewWall, 0f, 0.1f);
        _reviewWall = wall;
        String? sequenceDirectory = RigLabReviewOptions.SequenceDirectory;
        // In capture mode each frame checks that the previous PNG exists before drawing the next
        // one, so a failed save stops the run.
        if (sequenceDirectory != null && _captureFrame > 0 && !File.Exists(Path.Combine(sequenceDirectory, $"{_captureFrame - 1:D4}.png")))
            throw new IOException("The previous rig-lab capture was not saved.");
        // Capture mode derives time from the frame index at 30 fps (frame 45 → 1.5 s); otherwise a
        // fixed Time option wins, else accumulated time plus the delta unless paused.
        float target = sequenceDirectory != null ? _captureFrame / 30f : RigLabReviewOptions.Time ?? _reviewTime + (_reviewPaused ? 0f : delta);
        // Evaluates once at time zero so every row has a frame before the first draw, even when
        // the target is zero.
        if (_reviewFrames[0] == null) EvaluateReview(rig, selected, skills, rows, 0f, 0f);
        // Steps at most 1/60 s at a time; for example, going from 0 to 1/30 s takes two steps. The
        // epsilon keeps float rounding from adding an extra tiny step.
        while (_reviewTime + 0.00001f < target)
        {
            float step = Math.Min(1f / 60f, target - _reviewTime);
            _reviewTime += step;
            EvaluateReview(rig, selected, skills, rows, _reviewTime, step);
        }
        Text(_title, 18, $"{(skills ? "Committed skills" : "Movement transitions")} · eight directions · {_reviewTime:0.00}s", 16, 8, new Color(240, 236, 226));
        Text(_label, 11, "[Space] pause/play   [B] bones   [PgUp/PgDn] pages   100: movement / 101: skills   [Esc] leave", 16, 32, new Color(200, 192, 176));
        var availableHeight = size.Y - 65f;
        var rowHeight = availableHeight / rows;
        var cell = (size.X - LabelColumn - 10) / 8;
        _painter.BeginFrame(Engine.Target, new FloatRect(0, 0, size.X, size.Y));
        for (int row = 0; row < rows; row++)
        {
            // Skill rows 5 and 6 use weapon 1042 and the rest use 1002; this must match the same
            // choice in EvaluateReview.
            int weapon = skills ? ((row is 5 or 6) ? 1042 : 1002) : ReviewWeapons[row];
            var loadout = UnitRigLoadout.Player(weapon, 0, 0, 0);
            float rowTop = 60 + row * rowHeight;
            Text(_label, 11, skills ? SkillLabels[row] : _painter.AnimationFamily(selected, loadout), 8, rowTop + 8, new Color(240, 236, 226));
            Text(_label, 9, _reviewClips[row].Preferred, 8, rowTop + 26, new Color(192, 182, 166));
            var frame = _reviewFrames[row];
            if (frame != null)
            {
                for (int column = 0; column < 8; column++)
                {
                    float heading = _reviewFacing[row].Degrees + column * 45f;
                    var world = new Vector2f(LabelColumn + (column + .5f) * cell, rowTop + rowHeight * .6f);
                    // Between 10 s and 11 s of each 12 s movement cycle, rows are raised by a half
                    // sine arc peaking at one UnitRadius (at 10.5 s, the full radius).
                    if (!skills && _reviewTime % 12f is >= 10f and < 11f) world.Y -= MathF.Sin((_reviewTime % 12f - 10f) * MathF.PI) * UnitRadius;
                    _painter.Paint(selected, frame, new RigPaint(world, UnitRadius * RigLabReviewOptions.Scale, new Color(96, 186, 255), heading, loadout, elapsedSeconds: 1f,
                        recoilOffsetX: 0f,
                        broken: false, clipName: _reviewClips[row].Preferred,
                        swingFrame: _reviewSwings[row]));
                    if (RigLabReviewOptions.Overlay)
                    {
                        // Flushes the batched rig paint first so the bones are drawn on top of
                        // this cell's rig.
                        _painter.Flush();
                        DrawReviewBones(frame, world, heading, _painter.PixelsPerRigMetre(rig, selected.Kit, UnitRadius * RigLabReviewOptions.Scale));
                    }
                }
            }
        }
        _painter.Flush();
        String? captureDirectory = RigLabReviewOptions.SequenceDirectory;
        if (captureDirectory != null)
        {
            if (!Engine.SaveScreenshot(Path.Combine(captureDirectory, $"{_captureFrame:D4}.png"))) throw new IOException("Rig-lab capture requires a render window.");
            _captureFrame++;
            // Skill captures stop after 120 frames (4 s) and movement after 360 (12 s, one full
            // motion cycle).
            if (_captureFrame >= (skills ? 120 : 360)) Engine.ExitAfter(0f);
        }
    }

    /// <summary>
    /// Computes one simulation step for every review row: picks a clip from the scripted motion
    /// curve, overrides it with a skill pose when sampling skills, smooths facing toward a scripted
    /// target, and stores the posed frame, clip and swing.
    /// </summary>
    private void EvaluateReview(ElvoLinRigAdapter rig, RigKitSelection selection, bool skills, int count, float time, float delta)
    {
        float cycle = time % 12f;
        // Speed curve over the 12 s cycle: 0 until 1 s, ramps to 2 by 2 s, holds until 4 s, ramps
        // to 6 by 5 s, holds until 9 s, falls back to 0 by 10 s. At 4.5 s, for example, speed is 2
        // + 0.5 × 4 = 4.
        float motion = cycle switch { < 1f => 0f, < 2f => (cycle - 1f) * 2f, < 4f => 2f, < 5f => 2f + (cycle - 4f) * 4f, < 9f => 6f, < 10f => (10f - cycle) * 6f, _ => 0f };
        for (int row = 0; row < count; row++)
        {
            int weapon = skills ? ((row is 5 or 6) ? 1042 : 1002) : ReviewWeapons[row];
            string family = _painter.AnimationFamily(selection, UnitRigLoadout.Player(weapon, 0, 0, 0));
            // The previous gait is passed in and replaced by the returned one so selection can
            // depend on what the row was already doing; the final flag is true only in the 10–11 s
            // hop window of movement rows.
            ClipChoice choice = UnitClipSelector.SelectForPlayer(motion, 0f, default, CombatCore.Animation.CombatAnimationPreset.Add, family, 0, _reviewGaits[row], !skills && cycle is >= 10f and < 11f);
            _reviewGaits[row] = choice.Gait;
            SwingSample? swing = null;
            if (skills)
            {
                // Each 4 s window is one skill use: at time 5 the window index is 1, clock = 225,
                // and the sample gets use 2 with clock values 225, 265 and 325.
                int clock = (int)(time / 4f) * 200 + 25;
                var pose = SkillPoseTimeline.Sample(SkillPoseTimeline.SkillIds[row], (int)(time / 4f) + 1, clock, clock + 40, clock + 100, time * 50f);
                if (pose.HasValue) { choice = pose.Value.Clip; swing = pose.Value.Swing; }
            }
            // Movement rows turn to 180 degrees for 7–10 s and to 45 degrees from 11 s; skill rows
            // always face 0.
            float target = skills ? 0f : cycle is >= 7f and < 10f ? 180f : cycle >= 11f ? 45f : 0f;
            FacingSmoother.Step(ref _reviewFacing[row], target, delta);
            // Each row poses under its own negative id (-100000 minus row), so rows do not share
            // per-id painter state.
            _reviewFrames[row] = _painter.Pose(selection, -100000 - row, choice, swing, delta, loop: true);
            _reviewClips[row] = choice;
            _reviewSwings[row] = swing;
        }
    }

    /// <summary>
    /// Draws each arm chain as cyan line segments from body to grip for both sides, scaling rig
    /// metres to pixels, negating Y and rotating by the facing around the anchor; a segment is
    /// skipped when either end bone is missing.
    /// </summary>
    private void DrawReviewBones(RigPoseFrame frame, Vector2f anchor, float facing, float ppm)
    {
        var bones = frame.Bones.ToDictionary(b => b.Name);
        foreach (string side in new[] { "l", "r" })
        {
            string[] chain = { "body", $"{side}_shoulder", $"{side}_arm", $"{side}_frontarm", $"{side}_hand", $"{side}_grip" };
            for (int i = 1; i < chain.Length; i++)
            {
                if (!bones.TryGetValue(chain[i - 1], out var a) || !bones.TryGetValue(chain[i], out var b)) continue;
                var start = RigPartPlacement.Rotate(a.WorldX * ppm, -a.WorldY * ppm, facing);
                var end = RigPartPlacement.Rotate(b.WorldX * ppm, -b.WorldY * ppm, facing);
                Engine.Target.Draw(new[] { new Vertex(anchor + new Vector2f(start.Item1, start.Item2), Color.Cyan), new Vertex(anchor + new Vector2f(end.Item1, end.Item2), Color.Cyan) }, PrimitiveType.Lines);
            }
        }
    }

    private const int RowsPerPage = 6;
    /// <summary>
    /// Fifteen cells per row: columns 0–13 hold locomotion poses and column 14 holds a trap burst
    /// on idle pages; attack pages use all fifteen as five attacks of three phases.
    /// </summary>
    private const int Columns = 15;
    private const float LabelColumn = 150f;
    private const float HeaderHeight = 56f;
    private const float UnitRadius = 12f;
    /// <summary>
    /// Fraction of the recovery span past contact used for each attack's "follow" column.
    /// </summary>
    private const float FollowOfRecovery = 0.3f;
    private static readonly string[] LocomotionCaptions =
    [
        "idle", "idle .5", "walk 0", "walk .25", "walk .5", "walk .75", "run 0", "run .5",
        "jump", "recoil", "death", "death 2", "death 3"
    ];

    private static readonly (string Label, int Weapon)[] PlayerWeapons =
    [
        ("sword 1002", 1002), ("staff 2002", 2002),
        ("dagger 1006", 1006), ("bow 1042", 1042),
        ("fists", 0), ("greatsword 1031", 1031),
        ("axe 1041", 1041), ("mace 1007", 1007),
        ("spear 1040", 1040)
    ];

    private sealed record LabRow(string Label, RigKitSelection Selection, UnitRigLoadout Loadout, string Family);

    private sealed record LabSample(RigPoseFrame Frame, string? Broken, float Recoil, string Caption, string Clip, SwingSample? Swing);

    private readonly RigLabRooms _rooms;
    private readonly RigUnitPainter _painter = new(RigSet.All);
    private readonly TextLabel _title = new(GameAssets.BoldFont, 18);
    private readonly TextLabel _label = new(GameAssets.MainFont, 11);
    private readonly CircleShape _ring = new(1f);
    private readonly RectangleShape _box = new(new Vector2f(1f, 1f));
    private readonly List<LabRow> _rows = [];
    private readonly List<double> _benchmarkTimes = [];
    private LabRow[] _benchmarkRows = [];
    private int _benchmarkFrames;

    /// <summary>
    /// Room pages below 100 are static pages; 100 and up map to the two review pages after them,
    /// with even numbers giving movement and odd numbers giving skills.
    /// </summary>
    private int Page => _rooms.Page < 100 ? Math.Max(0, _rooms.Page) : StaticPageCount + (_rooms.Page - 100) % 2;
    /// <summary>
    /// Each group of six rows takes four pages (front/back facing × idle/attack), with at least one
    /// group; 13 rows give 3 groups and so 12 static pages.
    /// </summary>
    private int StaticPageCount => Math.Max(1, (_rows.Count + RowsPerPage - 1) / RowsPerPage) * 4;
    private int PageCount => StaticPageCount + 2;
    /// <summary>
    /// Cache of resolved samples keyed by row, page type and column; null results are stored too,
    /// so failed lookups are not retried.
    /// </summary>
    private readonly Dictionary<(int Row, bool Attacks, int Column), LabSample?> _samples = [];

    public RigLabScreen(RigLabRooms rooms)
        : base("", false)
    {
        _rooms = rooms;
        Depth = -800;
        BuildRows();
    }

    public override void Loop()
    {
        ReviewKeys();
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { _rooms.Close(); return; }
        int delta = (Engine.IsKeyPressed(Keyboard.Key.PageDown) ? 1 : 0) - (Engine.IsKeyPressed(Keyboard.Key.PageUp) ? 1 : 0);
        // Wraps in both directions: with 10 pages, PageUp on page 0 gives (0 - 1 + 10) % 10 = 9.
        if (delta != 0) _rooms.Go(((Page % PageCount) + delta + PageCount) % PageCount);
    }

    public override void Draw() { }

    /// <summary>
    /// The shared _box first fills the whole screen as background and is reused later for red error
    /// frames.
    /// </summary>
    public override void DrawGUI()
    {
        var size = Engine.UiSize;
        _box.Position = new Vector2f(0, 0);
        _box.Size = size;
        _box.FillColor = new Color(52, 46, 38);
        _box.OutlineThickness = 0;
        Engine.Target.Draw(_box);
        if (_rooms.Benchmark)
        {
            DrawBenchmark(size);
            return;
        }
        int page = Page % PageCount;
        if (_reviewMode || page >= StaticPageCount)
        {
            DrawAnimationReview(size, page == StaticPageCount + 1);
            return;
        }
        // Page bits: bit 0 picks the back view, bit 1 picks attack rows and page / 4 picks the row
        // group; page 5 is the back view, idle rows, starting at row 6.
        bool backRow = page % 2 == 1;
        bool attackRows = page / 2 % 2 == 1;
        int firstRow = page / 4 * RowsPerPage;
        float facing = backRow ? 135f : -90f;
        Text(_title, 18, $"Rig lab  page {page + 1}/{PageCount}  {(attackRows ? "attacks" : "idle, gaits, deaths")}  facing {(backRow ? "down-left" : "up")}", 16, 8, new Color(240, 236, 226));
        Text(_label, 11, "[PgUp/PgDn] page   [Esc] close   red frame: a pose rule is broken", 16, 32, new Color(200, 192, 176));
        float cell = (size.X - LabelColumn - 10) / Columns;
        float rowHeight = (size.Y - HeaderHeight - 10) / RowsPerPage;
        _painter.BeginFrame(Engine.Target, new FloatRect(0, 0, size.X, size.Y));
        for (int line = 0; line < RowsPerPage && firstRow + line < _rows.Count; line++)
        {
            int rowIndex = firstRow + line;
            LabRow row = _rows[rowIndex];
            float y = HeaderHeight + line * rowHeight;
            Text(_label, 11, row.Label, 8, y + 6, new Color(240, 236, 226));
            for (int column = 0; column < Columns; column++)
            {
                float x = LabelColumn + column * cell;
                if (column == 14 && !attackRows)
                {
                    // Trap cells show a different burst age per line (0, 3, 6, …); positions are
                    // divided by 32 to give the world coordinates the trap painter takes.
                    int age = line * 3;
                    var trap = new TrapView { X = (x + cell * .5f) / 32f, Z = (y + rowHeight * .5f) / 32f, RadiusMeters = 0.8f };
                    TrapLayer.PaintBurst(Engine.Target, _ring, new TrapBurst(trap, 0), age);
                    Text(_label, 9, $"trap burst {age}t", x + 3, y + rowHeight - 14, new Color(210, 200, 180));
                    continue;
                }
                var sample = Sample(rowIndex, attackRows, column);
                if (sample == null) continue;
                var anchor = backRow ? new Vector2f(x + cell * .62f, y + rowHeight * .36f) : new Vector2f(x + cell * .5f, y + rowHeight * .62f);
                // Flushes queued rigs so the ring drawn next lands on top of earlier cells and
                // underneath this cell's rig.
                _painter.Flush();
                DrawRing(anchor, sample.Broken != null);
                _painter.Paint(row.Selection, sample.Frame, new RigPaint(anchor, UnitRadius, new Color(96, 186, 255), facing, row.Loadout,
                    elapsedSeconds: 1f, recoilOffsetX: sample.Recoil, broken: sample.Caption.StartsWith("death", StringComparison.Ordinal), clipName: sample.Clip, swingFrame: sample.Swing));
                if (sample.Broken != null) DrawFrame(x + 1, y + 1, cell - 2, rowHeight - 2);
                Text(_label, 9, sample.Caption, x + 3, y + rowHeight - 14, new Color(210, 200, 180));
            }
        }
        _painter.Flush();
    }

    /// <summary>
    /// Paints 200 rigs per frame in a 20 × 10 grid, cycling through the benchmark rows, and times
    /// CPU pose sampling and draw submission.
    /// </summary>
    private void DrawBenchmark(Vector2f size)
    {
        long start = Stopwatch.GetTimestamp();
        int rigs = 0;
        _painter.BeginFrame(Engine.Target, new FloatRect(0, 0, size.X, size.Y));
        for (int index = 0; index < 200 && _benchmarkRows.Length > 0; index++)
        {
            var row = _benchmarkRows[index % _benchmarkRows.Length];
            var rig = row.Selection.Rig;
            if (rig == null) continue;
            string clip = Pick(rig, UnitClipSelector.Locomotion("walk", row.Family));
            // Staggers each rig's walk phase by 0.037 so the grid does not animate in lockstep.
            float phase = ((float)Engine.ElapsedSeconds + index * .037f) % 1f;
            var frame = rig.Sample(clip, phase);
            if (frame == null) continue;
            var anchor = new Vector2f((index % 20 + .5f) * size.X / 20f, HeaderHeight + (index / 20 + .5f) * (size.Y - HeaderHeight) / 10f);
            _painter.Paint(row.Selection, frame, new RigPaint(anchor, UnitRadius, new Color(96, 186, 255), index % 2 == 0 ? -90f : 135f, row.Loadout,
                elapsedSeconds: 1f, clipName: clip));
            rigs++;
        }
        _painter.Flush();
        double submission = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        // The first 30 frames are not recorded; after that 120 samples are collected and reported,
        // then collection restarts.
        if (++_benchmarkFrames > 30) _benchmarkTimes.Add(submission);
        if (_benchmarkTimes.Count == 120)
        {
            var sorted = _benchmarkTimes.ToArray();
            Array.Sort(sorted);
            Console.WriteLine(FormattableString.Invariant(
                $"RIGBENCH rigs={rigs} samples=120 cpuMeanMs={sorted.Average():F3} cpuP95Ms={sorted[(int)Math.Ceiling(120 * .95) - 1]:F3} gpuMeasured=false"));
            _benchmarkTimes.Clear();
        }
        Text(_title, 18, "200 rigs — CPU pose + draw submission (GPU frame time is not measured)", 16, 8, new Color(240, 236, 226));
    }

    private LabSample? Sample(int row, bool attacks, int column)
    {
        var key = (row, attacks, column);
        if (_samples.TryGetValue(key, out var existing)) return existing;
        var lab = _rows[row];
        // Rows whose rig is not an ElvoLinRigAdapter resolve to null and show empty cells.
        LabSample? sample = lab.Selection.Rig is ElvoLinRigAdapter rig ? Resolve(rig, lab.Family, attacks, column) : null;
        _samples[key] = sample;
        return sample;
    }

    /// <summary>
    /// Maps a column to a clip and phase: idle pages use a fixed locomotion, jump, recoil, death
    /// and guard layout, and attack pages use three phases per attack clip derived from the clip's
    /// windup/strike/recovery split.
    /// </summary>
    private static LabSample? Resolve(ElvoLinRigAdapter rig, string family, bool attacks, int column)
    {
        var idle = Pick(rig, UnitClipSelector.Locomotion("idle", family));
        if (!attacks)
        {
            return column switch
            {
                0 => Pose(rig, idle, 0, null, RigPoseKind.Idle, family, LocomotionCaptions[0]),
                1 => Pose(rig, idle, .5f, null, RigPoseKind.Idle, family, LocomotionCaptions[1]),
                >= 2 and <= 5 => Pose(rig, Pick(rig, UnitClipSelector.Locomotion("walk", family)), (column - 2) * .25f, null, RigPoseKind.Walk, family, LocomotionCaptions[column]),
                6 or 7 => Pose(rig, Pick(rig, UnitClipSelector.Locomotion("run", family)), (column - 6) * .5f, null, RigPoseKind.Run, family, LocomotionCaptions[column]),
                8 => Pose(rig, Pick(rig, UnitClipSelector.Locomotion("jump", family)), .9f, idle, RigPoseKind.None, family, "jump"),
                9 => Pose(rig, idle, 0, null, RigPoseKind.None, family, "recoil", 6f),
                >= 10 and <= 12 => Pose(rig, UnitClipSelector.Deaths[column - 10], 1f, idle, RigPoseKind.None, family, LocomotionCaptions[column]),
                13 => Pose(rig, "attack_guard_brace", .45f, idle, RigPoseKind.None, family, "guard"),
                _ => null
            };
        }
        if (family == "bow") return Bow(rig, column, idle);
        var clips = UnitClipSelector.AttackClips(family);
        // Three columns per attack: column 7 is attack 2, phase 1 ("hit"), sampled at windup +
        // strike.
        int attack = column / 3;
        if (attack >= clips.Count || !rig.TryGetAttackSplit(clips[attack], out var split)) return null;
        string name = clips[attack];
        // The caption uses the text after the last underscore; "attack_guard_brace" would give
        // "brace".
        string suffix = name[(name.LastIndexOf('_') + 1)..];
        float contact = split.WindupFraction + split.StrikeFraction;
        return column % 3 switch
        {
            0 => Pose(rig, name, split.WindupFraction, idle, RigPoseKind.None, family, suffix + " windup"),
            1 => Pose(rig, name, contact, idle, RigPoseKind.Contact, family, suffix + " hit"),
            _ => Pose(rig, name, contact + split.RecoveryFraction * FollowOfRecovery, idle, RigPoseKind.None, family, suffix + " follow")
        };
    }

    /// <summary>
    /// Bow rows use only columns 0–3, all from the draw clip: half windup, full windup (checked as
    /// aim), contact, and halfway through recovery.
    /// </summary>
    private static LabSample? Bow(ElvoLinRigAdapter rig, int column, string idle)
    {
        if (column > 3 || !rig.TryGetAttackSplit("attack_bow_draw", out var split)) return null;
        float contact = split.WindupFraction + split.StrikeFraction;
        return column switch
        {
            0 => Pose(rig, "attack_bow_draw", split.WindupFraction * .5f, idle, RigPoseKind.None, "bow", "draw"),
            1 => Pose(rig, "attack_bow_draw", split.WindupFraction, idle, RigPoseKind.Aim, "bow", "hold"),
            2 => Pose(rig, "attack_bow_draw", contact, idle, RigPoseKind.Contact, "bow", "loose"),
            _ => Pose(rig, "attack_bow_draw", contact + split.RecoveryFraction * .5f, idle, RigPoseKind.None, "bow", "recover")
        };
    }

    /// <summary>
    /// Samples a clip at normalized time u with an optional lead-in clip, checks pose invariants
    /// for the given kind, and builds the gameplay swing stage from the clip's split when it has
    /// one.
    /// </summary>
    private static LabSample? Pose(ElvoLinRigAdapter rig, string clip, float u, string? leadIn, RigPoseKind kind, string family, string caption, float recoil = 0f)
    {
        var frame = rig.Sample(clip, u, leadIn);
        if (frame == null) return null;
        string? broken = RigPoseInvariants.Check(kind, family, frame.Bones, rig.RestPose);
        SwingSample? gameplaySwing = null;
        if (rig.TryGetAttackSplit(clip, out var split))
        {
            float contact = split.WindupFraction + split.StrikeFraction;
            // Stage and local progress come from u: with windup 0.3 and strike 0.2, u = 0.4 is
            // Active at (0.4 − 0.3) / 0.2 = 0.5.
            gameplaySwing = u <= split.WindupFraction ? new SwingSample(1, SwingStage.Tell, u / split.WindupFraction)
                : u <= contact ? new SwingSample(1, SwingStage.Active, (u - split.WindupFraction) / split.StrikeFraction)
                : new SwingSample(1, SwingStage.Follow, (u - contact) / split.RecoveryFraction);
        }
        return new LabSample(frame, broken, recoil, caption, clip, gameplaySwing);
    }

    /// <summary>
    /// Uses the preferred clip when the rig has it under a case-insensitive name match, otherwise
    /// the fallback.
    /// </summary>
    private static string Pick(ElvoLinRigAdapter rig, ClipChoice choice) =>
        rig.ClipNames.Contains(choice.Preferred, StringComparer.OrdinalIgnoreCase) ? choice.Preferred : choice.Fallback;

    /// <summary>
    /// Builds one row per kit and weapon, with kits sorted case-insensitively. The challenger kit
    /// gets one row per PlayerWeapons entry; other kits get one row per distinct weapon type
    /// recognised from their weapon item keys, or a single Unarmed row.
    /// </summary>
    private void BuildRows()
    {
        var catalog = _painter.Catalog;
        if (catalog != null)
        {
            foreach (var (code, kit) in catalog.Kits.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                var selection = _painter.Select(code: null, characterArt: code);
                if (code.Equals("challenger", StringComparison.OrdinalIgnoreCase))
                    foreach (var weapon in PlayerWeapons) AddRow($"{code} {weapon.Label}", selection, UnitRigLoadout.Player(weapon.Weapon, 0, 0, 0));
                else
                {
                    var weapons = kit.WeaponItems.Keys.Select(WeaponTypeForArt).OfType<WeaponType>().Distinct().ToList();
                    if (weapons.Count == 0) weapons.Add(WeaponType.Unarmed);
                    foreach (var weapon in weapons) AddRow($"{code} {weapon.ToString().ToLowerInvariant()}", selection, UnitRigLoadout.Agent(weapon));
                }
            }
        }
        // Snapshot taken before the "flat bones" row is appended, so the benchmark cycles only
        // catalog rows.
        _benchmarkRows = _rows.ToArray();
        _rows.Add(new LabRow("flat bones", new RigKitSelection(_painter.DefaultRig, null), UnitRigLoadout.Agent(WeaponType.Sword), "sword"));
    }

    private void AddRow(string label, RigKitSelection selection, UnitRigLoadout loadout)
    {
        string family = _painter.AnimationFamily(selection, loadout);
        // The family is appended on a second label line, with an empty family shown as "unarmed".
        _rows.Add(new LabRow($"{label}\n({(family.Length == 0 ? "unarmed" : family)})", selection, loadout, family));
    }

    /// <summary>
    /// Names that are not listed give null, and BuildRows drops them with OfType.
    /// </summary>
    private static WeaponType? WeaponTypeForArt(string family) => family.ToLowerInvariant() switch
    {
        "sword" => WeaponType.Sword,
        "axe" => WeaponType.Axe,
        "spear" => WeaponType.Spear,
        "bow" => WeaponType.Bow,
        "dagger" => WeaponType.Dagger,
        _ => null
    };

    private void DrawRing(Vector2f anchor, bool broken)
    {
        _ring.Radius = UnitRadius; _ring.Origin = new Vector2f(UnitRadius, UnitRadius); _ring.Position = anchor;
        _ring.FillColor = Color.Transparent; _ring.OutlineThickness = 1; _ring.OutlineColor = broken ? new Color(255, 70, 70, 200) : new Color(96, 186, 255, 150);
        Engine.Target.Draw(_ring);
    }

    private void DrawFrame(float x, float y, float w, float h)
    {
        _box.Position = new Vector2f(x, y); _box.Size = new Vector2f(w, h); _box.FillColor = Color.Transparent;
        _box.OutlineThickness = 2; _box.OutlineColor = new Color(255, 70, 70, 220); Engine.Target.Draw(_box);
    }

    /// <summary>
    /// The two TextLabels are shared, so each call overwrites the previous text and draws
    /// immediately; re-applying Crisp each time follows changes to the UI scale.
    /// </summary>
    private void Text(TextLabel label, uint size, string value, float x, float y, Color color)
    {
        UiText.Crisp(label, size, Engine.UiScale);
        label.Value = value;
        label.Color = color;
        label.Position = new Vector2f(x, y);
        label.Draw();
    }
}
