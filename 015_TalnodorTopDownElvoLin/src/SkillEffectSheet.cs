/*
 * Draws a paged reference sheet in which each row is one skill and each column is a moment around
 * its hit, from 0.35 s before to 2.2 s after. Build runs each row's effect recipes through a
 * fixed-step simulation into a separate EffectWorld per cell, and caches the cells until the page
 * or UI size changes. Draw then fills the background, writes the headings, and renders every
 * cached world with a one-metre tick, never advancing them, so each picture stays frozen. Report
 * summarises the latest build's cell, particle and drop counts.
 */
using System.Globalization;
using System.Numerics;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.Aldeto;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Each cell is a cast of one skill, frozen a set number of seconds after its front touched the
/// ground - so what you read is the skill's own wiring at that moment (its flourish, its lead,
/// its trail). The white tick is one metre.
/// </summary>
public sealed class SkillEffectSheet
{
    public const int RowsPerPage = 6;
    /// <summary>
    /// One column per entry. Negative values show stages scheduled before the hit, such as
    /// flourish, gather and lead.
    /// </summary>
    public static readonly float[] Times = { -0.35f, -0.10f, 0.04f, 0.15f, 0.35f, 0.70f, 1.20f, 2.20f };

    private static readonly (byte R, byte G, byte B) Fire = (255, 189, 77), Arcane = (158, 209, 255),
        Shadow = (209, 143, 255), Lightning = (245, 255, 255), Poison = (179, 255, 82), Plain = (224, 230, 235);

    /// <summary>
    /// Radius and Range are in metres. The order here fixes paging, with rows 0 to 5 on the first
    /// page of each rank.
    /// </summary>
    private static readonly Row[] Rows =
    {
        new("Explosion", 2001, Arcane, 5, 12),
        new("Fire Nova", 2006, Fire, 4, 10),
        new("Inferno", 2014, Fire, 6, 13),
        new("Bolt Strike", 2015, Lightning, 2.5f, 15),
        new("Poison Bomb", 2019, Poison, 4, 11),
        new("Supershock", 2025, Lightning, 5, 0),
        new("Taunt", 2010, Plain, 14.5f, 0),
        new("War Cry", 2037, Arcane, 6, 15),
        new("Wide Cleave", 2011, Plain, 2.5f, 3.5f),
        new("Laser", 2003, Arcane, 0, 14),
        new("Arc Beam", 2008, Lightning, 0, 16),
        new("Blink", 2018, Shadow, 0, 8),
        new("Talon Dive", 2023, Shadow, 4, 12),
        new("Aura", 2005, Plain, 0, 0),
        new("Guard Stance", 2012, Plain, 0, 0),
        new("Raise Skeletons", 2029, Shadow, 4.5f, 13),
        new("Arrow (trail)", 2002, Plain, 0, 23),
        new("One meteor", 2024, Fire, 1.5f, 16),
    };

    const float LabelWidth = 170;
    const float Top = 56;

    readonly EffectRenderer _renderer = new();
    readonly RectangleShape _box = new(new Vector2f(1, 1));
    readonly TextLabel _title, _label;
    readonly List<Cell> _cells = new();
    /// <summary>
    /// Cache key for _cells. A value of -1 forces a build on the first Draw.
    /// </summary>
    Vector2f _builtFor;
    int _builtPage = -1;
    public Color Background { get; set; } = new(62, 72, 76);
    public string Report { get; private set; } = "";

    public SkillEffectSheet(FontAsset titleFont, FontAsset labelFont)
    {
        _title = new TextLabel(titleFont, 18);
        _label = new TextLabel(labelFont, 11);
    }

    /// <summary>
    /// Ceiling division. With the 18 rows here this gives (18 + 5) / 6 = 3 pages.
    /// </summary>
    static int PagesPerRank => (Rows.Length + RowsPerPage - 1) / RowsPerPage;
    /// <summary>
    /// Every row page is shown twice, once at rank 1 and once at rank 4.
    /// </summary>
    public static int PageCount => PagesPerRank * 2;

