/*
 * A developer tool screen for the rig animation system with three modes: a paged grid of poses
 * sampled from every rig, an animated review of movement and skill sequences in eight directions,
 * and a benchmark that draws 200 rigs. The constructor builds the row list from the painter's kit
 * catalog, then checks pose rules on every grid cell. That check fills the `_samples` cache, which
 * `DrawGUI` later reads for the grid pages. `Loop` handles Escape and page keys through `_rooms`,
 * and `DrawGUI` decides each frame which mode to draw. The review keeps per-row state in ten-slot
 * parallel arrays, which `EvaluateReview` advances in steps of at most 1/60 s. `AttachLifetime`
 * hooks the engine's room-change and close events so that `Dispose` runs once and releases the
 * painter and shapes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CombatCore.Animation;
using CombatCore.Attacks;
using TalvoVia;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.ElvoLin;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.Aldeto;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using Galtarex.Net;

namespace Galtarex.Game
{
    /// <summary>
    /// Tooling screen that pages through every authored rig's poses, plays the
    /// movement and skill review sequences, and benchmarks rig drawing.
    /// </summary>
    public sealed class RigLabScreen : GameObject, IDisposable
    {
        /// <summary>
        /// Takes active skills that have a pose, keeps the lowest-id skill for each pose kind,
        /// orders them by pose and keeps at most eight, so the skills review never has more than
        /// eight rows.
        /// </summary>
        private static readonly BrileTec.Shared.GameData.SkillDefinition[] ReviewSkills = PresentationCatalog.Current.Skills.Values
            .Where(skill => skill.Kind == BrileTec.Shared.GameData.SkillKind.Active && skill.Presentation.Pose != SkillPoseKind.None)
            .OrderBy(skill => skill.Id)
            .GroupBy(skill => skill.Presentation.Pose)
            .OrderBy(group => group.Key)
            .Select(group => group.First())
            .Take(8)
            .ToArray();

        /// <summary>
        /// One row per entry in the movement review, ten in all, matching the ten-slot review
        /// arrays. Id 0 is the id `PlayerWeapons` labels as fists. The last entry repeats 1002 but
        /// gets an offhand from `ReviewOffhand`, so it shows as a separate row.
        /// </summary>
        private static readonly int[] ReviewWeapons =
        {
            0, 1002, 1006, 1031, 1041, 1007, 1040, 1117, 1042, 1002
        };

        /// <summary>
        /// Captions indexed by grid column for the non-attack columns 0–12; column 13 (guard) is
        /// captioned inside `Resolve`.
        /// </summary>
        private static readonly string[] LocomotionCaptions =
        {
            "idle", "idle .5", "walk 0", "walk .25", "walk .5", "walk .75", "run 0", "run .5", "jump", "recoil", "death", "death 2", "death 3"
        };

        /// <summary>
        /// Stays at -1 until the first `ReportPoseRules` run. Because the property is static, later
        /// instances of the screen skip the full pose check.
        /// </summary>
        public static int BrokenPoses { get; private set; } = -1;

        /// <summary>
        /// Twohanded poses use 1042, Thrust and Ranged poses use 1040, and every other pose uses
        /// 1002.
        /// </summary>
        private static int ReviewSkillWeapon(int row) => ReviewSkills[row].Presentation.Pose == SkillPoseKind.Twohanded ? 1042
            : ReviewSkills[row].Presentation.Pose is SkillPoseKind.Thrust or SkillPoseKind.Ranged ? 1040 : 1002;

        /// <summary>
        /// In skills mode only a Brace pose gets the 1020 offhand. In movement mode only the last
        /// `ReviewWeapons` row gets it, which is the row labelled "sword + shield".
        /// </summary>
        private static int ReviewOffhand(int row, bool skills) => skills ? ReviewSkills[row].Presentation.Pose == SkillPoseKind.Brace ? 1020 : 0 : row == ReviewWeapons.Length - 1 ? 1020 : 0;

        private bool _reviewMode;
        private bool _reviewPaused;
        private int _captureFrame;
        private float _reviewTime;
        /// <summary>
        /// A negative value marks the first review frame, so the first frame's delta is 0 instead
        /// of the full elapsed time since startup.
        /// </summary>
        private float _reviewWall = -1f;
        private readonly RigLabRooms _rooms;
        private TalvoVia.Game? _attachedGame;
        private bool _disposed;

        /// <summary>
        /// B toggles the bone overlay in every mode. On a grid page, Space first switches into
        /// review mode; on a review page, Space toggles pause.
        /// </summary>
        private void ReviewKeys()
        {
            if (Engine.IsKeyPressed(Keyboard.Key.B)) RigLabReviewOptions.Overlay = !RigLabReviewOptions.Overlay;
            if (Engine.IsKeyPressed(Keyboard.Key.Space))
            {
                if (Page < StaticPageCount && !_reviewMode) _reviewMode = true;
                else _reviewPaused = !_reviewPaused;
            }
        }

        /// <summary>
        /// Advances the review clock toward a target time, re-poses every row through
        /// `EvaluateReview`, then paints each row in eight facings 45° apart. In capture mode it
        /// also saves one numbered PNG per frame and exits after a fixed number of frames.
        /// </summary>
        private void DrawAnimationReview(Vector2f size, bool skills)
        {
            var selection = _painter.Select(null, "challenger");
            var rig = selection.Rig;
            if (rig is null) return;
            int count = skills ? ReviewSkills.Length : ReviewWeapons.Length;
            float wall = Engine.ElapsedSeconds;
            // The wall-clock delta is capped at 0.1 s, so a 0.5 s hitch advances the sequence by
            // only 0.1 s.
            float delta = _reviewWall < 0 ? 0 : Math.Clamp(wall - _reviewWall, 0, .1f);
            _reviewWall = wall;
            string? directory = RigLabReviewOptions.SequenceDirectory;
            // From the second capture on, the previous frame's file must exist, so a capture that
            // silently failed to save stops the run instead of leaving a gap in the numbering.
            if (directory is not null && _captureFrame > 0 && !File.Exists(Path.Combine(directory, $"{_captureFrame - 1:D4}.png"))) throw new IOException("The previous rig-lab capture was not saved.");
            // Capture mode runs on a fixed 30 fps clock (frame 45 → 1.5 s). Otherwise a fixed
            // `Time` option wins if set; if not, accumulated time grows by delta unless paused.
            float target = RigLabReviewOptions.SequenceDirectory is not null
                ? _captureFrame / 30f
                : RigLabReviewOptions.Time ?? _reviewTime + (_reviewPaused ? 0 : delta);
            // The first review frame poses every row at time 0 so the arrays hold frames even
            // before the clock moves.
            if (_reviewFrames[0] is null) EvaluateReview(rig, selection, skills, count, 0, 0);
            // Catches up in steps of at most 1/60 s; from 0 to a 0.05 s target that is three
            // steps. The small epsilon stops float rounding from adding one near-zero extra step.
            while (_reviewTime + .00001f < target)
            {
                float step = MathF.Min(1 / 60f, target - _reviewTime);
                _reviewTime += step;
                EvaluateReview(rig, selection, skills, count, _reviewTime, step);
            }
            Text(_title, 18, (skills ? "Committed skills" : "Movement transitions") + " · eight directions · " + _reviewTime.ToString("0.00") + "s", 16, 8, new(240, 236, 226));
            Text(_label, 11, "[Space] pause/play   [B] bones   [PgUp/PgDn] pages   100: movement / 101: skills   [Esc] leave", 16, 32, new(200, 192, 176));
            // Rows share the height below a 65 px header. Columns split the width right of the
            // label column into eight, one per facing.
            float height = (size.Y - 65) / count;
            float column = (size.X - LabelColumn - 10) / 8;
            _painter.BeginFrame(Engine.Target, new(0, 0, size.X, size.Y));
            for (int row = 0; row < count; row++)
            {
                float top = 60 + row * height;
                var loadout = UnitRigLoadout.Player(skills ? ReviewSkillWeapon(row) : ReviewWeapons[row], ReviewOffhand(row, skills));
                Text(_label, 11, skills ? ReviewSkills[row].Name : ReviewOffhand(row, false) > 0 ? "sword + shield" : _painter.AnimationFamily(selection, ref loadout), 8, top + 8, new(240, 236, 226));
                Text(_label, 9, _reviewClips[row].Preferred, 8, top + 26, new(192, 182, 166));
                var frame = _reviewFrames[row];
                if (frame is null) continue;
                for (int direction = 0; direction < 8; direction++)
                {
                    float degrees = _reviewFacing[row].Degrees + direction * 45;
                    var centre = new Vector2f(LabelColumn + (direction + .5f) * column, top + height * .6f);
                    // `UnitRadius` (12) also serves as the review cycle length in seconds,
                    // matching the schedule in `EvaluateReview`. Between seconds 10 and 11 of a
                    // movement cycle the unit is lifted along a half sine, peaking at 12 px at
                    // 10.5 s.
                    float cycle = _reviewTime % UnitRadius;
                    float jump = !skills && cycle >= 10 && cycle < 11 ? MathF.Sin((cycle - 10) * MathF.PI) * UnitRadius : 0;
                    centre.Y -= jump;
                    float radius = UnitRadius * RigLabReviewOptions.Scale;
                    _painter.Paint(selection, frame, new(centre, radius, new(96, 186, 255), degrees, loadout, 1, 0, 255, false, _reviewClips[row].Preferred, _reviewSwings[row]));
                    if (RigLabReviewOptions.Overlay)
                    {
                        // Flushes queued paints so the bone overlay lands on top of this rig, not
                        // beneath it.
                        _painter.Flush();
                        DrawReviewBones(_painter.LastPaintedPose ?? frame, centre, degrees, _painter.PixelsPerRigMetre(rig, selection.Kit, radius));
                    }
                }
            }
            _painter.Flush();
            if (directory is not null)
            {
                // `SaveScreenshot` returning false is treated as having no render window to
                // capture from.
                if (!Engine.SaveScreenshot(Path.Combine(directory, $"{_captureFrame:D4}.png"))) throw new IOException("Rig-lab capture requires a render window.");
                _captureFrame++;
                // 120 frames at 30 fps is 4 s, one skill cast block. 360 frames is 12 s, one full
                // movement cycle.
                if (_captureFrame >= (skills ? 120 : 360)) Engine.ExitAfter();
            }
        }

        /// <summary>
        /// Computes every row's clip, facing and pose frame for one time step, storing the results
        /// in the parallel review arrays that `DrawAnimationReview` reads.
        /// </summary>
        private void EvaluateReview(ElvoLinRigAdapter rig, RigKitSelection selection, bool skills, int count, float time, float delta)
        {
            float cycle = time % UnitRadius;
            // Movement speed over the 12 s cycle: 0 for 0–1 s, rising to 2 by 2 s, holding to 4 s,
            // rising to 6 by 5 s, holding to 9 s, falling to 0 by 10 s, then 0. For example, cycle
            // 4.5 gives 2 + 0.5×4 = 4.
            float distance = cycle < 1 ? 0 : cycle < 2 ? (cycle - 1) * 2 : cycle < 4 ? 2 : cycle < 5 ? 2 + (cycle - 4) * 4 : cycle < 9 ? 6 : cycle < 10 ? (10 - cycle) * 6 : 0;
            for (int row = 0; row < count; row++)
            {
                var loadout = UnitRigLoadout.Player(skills ? ReviewSkillWeapon(row) : ReviewWeapons[row]);
                string family = _painter.AnimationFamily(selection, ref loadout);
                // The row's gait from the previous step is passed back in, and the jump flag is
                // set only during seconds 10–11 of a movement cycle.
                var clip = UnitClipSelector.SelectForPlayer(distance, 0, BrileTec.Simulation.Combat.AttackPhase.Idle, CombatCore.Animation.CombatAnimationPreset.Punch, family, 0, _reviewGaits[row], !skills && cycle >= 10 && cycle < 11);
                // Stores the chosen gait so the next step's call receives it.
                _reviewGaits[row] = clip.Gait;
                SwingSample? swing = null;
                if (skills)
                {
                    // Each 4 s block is one cast, measured in units of 50 per second (200 per
                    // block). At time 5 the block is 1, start is 225 and the current time is 250,
                    // i.e. 25 units into the cast, with the two later marks at 265 and 325.
                    int start = (int)(time / 4f) * 200 + 25;
                    var sample = SkillPoseTimeline.Sample(ReviewSkills[row].Id, (int)(time / 4f) + 1, start, start + 40, start + 100, time * 50f);
                    // When the timeline has a sample, its clip and swing replace the locomotion
                    // clip for this row.
                    if (sample is { } pose) { clip = pose.Clip; swing = pose.Swing; }
                }
                // Skill rows always face 0. Movement rows turn to 180 for 7–10 s, to 45 from 11 s,
                // and face 0 otherwise; the smoother below eases toward that target.
                float facing = skills ? 0 : cycle is >= 7 and < 10 ? 180 : cycle is >= 11 ? 45 : 0;
                clip = clip with { Preferred = rig.ClipForFamily(clip.Preferred, family) };
                FacingSmoother.Step(ref _reviewFacing[row], facing, delta);
                // Each row passes its own negative id (row 3 → -100003) together with the step
                // delta.
                _reviewFrames[row] = _painter.Pose(selection, -100000 - row, clip, swing, delta, true);
                _reviewClips[row] = clip;
                _reviewSwings[row] = swing;
            }
        }

        /// <summary>
        /// Ten slots cover the ten movement rows; the skills review uses at most eight of them.
        /// </summary>
        private readonly string[] _reviewGaits = new string[10];
        private readonly FacingState[] _reviewFacing = new FacingState[10];
        private readonly RigPoseFrame?[] _reviewFrames = new RigPoseFrame?[10];
        private readonly ClipChoice[] _reviewClips = new ClipChoice[10];
        private readonly SwingSample?[] _reviewSwings = new SwingSample?[10];
        /// <summary>
        /// Draws only the two arm chains, body → shoulder → arm → forearm → hand → grip, as cyan
        /// lines, skipping any link whose bones are missing. World Y is negated because screen Y
        /// grows downward.
        /// </summary>
        private void DrawReviewBones(RigPoseFrame frame, Vector2f anchor, float facing, float ppm)
        {
            var byName = frame.Bones.ToDictionary(bone => bone.Name);
            foreach (string prefix in new[] {"l","r"})
            {
                string[] parts = {"body", prefix+"_shoulder", prefix+"_arm", prefix+"_frontarm", prefix+"_hand", prefix+"_grip"};
                for (int i = 1; i < parts.Length; i++)
                    if (byName.TryGetValue(parts[i-1], out var a) && byName.TryGetValue(parts[i], out var b))
                    {
                        var start = RigPartPlacement.Rotate(a.WorldX*ppm, -a.WorldY*ppm, facing);
                        var end = RigPartPlacement.Rotate(b.WorldX*ppm, -b.WorldY*ppm, facing);
                        Engine.Target.Draw(new[]{new Vertex(anchor+new Vector2f(start.Item1,start.Item2),Color.Cyan),new Vertex(anchor+new Vector2f(end.Item1,end.Item2),Color.Cyan)},PrimitiveType.Lines);
                    }
            }
        }

        private readonly List<double> _benchmarkTimes = new();
        private readonly RigUnitPainter _painter = new(RigSet.All);
        private readonly TextLabel _title = new(GameAssets.BoldFont, 18);
        private readonly TextLabel _label = new(GameAssets.MainFont, 11);
        private readonly CircleShape _ring = new(1);
        private readonly RectangleShape _box = new(new Vector2f(1, 1));
        private readonly List<LabRow> _rows = new();
        private LabRow[] _benchmarkRows = Array.Empty<LabRow>();
        /// <summary>
        /// Results are cached per (row, attacks, column), including null, so a cell without a pose
        /// is not resampled every frame.
        /// </summary>
        private readonly Dictionary<(int Row, bool Attacks, int Column), LabSample?> _samples = new();

        /// <summary>
        /// Rows must exist before `ReportPoseRules`, which walks them and fills the sample cache.
        /// </summary>
        public RigLabScreen(RigLabRooms rooms) : base("", false)
        {
            _rooms = rooms;
            Depth = -800;
            BuildRows();
            ReportPoseRules();
        }

        /// <summary>
        /// Samples every grid cell the static pages can show and counts those that break a pose
        /// rule. Column 14 is skipped on idle pages because it shows a trap burst there. The totals
        /// go to the console, followed by at most 20 problem lines.
        /// </summary>
        private void ReportPoseRules()
        {
            if (BrokenPoses >= 0) return;
            int checkedPoses = 0;
            var problems = new List<string>();
            for (int row = 0; row < _rows.Count; row++)
                foreach (bool attacks in new[] { false, true })
                    for (int column = 0; column < Columns; column++)
                        if (column != 14 || attacks)
                        {
                            var sample = Sample(row, attacks, column);
                            if (sample is null) continue;
                            checkedPoses++;
                            // Newlines are stripped from the two-line row label so each problem
                            // fits on one console line.
                            if (sample.Broken is { } broken) problems.Add($"{_rows[row].Label.Replace('\n',' ')} / {sample.Caption}: {broken}");
                        }
            BrokenPoses = problems.Count;
            Console.WriteLine(FormattableString.Invariant($"RIGLAB rows={_rows.Count} poses={checkedPoses} broken={problems.Count}"));
            foreach (string problem in problems.Take(20)) Console.WriteLine("RIGLAB broken " + problem);
        }

        /// <summary>
        /// Room pages below 100 are grid pages, with negatives clamped to 0. Pages from 100 map to
        /// the two review pages, even to movement and odd to skills; for example, 101 becomes
        /// `StaticPageCount + 1`.
        /// </summary>
        private int Page
        {
            get
            {
                if (_rooms.Page < 100) return Math.Max(0, _rooms.Page);
                return StaticPageCount + (_rooms.Page - 100) % 2;
            }
        }

        /// <summary>
        /// Each group of six rows gets four pages: idle facing up, idle facing down, attacks facing
        /// up, attacks facing down. With 13 rows that is 3 groups, 12 grid pages, and 14 pages in
        /// total.
        /// </summary>
        private int StaticPageCount =>  Math.Max(1, (_rows.Count + RowsPerPage - 1) / RowsPerPage) * 4;
        private int PageCount => StaticPageCount + 2;

        public override void Loop()
        {
            if (_disposed) return;
            AttachLifetime();
            ReviewKeys();

            if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { _rooms.Close(); return; }
            int delta = (Engine.IsKeyPressed(Keyboard.Key.PageDown) ? 1 : 0) - (Engine.IsKeyPressed(Keyboard.Key.PageUp) ? 1 : 0);
            // Wraps in both directions: with 14 pages, PageUp on page 0 gives (0 − 1 + 14) % 14 =
            // 13.
            if (delta != 0) _rooms.Go((Page % PageCount + delta + PageCount) % PageCount);
        }

        /// <summary>
        /// Left empty on purpose; everything is drawn in screen space by `DrawGUI`.
        /// </summary>
        public override void Draw()
        {
        }

        public override void DrawGUI()
        {
            if (_disposed) return;
            AttachLifetime();
            Vector2f size = Engine.UiSize;
            _box.Position = new(0, 0);
            _box.Size = size;
            _box.FillColor = new(52, 46, 38);
            _box.OutlineThickness = 0;
            Engine.Target.Draw(_box);
            // The benchmark flag overrides every page.
            if (_rooms.Benchmark) { DrawBenchmark(size); return; }
            int page = Page % PageCount;
            if (_reviewMode || page >= StaticPageCount) { DrawAnimationReview(size, page == StaticPageCount + 1); return; }
            // On grid pages, bit 0 of the page picks the facing, bit 1 picks attacks, and page / 4
            // picks the group of rows.
            bool down = page % 2 == 1;
            bool attacks = (page / 2) % 2 == 1;
            int first = (page / 4) * RowsPerPage;
            float facing = down ? 135 : -90;
            Text(_title, 18, $"Rig lab  page {page + 1}/{PageCount}  {(attacks ? "attacks" : "idle, gaits, deaths")}  facing {(down ? "down-left" : "up")}", 16, 8, new(240, 236, 226));
            Text(_label, 11, "[PgUp/PgDn] page   [Esc] close   red frame: a pose rule is broken", 16, 32, new(200, 192, 176));
            float column = (size.X - LabelColumn - 10) / Columns;
            float band = (size.Y - HeaderHeight - 10) / RowsPerPage;
            _painter.BeginFrame(Engine.Target, new(0, 0, size.X, size.Y));
            for (int visible = 0; visible < RowsPerPage && first + visible < _rows.Count; visible++)
            {
                int row = first + visible;
                var entry = _rows[row];
                float y = HeaderHeight + visible * band;
                Text(_label, 11, entry.Label, 8, y + 6, new(240, 236, 226));
                for (int col = 0; col < Columns; col++)
                {
                    float x = LabelColumn + col * column;
                    // On idle pages, column 14 shows a trap burst instead of a pose, with burst 0,
                    // 3, 6 … per visible row. The cell centre is converted from pixels to metres
                    // with `MetreToWorld`.
                    if (col == 14 && !attacks)
                    {
                        int burst = visible * 3;
                        var view = new TrapView { X = (x + column * .5f) / CameraGeometry.MetreToWorld, Z = (y + band * .5f) / CameraGeometry.MetreToWorld, RadiusMeters = .8f };
                        TrapLayer.PaintBurst(Engine.Target, _ring, new TrapBurst(view, 0), burst);
                        Text(_label, 9, $"trap burst {burst}t", x + 3, y + band - 14, new(210, 200, 180));
                        continue;
                    }
                    var sample = Sample(row, attacks, col);
                    if (sample is null) continue;
                    // Facing down-left puts the anchor right of centre and higher in the cell, so
                    // the body fits inside the cell.
                    var anchor = down
                        ? new Vector2f(x + column * .62f, y + band * .36f)
                        : new Vector2f(x + column * .5f, y + band * .62f);
                    // Flushes earlier rig paints so this cell's ring draws in order, behind its
                    // rig.
                    _painter.Flush();
                    DrawRing(anchor, sample.Broken is not null);
                    // Death poses are flagged by their caption prefix, and recoil comes from the
                    // sample (6 for the recoil column).
                    _painter.Paint(entry.Selection, sample.Frame, new(anchor, UnitRadius * RigLabReviewOptions.Scale, new(96, 186, 255), facing, entry.Loadout, 1, sample.Recoil, 255, sample.Caption.StartsWith("death", StringComparison.Ordinal), sample.Clip, sample.Swing));
                    if (RigLabReviewOptions.Overlay)
                    {
                        var rig = entry.Selection.Rig;
                        if (rig is not null) DrawStaticBones(rig, sample, anchor, facing, entry.Selection.Kit);
                    }
                    if (sample.Broken is not null) DrawFrame(x + 1, y + 1, column - 2, band - 2);
                    Text(_label, 9, sample.Caption, x + 3, y + band - 14, new(210, 200, 180));
                }
            }
            _painter.Flush();
        }

        /// <summary>
        /// Paints up to 200 walking rigs in a 20×10 grid, cycling through the benchmark rows, and
        /// times the CPU work with `Stopwatch`. The first 30 frames are dropped as warm-up. Every
        /// 120 samples it prints the mean and the value at sorted index 113 as p95, then starts
        /// over.
        /// </summary>
        private void DrawBenchmark(Vector2f size)
        {
            var watch = Stopwatch.GetTimestamp();
            int drawn = 0;
            _painter.BeginFrame(Engine.Target, new(0, 0, size.X, size.Y));
            for (int index = 0; index < 200 && _benchmarkRows.Length > 0; index++)
            {
                var row = _benchmarkRows[index % _benchmarkRows.Length];
                if (row.Selection.Rig is { } rig)
                {
                    string clip = Pick(rig, UnitClipSelector.Locomotion("walk", row.Family));
                    // A 0.037 s offset per index staggers walk phases so the rigs do not move in
                    // lockstep.
                    float time = (Engine.ElapsedSeconds + index * .037f) % 1;
                    if (rig.Sample(clip, time) is { } frame)
                    {
                        var anchor = new Vector2f((index % 20 + .5f) * size.X / 20, HeaderHeight + (index / 20 + .5f) * (size.Y - HeaderHeight) / 10);
                        _painter.Paint(row.Selection, frame, new(anchor, UnitRadius * RigLabReviewOptions.Scale, new(96, 186, 255), index % 2 == 0 ? -90f : 135f, row.Loadout, 1, 0, 255, false, clip));
                        drawn++;
                    }
                }
            }
            _painter.Flush();
            double elapsed = Stopwatch.GetElapsedTime(watch).TotalMilliseconds;
            if (++_benchmarkFrames > 30) _benchmarkTimes.Add(elapsed);
            if (_benchmarkTimes.Count == 120)
            {
                double[] sorted = _benchmarkTimes.OrderBy(value => value).ToArray();
                Console.WriteLine(FormattableString.Invariant($"RIGBENCH rigs={drawn} samples=120 cpuMeanMs={sorted.Average():F3} cpuP95Ms={sorted[113]:F3} gpuMeasured=false"));
                _benchmarkTimes.Clear();
            }
            Text(_title, 18, "200 rigs — CPU pose + draw submission (GPU frame time is not measured)", 16, 8, new(240, 236, 226));
        }

        /// <summary>
        /// Resolves a cell once through `Resolve` and returns the cached result afterwards; rows
        /// without a rig cache null.
        /// </summary>
        private LabSample? Sample(int row, bool attacks, int column)
        {
            var key = (row, attacks, column);
            if (_samples.TryGetValue(key, out var cached)) return cached;
            var entry = _rows[row];
            var sample = entry.Selection.Rig is { } rig ? Resolve(rig, entry.Family, attacks, column) : null;
            _samples[key] = sample; return sample;
        }

        /// <summary>
        /// Idle pages map columns 0–13 to locomotion, recoil, deaths and guard. Bow rows have their
        /// own layout. Other rows use three columns per attack clip: windup, hit and follow. For
        /// example, column 7 is clip 2 at the hit pose; clips the rig lacks, or that have no split,
        /// give null.
        /// </summary>
        private static LabSample? Resolve(ElvoLinRigAdapter rig, string family, bool attacks, int column)
        {
            string idle = Pick(rig, UnitClipSelector.Locomotion("idle", family));
            if (!attacks) return column switch
            {
                0 or 1 => Pose(rig, idle, column * .5f, null, RigPoseKind.Idle, family, LocomotionCaptions[column]),
                >= 2 and <= 5 => Pose(rig, Pick(rig, UnitClipSelector.Locomotion("walk", family)), (column - 2) * .25f, null, RigPoseKind.Walk, family, LocomotionCaptions[column]),
                6 or 7 => Pose(rig, Pick(rig, UnitClipSelector.Locomotion("run", family)), (column - 6) * .5f, null, RigPoseKind.Run, family, LocomotionCaptions[column]),
                8 => Pose(rig, Pick(rig, UnitClipSelector.Locomotion("jump", family)), .9f, idle, RigPoseKind.Clean, family, "jump"),
                9 => Pose(rig, idle, 0, null, RigPoseKind.Clean, family, "recoil", 6),
                >= 10 and <= 12 => Pose(rig, Pick(rig, new ClipChoice(UnitClipSelector.Deaths[column - 10], "death")), 1, idle, RigPoseKind.Clean, family, LocomotionCaptions[column]),
                13 => Pose(rig, "attack_guard_brace", .45f, idle, RigPoseKind.Clean, family, "guard"),
                _ => null
            };
            if (family == "bow") return Bow(rig, column, idle);
            var clips = UnitClipSelector.AttackClips(family);
            int index = column / 3;
            if (index >= clips.Count || !rig.TryGetAttackSplit(clips[index], out var split)) return null;
            string clip = clips[index];
            // The caption is the clip name after its last underscore.
            string caption = clip[(clip.LastIndexOf('_') + 1)..];
            float holdAt = split.WindupFraction + split.StrikeFraction;
            return (column % 3) switch
            {
                0 => Pose(rig, clip, split.WindupFraction, idle, RigPoseKind.Clean, family, caption + " windup"),
                1 => Pose(rig, clip, holdAt, idle, RigPoseKind.StrikeHold, family, caption + " hit"),
                _ => Pose(rig, clip, holdAt + split.RecoveryFraction * FollowOfRecovery, idle, RigPoseKind.Clean, family, caption + " follow")
            };
        }

        /// <summary>
        /// Bow rows show four phases of a single draw clip; columns beyond 3 and rigs without that
        /// clip give null.
        /// </summary>
        private static LabSample? Bow(ElvoLinRigAdapter rig, int column, string idle)
        {
            if (column > 3 || !rig.TryGetAttackSplit("attack_bow_draw", out var split)) return null;
            float draw = split.WindupFraction, hold = draw + split.StrikeFraction;
            return column switch
            {
                0 => Pose(rig, "attack_bow_draw", draw * .5f, idle, RigPoseKind.Clean, "bow", "draw"),
                1 => Pose(rig, "attack_bow_draw", draw, idle, RigPoseKind.DrawHold, "bow", "hold"),
                2 => Pose(rig, "attack_bow_draw", hold, idle, RigPoseKind.StrikeHold, "bow", "loose"),
                _ => Pose(rig, "attack_bow_draw", hold + split.RecoveryFraction * .5f, idle, RigPoseKind.Clean, "bow", "recover")
            };
        }

        /// <summary>
        /// Maps the clip to the family's variant, samples it at normalised time `u` with an
        /// optional lead-in, and checks the pose rules for `kind`. For attack clips it also derives
        /// the swing stage and progress. With windup 0.3, strike 0.2 and recovery 0.5, `u` = 0.4 is
        /// Impact at (0.4 − 0.3) / 0.2 = 0.5.
        /// </summary>
        private static LabSample? Pose(ElvoLinRigAdapter rig, string clip, float u, string? leadIn, RigPoseKind kind, string family, string caption, float recoil = 0)
        {
            clip = rig.ClipForFamily(clip, family);
            var frame = rig.Sample(clip, u, leadIn);
            if (frame is null) return null;
            string? broken = RigPoseInvariants.Check(kind, family, frame.Bones, rig.RestPose);
            SwingSample? swing = null;
            if (rig.TryGetAttackSplit(clip, out var split))
            {
                float end = split.WindupFraction + split.StrikeFraction;
                swing = u <= split.WindupFraction
                    ? new SwingSample(1, SwingStage.Windup, u / split.WindupFraction)
                    : u <= end ? new SwingSample(1, SwingStage.Impact, (u - split.WindupFraction) / split.StrikeFraction)
                    : new SwingSample(1, SwingStage.Recovery, (u - end) / split.RecoveryFraction);
            }
            return new(frame, broken, recoil, caption, clip, swing);
        }

        /// <summary>
        /// Compares names case-insensitively and uses the fallback when the rig lacks the preferred
        /// clip.
        /// </summary>
        private static string Pick(ElvoLinRigAdapter rig, ClipChoice choice) => rig.ClipNames.Contains(choice.Preferred, StringComparer.OrdinalIgnoreCase) ? choice.Preferred : choice.Fallback;

        private sealed record LabRow(string Label, RigKitSelection Selection, UnitRigLoadout Loadout, string Family);
        private sealed record LabSample(RigPoseFrame Frame, string? Broken, float Recoil, string Caption, string Clip, SwingSample? Swing);

        /// <summary>
        /// Fifteen columns: fourteen pose cells plus the trap-burst cell on idle pages, or five
        /// attack clips × three on attack pages.
        /// </summary>
        private const int Columns = 15;
        private const float LabelColumn = 150;
        private const float HeaderHeight = 56;
        private const float UnitRadius = 12;
        private const int RowsPerPage = 6;
        private const float FollowOfRecovery = .3f;
        private int _benchmarkFrames;
        /// <summary>
        /// The challenger kit comes first, with one row per player weapon; every other kit follows
        /// in name order, with one row per weapon type it has art for. The benchmark copy is taken
        /// before the "flat bones" row is added, so the benchmark never draws it.
        /// </summary>
        private void BuildRows()
        {
            if (_painter.Catalog is { } catalog)
            {
                var kits = catalog.Kits.OrderBy(entry => entry.Key.Equals("challenger", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase);
                foreach (var (key, kit) in kits)
                {
                    var selection = _painter.Select(null, key);
                    if (key.Equals("challenger", StringComparison.OrdinalIgnoreCase))
                        foreach (var (label, id) in PlayerWeapons) AddRow(key + " " + label, selection, UnitRigLoadout.Player(id));
                    else foreach (var type in WeaponTypesFor(kit, selection.Rig)) AddRow(key + " " + type.ToString().ToLowerInvariant(), selection, UnitRigLoadout.Agent(type));
                }
            }
            _benchmarkRows = _rows.ToArray();
            // Uses the painter's default rig with no kit, posed as a sword agent.
            _rows.Add(new("flat bones", new(_painter.DefaultRig, null), UnitRigLoadout.Agent(WeaponType.Sword), "sword"));
        }

        private void AddRow(string label, RigKitSelection selection, UnitRigLoadout loadout)
        {
            // The label shows the resolved animation family on a second line, with an empty family
            // shown as "unarmed".
            string resolved = _painter.AnimationFamily(selection, ref loadout);
            _rows.Add(new(label + "\n(" + (resolved.Length == 0 ? "unarmed" : resolved) + ")", selection, loadout, resolved));
        }

        public static IReadOnlyList<WeaponType> WeaponTypesFor(ModularRigKit kit, ElvoLinRigAdapter? rig)
        {
            // Weapon art names that do not map to a type are dropped, and duplicates collapse to
            // one entry.
            var types = kit.WeaponItems.Keys.Select(WeaponTypeForArt).OfType<WeaponType>().Distinct().ToList();
            if (types.Count == 0)
            {
                // Without weapon art, a rig with claw clips but no punch clips
                // fights with claws; every other rig punches.
                bool clawed = rig is not null && rig.ClipNames.Contains("attack_claw_1") && !rig.ClipNames.Contains("attack_punch_1");
                types.Add(clawed ? WeaponType.Dagger : WeaponType.Punch);
            }
            return types;
        }

        /// <summary>
        /// The match is case-insensitive; unknown names return null, which `OfType` then filters
        /// out.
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

        private static readonly (string Label, int Id)[] PlayerWeapons =
        {
            ("sword 1002", 1002), ("staff 2002", 2002), ("dagger 1006", 1006),
            ("bow 1042", 1042), ("fists", 0), ("greatsword 1031", 1031),
            ("axe 1041", 1041), ("mace 1007", 1007), ("spear 1040", 1040)
        };

        /// <summary>
        /// The ring turns red when the pose breaks a rule; otherwise it is translucent blue.
        /// </summary>
        private void DrawRing(Vector2f anchor, bool broken)
        {
            _ring.Radius = UnitRadius;
            _ring.Origin = new(UnitRadius, UnitRadius);
            _ring.Position = anchor;
            _ring.FillColor = Color.Transparent;
            _ring.OutlineThickness = 1;
            _ring.OutlineColor = broken ? new(255, 70, 70, 200) : new(96, 186, 255, 150);
            Engine.Target.Draw(_ring);
        }

        /// <summary>
        /// Draws each bone to its parent as cyan lines. Swing samples first go through
        /// `NaturalPose`, so the overlay uses the swing-adjusted pose. Recoil/7, clamped to 0–1,
        /// feeds an impact that stretches bones by at most ±2% and pushes them back by `Back` ×
        /// twice the radius.
        /// </summary>
        private void DrawStaticBones(ElvoLinRigAdapter rig, LabSample sample, Vector2f anchor, float facing, ModularRigKit? kit)
        {
            _painter.Flush();
            var frame = sample.Swing is null
                ? sample.Frame
                : NaturalPose.Apply(sample.Frame, rig.BoneIndices, default(CharacterPresentationState), _painter.Presentation, new ClipChoice(sample.Clip, sample.Clip), sample.Swing);
            float radius = UnitRadius * RigLabReviewOptions.Scale;
            float ppm = _painter.PixelsPerRigMetre(rig, kit, radius);
            var impact = CharacterMotion.Impact(Math.Clamp(sample.Recoil / 7f, 0f, 1f), _painter.ImpactStyle);
            (float, float) Place(RigPoseBone bone) => RigPartPlacement.Rotate(
                bone.WorldX * ppm * Math.Clamp(impact.Along, .98f, 1.02f) - impact.Back * radius * 2f,
                -bone.WorldY * ppm * Math.Clamp(impact.Across, .98f, 1.02f),
                facing);
            for (int i = 0; i < frame.Bones.Count && i < rig.ParentIndices.Count; i++)
            {
                int parent = rig.ParentIndices[i];
                // Root bones (negative parent) and parents outside the frame are skipped.
                if (parent < 0 || parent >= frame.Bones.Count) continue;
                var start = Place(frame.Bones[parent]);
                var end = Place(frame.Bones[i]);
                Engine.Target.Draw(new[]{new Vertex(anchor+new Vector2f(start.Item1,start.Item2),Color.Cyan),new Vertex(anchor+new Vector2f(end.Item1,end.Item2),Color.Cyan)},PrimitiveType.Lines);
            }
        }

        /// <summary>
        /// Subscribes only once, on the first `Loop` or `DrawGUI`, to the engine instance current
        /// at that point.
        /// </summary>
        private void AttachLifetime()
        {
            if (_attachedGame is not null) return;
            _attachedGame = Engine;
            _attachedGame.RoomChanged += LeaveRoom;
            _attachedGame.Closed += Dispose;
        }

        private void LeaveRoom(string room) => Dispose();

        /// <summary>
        /// Safe to call more than once; after the first call `Loop` and `DrawGUI` return at once.
        /// It unsubscribes from both events, releases the painter and shapes, and clears the cached
        /// samples, rows and review frames.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_attachedGame is { } game)
            {
                game.RoomChanged -= LeaveRoom;
                game.Closed -= Dispose;
                _attachedGame = null;
            }
            _painter.Dispose();
            _ring.Dispose();
            _box.Dispose();
            _samples.Clear();
            _rows.Clear();
            Array.Clear(_reviewFrames);
        }

        private void DrawFrame(float x, float y, float w, float h)
        {
            _box.Position = new(x, y);
            _box.Size = new(w, h);
            _box.FillColor = Color.Transparent;
            _box.OutlineThickness = 2;
            _box.OutlineColor = new(255, 70, 70, 220);
            Engine.Target.Draw(_box);
        }

        private void Text(TextLabel label, uint size, string value, float x, float y, Color color)
        {
            // The two shared labels are reused for every text draw, so size, value, colour and
            // position are reset on each call.
            UiText.Crisp(label, size, Engine.UiScale);
            label.Value = value;
            label.Color = color;
            label.Position = new(x, y);
            label.Draw();
        }
    }
}