    public void Draw(Game game, int page)
    {
        Vector2f size = game.UiSize;
        // Wraps any page index into range, including negative ones. For example, -1 with 6 pages
        // gives ((-1 % 6) + 6) % 6 = 5.
        page = ((page % PageCount) + PageCount) % PageCount;
        // Page 5 of 6 is past the 3 rank-1 pages, so it uses rank 4 with first = (5 % 3) * 6 = 12.
        int rank = page < PagesPerRank ? 1 : 4, first = (page % PagesPerRank) * RowsPerPage;
        if (_builtPage != page || _builtFor != size)
        {
            Build(size, first, rank, page);
        }

        _box.Position = new(0, 0);
        _box.Size = size;
        _box.FillColor = Background;
        _box.OutlineThickness = 0;
        game.Target.Draw(_box);
        Text(game, _title, 18, $"Skill effects  page {page + 1}/{PageCount}  rank {rank}  (seconds from the hit)", 16, 8, new Color(240, 236, 226));
        Text(game, _label, 11, "[PgUp/PgDn] page   [Esc] close   each cell is the skill's own recipes advanced to that moment; the white tick is one metre", 16, 32, new Color(200, 204, 198));
        // Must match the layout used in Build, because cells only store their top-left corner.
        float cellW = (size.X - LabelWidth) / Times.Length, cellH = (size.Y - Top) / RowsPerPage;
        for (int t = 0; t < Times.Length; t++)
        {
            Text(game, _label, 11, Times[t].ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " s", LabelWidth + t * cellW + 6, 40, new Color(200, 204, 198));
        }

        foreach (Cell cell in _cells)
        {
            // The row's name and note are drawn once per row, beside its first column.
            if (cell.Column == 0)
            {
                Text(game, _label, 12, cell.Label, 10, Top + cell.Row * cellH + 8, new Color(240, 236, 226));
                Text(game, _label, 10, cell.Note, 10, Top + cell.Row * cellH + 26, new Color(184, 190, 184));
            }

            _box.Position = new(cell.Left + 6, cell.Top + cellH - 8);
            // The tick is 32 * scale pixels long, the same pixels-per-metre that Simulate uses.
            _box.Size = new(32 * cell.Scale, 2);
            _box.FillColor = new(235, 235, 235, 150);
            game.Target.Draw(_box);
            // Prepare is called without Advance, so the world stays at the moment Build stopped
            // it.
            _renderer.Draw(game.Target, cell.World.Prepare());
        }
    }

    void Build(Vector2f size, int first, int rank, int page)
    {
        _cells.Clear();
        _builtFor = size;
        _builtPage = page;
        float cellW = (size.X - LabelWidth) / Times.Length, cellH = (size.Y - Top) / RowsPerPage;
        int particles = 0;
        long dropped = 0;
        // The last page of a rank can hold fewer than RowsPerPage rows.
        for (int r = 0; r < RowsPerPage && first + r < Rows.Length; r++)
        {
            Row row = Rows[first + r];
            SkillVisualFamily family = SkillVisualProfiles.Family(row.Skill);
            SkillEffectPlan plan = SkillEffectRecipes.Plan(row.Skill);
            // Cone-like families grow rightward from the front. The Arrow and One meteor rows are
            // chosen by their label prefix to take the trail and meteor paths in Simulate.
            bool cone = family is SkillVisualFamily.Cone or SkillVisualFamily.Sweep or SkillVisualFamily.Breath or SkillVisualFamily.Dive, beam = row.Label.StartsWith("Arrow", StringComparison.Ordinal), meteor = row.Label.StartsWith("One meteor", StringComparison.Ordinal);
            // The reach in metres is fitted into the cell and capped at 1.25. For example, a
            // centred row with radius 5 gives ahead = 6.25. With cellW 140 and cellH 120, fit =
            // 106 * 0.5 - 4 = 49, so scale = 49 / 200 = 0.245.
            float ahead = cone ? MathF.Max(row.Range, 2) : beam ? 10 : meteor ? 5 : MathF.Max(row.Radius * 1.25f, 2.2f), fit = cone || beam ? cellW - 30 : MathF.Min(cellW, cellH - 14) * 0.5f - 4, scale = MathF.Min(1.25f, fit / (ahead * 32));
            // The radius has a floor of 0.5 m, so zero-radius rows such as Aura still pass a
            // usable size to the recipes.
            SkillEffectCast cast = new(family, row.Skill, row.Theme, MathF.Max(row.Radius, 0.5f), row.Range, rank, 1);
            string note = string.Create(CultureInfo.InvariantCulture, $"{family}{(plan.Flourish ? " +flourish" : "")}{(plan.Charge ? " +gather" : "")}{(plan.LeadSeconds > 0 ? " +lead" : "")}{(plan.Sustain ? " (held)" : "")}\n{(row.Radius > 0 ? $"r {row.Radius:0.#} m  " : "")}{(cone ? $"range {row.Range:0.#} m  " : "")}x{scale:0.00}");
            for (int t = 0; t < Times.Length; t++)
            {
                float x = LabelWidth + t * cellW, y = Top + r * cellH;
                // Cones and the trail start near the cell's left edge so they have room to travel
                // right. Centred effects sit in the middle, and the meteor sits lower.
                Vector2 front = new(cone || beam ? x + 14 : x + cellW * 0.5f, y + cellH * (meteor ? 0.78f : 0.56f));
                // Each cell needs its own world because each is frozen at a different time.
                EffectWorld world = new(1200, 12);
                Simulate(world, cast, plan, front, scale, Times[t], beam, meteor);
                particles += world.ActiveParticles;
                dropped += world.Dropped;
                _cells.Add(new(r, t, x, y, scale, row.Label, note, world));
            }
        }

        Report = FormattableString.Invariant($"EFFECTLAB page={page} rank={rank} cells={_cells.Count} particles={particles} dropped={dropped}");
    }

    static void Simulate(EffectWorld world, SkillEffectCast cast, SkillEffectPlan plan, Vector2 origin, float scale, float until, bool trail, bool meteor)
    {
        // Screen pixels per metre at this cell's scale.
        float pixels = 32 * scale;
        // Each entry fires once, at the first step whose time has reached its Start.
        List<(float Start, IReadOnlyList<SkillEffectPlay> Plays, uint Seed)> schedule = new();
        if (meteor)
        {
            // The meteor starts 0.5 s early and replaces the skill's usual stages.
            schedule.Add((-0.5f, SkillEffectRecipes.Meteor(cast.Theme, cast.RadiusMetres, cast.Rank, 1), 5));
        }
        else if (!trail)
        {
            if (plan.Flourish)
            {
                schedule.Add((-0.6f, SkillEffectRecipes.Flourish(ref cast), 7));
            }

            if (plan.Charge)
            {
                schedule.Add((-0.6f, SkillEffectRecipes.Charge(ref cast), 13));
            }

            if (plan.LeadSeconds > 0)
            {
                schedule.Add((-plan.LeadSeconds, SkillEffectRecipes.Lead(ref cast), 29));
            }

            // Impact always runs at time zero for non-trail, non-meteor rows. Sustain, when
            // present, starts with it.
            schedule.Add((0, SkillEffectRecipes.Impact(ref cast), 97));
            if (plan.Sustain)
            {
                schedule.Add((0, SkillEffectRecipes.Sustain(ref cast), 61));
            }
        }

        EffectHandle held = default;
        // Fixed 120 Hz steps from -0.7 s, which is before the earliest fixed Start of -0.6. A cell
        // at 2.2 s takes about 348 steps.
        for (float time = -0.7f; time < until; time += 1f / 120)
        {
            // The loop walks backwards so RemoveAt does not skip entries. Entries that share a
            // step play in reverse order of addition.
            for (int i = schedule.Count - 1; i >= 0; i--)
            {
                if (schedule[i].Start <= time)
                {
                    foreach (SkillEffectPlay play in schedule[i].Plays)
                    {
                        // AheadMetres shifts each play rightward along the cast direction.
                        Vector2 at = origin + new Vector2(play.AheadMetres * pixels, 0);
                        world.Play(play.Effect, schedule[i].Seed, new(at, 0, scale), 1);
                    }

                    schedule.RemoveAt(i);
                }
            }

            if (trail)
            {
                // The trail is created once, at the first step at or after the hit.
                if (time >= 0 && held.IsNone)
                {
                    held = world.Play(SkillEffectRecipes.Trail(cast.Theme, cast.Rank, 1), 41, new(origin, 0, scale), 1);
                }

                if (!held.IsNone)
                {
                    // The trail moves at 10.7 m/s. At 2.2 s it has covered about 23.5 m, just past
                    // the Arrow row's 23 m range.
                    world.Move(held, new(origin + new Vector2(time * 10.7f * pixels, 0), 0, scale));
                }
            }

            world.Advance(1f / 120);
        }
    }

    static void Text(Game game, TextLabel label, uint size, string value, float x, float y, Color color)
    {
        // The two labels are shared by every text call, so size, value, colour and position are
        // set again before each draw.
        UiText.Crisp(label, size, game.UiScale);
        label.Value = value;
        label.Color = color;
        label.Position = new(x, y);
        label.Draw();
    }

    sealed record Row(string Label, int Skill, (byte R, byte G, byte B) Theme, float Radius, float Range);

    sealed record Cell(int Row, int Column, float Left, float Top, float Scale, string Label, string Note, EffectWorld World);
}
