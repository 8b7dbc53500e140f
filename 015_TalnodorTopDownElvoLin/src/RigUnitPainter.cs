/*
 * Draws units from ElvoLin rig poses with SFML, as atlas sprite pieces when a presentation kit
 * resolves or as flat bone segments otherwise. The constructor loads the rig adapters and either
 * an asset pack or an on-disk catalog. BeginFrame must run first each frame: it sets the render
 * target and cull view, resets the counters and reloads changed content. Pose advances per-actor
 * presentation state and produces a frame, and Paint then draws it using the same per-actor record
 * in _naturalActors. Flat bones accumulate in a batch that Flush draws, and Forget or Dispose drop
 * per-actor state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElvoLin.Core.Math;
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

using Numerics = System.Numerics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Paints ElvoLin rigs for units.
///
/// The model is authored in metres with +Y up and +X toward the character's
/// right. The game uses SFML's screen coordinates.
/// </summary>
public sealed partial class RigUnitPainter : IDisposable
{
    public ImpactStyle ImpactStyle
    {
        get => Presentation.Impact;
        // Builds a copy of the profile with only Impact changed and assigns the copy, so other
        // profile settings carry over unchanged.
        set => Presentation = Presentation with { Impact = value };
    }

    public CharacterPresentationProfile Presentation { get; set; } = new();

    /// <summary>Debug overlay only. Normal actor rendering keeps transparent joints invisible.</summary>
    public bool DrawDiagnosticBones { get; set; }

    /// <summary>
    /// Flat bone width as a share of the unit radius, with a floor of 1 pixel: a 10 px radius gives
    /// 2.8 px bones.
    /// </summary>
    const float BoneThicknessOfRadius = 0.28f;
    /// <summary>
    /// Used by PixelsPerRigMetre only when neither the kit nor the catalog gives a body span.
    /// </summary>
    const float LegacyRestSpanOfDiameter = 2.0f;

    readonly ElvoLinSpriteRig _bones;
    Sprite? _atlas;
    RenderTarget? _target;
    FloatRect _cullView;
    bool _batchOpen;
    /// <summary>
    /// Keyed by the definition name without regard to case; Select resolves a kit's Rig name here.
    /// </summary>
    readonly Dictionary<string, ElvoLinRigAdapter> _rigs = new(StringComparer.OrdinalIgnoreCase);
    readonly ArrowPainter _arrows = new();
    /// <summary>
    /// Pieces read by DrawConnectedOutline and MeasurePaintedContacts for the figure being painted.
    /// </summary>
    readonly List<PlacedPiece> _placed = new();
    public GripTally Grips { get; } = new();
    /// <summary>
    /// DrawPaintedRegion writes three vertices per fan triangle, so a region fits only if it has at
    /// most 34 points, which is 32 triangles or 96 vertices.
    /// </summary>
    readonly Vertex[] _fingerVertices = new Vertex[96];
    /// <summary>
    /// DrawBowBody fills exactly 32 slices times 4 corners, which is 128 vertices.
    /// </summary>
    readonly Vertex[] _bowVertices = new Vertex[128];
    readonly Dictionary<string, Sprite> _atlasPages = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-actor presentation state shared by Pose, Paint and ObserveTurn, keyed by actor id.
    /// </summary>
    readonly Dictionary<int, NaturalActor> _naturalActors = new();
    readonly PaintedPoseTrace _poseTrace = new();
    readonly HashSet<string> _attachmentWarnings = new();
    Transform _bodyTransform = Transform.Identity;
    SkinComposite? _skinComposite;
    /// <summary>
    /// DrawConnectedOutline doubles this buffer when a page's outline quads do not fit.
    /// </summary>
    Vertex[] _outlineVertices = new Vertex[1024];
    long _poseSequence;
    /// <summary>
    /// Textures and sprites created by ReloadContent; they are disposed in reverse order, so each
    /// sprite goes before the texture it uses.
    /// </summary>
    readonly List<IDisposable> _ownedAssets = new();
    readonly IAssetResolver? _assets;
    /// <summary>
    /// Revision of the asset pack that loaded last; ReloadContent skips work while it matches.
    /// </summary>
    string? _assetRevision;
    /// <summary>
    /// Revision that failed in BeginFrame; it is not retried until the pack reports another
    /// revision.
    /// </summary>
    string? _failedRevision;
    public string? ContentFailure { get; private set; }

    public RenderedArrowRelease? LastArrowRelease { get; private set; }
    public RenderedWeaponTip? LastWeaponTip { get; private set; }

    public RigUnitPainter(IReadOnlyList<RigDefinition> rigs, string? rigOverridePath = null,
        string? contentRoot = null, float pixelsPerMetre = 32, IAssetResolver? assets = null)
    {
        _bones = new ElvoLinSpriteRig(pixelsPerMetre);
        contentRoot ??= AppContext.BaseDirectory;
        _assets = assets ?? global::Talnodor.TopDown.Content.BundledContent.OpenOptional(contentRoot);
        string rigFolder = Path.Combine(contentRoot, "content", "rigs");
        // Only the first definition may be redirected to rigOverridePath; the contract file always
        // comes from the rig folder.
        for (int i = 0; i < rigs.Count; i++)
        {
            var definition = rigs[i];
            var rig = ElvoLinRigAdapter.TryLoad(
                i == 0 && rigOverridePath != null ? rigOverridePath
                    : Path.Combine(rigFolder, definition.ProjectFile),
                Path.Combine(rigFolder, definition.ContractFile), definition.ContractId);
            // A rig that fails to load is left out, and DefaultRig becomes the first one that did
            // load.
            if (rig == null) continue;
            _rigs[definition.Name] = rig;
            DefaultRig ??= rig;
        }
        Items = new AldetoItemArtResolver(
            Path.Combine(contentRoot, "GameData", "Phase1"));
        // With an asset pack, ReloadContent supplies the catalog and atlas, and its
        // InvalidDataException leaves the constructor unhandled.
        if (_assets != null) { ReloadContent(); return; }
        string rigCatalogFolder = Path.Combine(contentRoot, Assets.Root, Assets.DataFolderName);
        string jsonPath = Path.Combine(rigCatalogFolder, "rig-presentation.json");
        // Falls back to the older catalog file name when rig-presentation.json is absent.
        if (!File.Exists(jsonPath)) jsonPath = Path.Combine(rigCatalogFolder, "rig-sprite-kits.json");
        var catalog = ModularRigCatalog.TryLoad(jsonPath);
        // Without a catalog, Catalog stays null, so Select returns no kit and Paint draws flat
        // bones.
        if (catalog == null) return;
        string atlasPath = Path.Combine(contentRoot, Assets.Root, Assets.ImagesFolderName, catalog.Atlas);
        // Returning here also leaves Catalog null, because it is only assigned after every atlas
        // page has loaded.
        if (!File.Exists(atlasPath))
        {
            FrameworkDiagnostics.Warn("Modular rig atlas '" + atlasPath + "' is missing; using flat bones.");
            return;
        }
        _atlas = Global.GetSprite(catalog.Atlas);
        _atlas.Texture.Smooth = true;
        foreach (var (page, authored) in catalog.AtlasPages)
        {
            var sprite = Global.GetSprite(authored.File);
            sprite.Texture.Smooth = true;
            sprite.Texture.GenerateMipmap();
            // Dictionary.Add throws on a duplicate page name.
            _atlasPages.Add(page, sprite);
        }
        Catalog = catalog;
    }

    /// <summary>
    /// Loads the catalog and every atlas page from the asset pack, then swaps them in only after
    /// all of them loaded. On any failure the partly built textures are disposed and the exception
    /// is rethrown, so the previous catalog and atlas stay in use.
    /// </summary>
    void ReloadContent()
    {
        if (_assets == null || _assetRevision == _assets.Revision) return;
        if (!_assets.TryResolve("rig-presentation", out var document))
            throw new InvalidDataException("The asset pack has no rig-presentation catalog.");
        var next = ModularRigCatalog.Parse(System.Text.Encoding.UTF8.GetString(document.Data.Span));
        var replacements = new List<IDisposable>();
        // Each texture and its sprite go into replacements as soon as they exist, so the catch
        // below can dispose of them if a later step fails.
        Sprite Load(string path)
        {
            if (!_assets.TryResolve(path, out var bytes))
                throw new InvalidDataException("Missing atlas asset " + path + ".");
            using var stream = bytes.OpenRead();
            var texture = new Texture(stream) { Smooth = true };
            replacements.Add(texture);
            // Mipmaps are generated after the texture is recorded, so a failure here still
            // disposes it.
            texture.GenerateMipmap();
            var sprite = new Sprite(texture);
            replacements.Add(sprite);
            return sprite;
        }
        var pages = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        try
        {
            var atlas = Load(next.Atlas);
            foreach (var (name, page) in next.AtlasPages)
                pages.Add(name, page.File == next.Atlas ? atlas : Load(page.File));
            // Old assets are disposed only now, when every replacement has loaded, and in reverse
            // creation order.
            foreach (var owned in _ownedAssets.AsEnumerable().Reverse()) owned.Dispose();
            _ownedAssets.Clear();
            _ownedAssets.AddRange(replacements);
            _atlas = atlas;
            _atlasPages.Clear();
            foreach (var page in pages) _atlasPages.Add(page.Key, page.Value);
            Catalog = next;
            _assetRevision = _assets.Revision;
        }
        catch { foreach (var owned in replacements.AsEnumerable().Reverse()) owned.Dispose(); throw; }
    }

    public void Dispose()
    {
        _poseTrace.Dispose();
        _skinComposite?.Dispose();
        // Forget removes entries, so the keys are copied first to avoid changing the dictionary
        // while enumerating it.
        foreach (int actorId in _naturalActors.Keys.ToArray()) Forget(actorId);
        foreach (var owned in _ownedAssets.AsEnumerable().Reverse()) owned.Dispose();
        _ownedAssets.Clear();
    }

    public ElvoLinRigAdapter? DefaultRig { get; }
    public ModularRigCatalog? Catalog { get; private set; }
    public AldetoItemArtResolver Items { get; }
    public IEnumerable<ElvoLinRigAdapter> Rigs => _rigs.Values;
    public int AttachmentErrors { get; private set; }
    public RigPoseFrame? LastPaintedPose { get; private set; }
    // Weapon-to-hand coordinate deltas and wrist angle over frames whose pose
    // had an authored clip, solved attachment and weapon. Buckling a weapon
    // into the palm, spinning it away, or screwing the wrist around shows up
    // here instead of only in a screenshot.
    public float MaxGripErrorPixels { get; private set; }
    public float MaxGripWristDegrees { get; private set; }
    public float MaxFingerContactGapPixels { get; private set; }
    public int PaintedContactSamples { get; private set; }
    public int GuardIntersections { get; private set; }
    public float MaxHairRootErrorPixels { get; private set; }
    public int Posed { get; private set; }
    public int Pieces { get; private set; }
    public int Vertices { get; private set; }
    public int BatchRuns { get; private set; }

    public bool IsVisible(Vector2f screen, float radiusPixels)
        => DefaultRig != null && _bones.IsActorVisible(screen, radiusPixels * (Catalog?.CullRadiusOfRadius ?? 2.5f));

    public RigKitSelection Select(int? creatureTemplateId, string? fixedKit)
    {
        var kit = Catalog?.FindKit(creatureTemplateId, fixedKit);
        // An unknown kit or rig name falls back to DefaultRig, and the kit is still returned so
        // its art can be used.
        return new RigKitSelection(kit != null && _rigs.TryGetValue(kit.Rig, out var rig) ? rig : DefaultRig, kit);
    }

    public string? AnimationFamily(RigKitSelection selection, in UnitRigLoadout loadout)
    {
        var catalog = Catalog;
        if (loadout.IsPlayer)
        {
            // An unarmed player, with template 0, takes the animation of the first starter item in
            // the weapon slot that parses as a family.
            if (loadout.WeaponTemplateId == 0 && selection.Kit is { } starterKit && catalog != null)
                foreach (string item in starterKit.DefaultItems)
                    if (catalog.Items.TryGetValue(item, out var authored) && authored.ItemSlot == "weapon" &&
                        WeaponFamily.Parse(authored.Animation) is { } authoredFamily)
                        return authoredFamily;
            // When the resolver yields null, any positive weapon template counts as "sword" and
            // template 0 gives the empty string.
            return Items?.WeaponFamilyOf(loadout.WeaponTemplateId, catalog) ?? (loadout.WeaponTemplateId > 0 ? "sword" : "");
        }
        // Non-player units prefer the animation authored on the kit's agent weapon art, then the
        // family of the weapon type.
        if (catalog is { } && selection.Kit is { } kit &&
            WeaponFamily.Parse(AldetoItemArtResolver.AgentWeapon(catalog, kit, loadout.AgentWeaponType)?.Animation) is { } family)
            return family;
        return WeaponFamily.Of(loadout.AgentWeaponType);
    }

    /// <summary>
    /// Advances the actor's presentation state, samples the preferred clip or else the fallback,
    /// and layers natural motion, body twist and the transition from the previous frame on top.
    /// Paint-only calls (update false) return the cached frame once one exists. Returns null when
    /// both clips fail, and the previous frame stays cached.
    /// </summary>
    public RigPoseFrame? Pose(RigKitSelection selection, int actorId, ClipChoice clip, SwingSample? swing, float deltaSeconds, bool update)
    {
        var rig = selection.Rig;
        if (rig is null) return null;
        // Passing update:false through ElvoLinRigAdapter.TryPose would advance
        // the generated actor clock again. Paint-only calls instead reuse this
        // painter's owned natural overlay from the last presentation step.
        if (!_naturalActors.TryGetValue(actorId, out var natural))
            _naturalActors[actorId] = natural = new NaturalActor();
        // A switch to a different rig clears the actor from both rigs and starts fresh state. The
        // seed is the absolute fractional part of id times 0.618034: id 3 gives 1.854102, so the
        // seed is 0.854102.
        if (!ReferenceEquals(natural.Rig, rig))
        {
            natural.Rig?.Forget(actorId);
            rig.Forget(actorId);
            _naturalActors[actorId] = natural = new NaturalActor { Rig = rig, State = { Seed = MathF.Abs(actorId * 0.618034f % 1) } };
        }
        // The evaluation clock accumulates finite, non-negative deltas. After one bad delta or an
        // overflow it becomes null and stays null, because null fails the pattern.
        natural.EvaluationSeconds = natural.EvaluationSeconds is double finite &&
            float.IsFinite(deltaSeconds) && deltaSeconds >= 0 && double.IsFinite(finite + deltaSeconds)
                ? finite + deltaSeconds : null;
        // A swing, any skill_ clip or a guard clip counts as motor action for the natural state.
        bool motor = swing != null || clip.Preferred.StartsWith("skill_", StringComparison.Ordinal) ||
            clip.Preferred.Contains("guard", StringComparison.Ordinal);
        // The natural state steps even on paint-only calls, before the cached frame is returned.
        natural.State.Step(deltaSeconds, clip.GroundSpeed, motor, Presentation);
        if (!update && natural.Frame != null) return natural.Frame;
        var authored = rig.TryPose(actorId, new RigPlaybackRequest(clip.Preferred, swing, clip.GroundSpeed), deltaSeconds)
            ?? rig.TryPose(actorId, new RigPlaybackRequest(clip.Fallback, swing, clip.GroundSpeed), deltaSeconds);
        if (authored != null)
        {
            // Every new frame gets a painter-wide increasing sequence number, which ObserveTurn
            // uses to process each frame once.
            authored = NaturalPose.Apply(authored, rig.BoneIndices, natural.State, Presentation, clip, swing)
                with { ActorId = actorId, FrameSequence = ++_poseSequence, DeltaSeconds = deltaSeconds,
                    EvaluationSeconds = natural.EvaluationSeconds };
            if (Presentation.Motion.Enabled && BodyMotion.Applies(rig.BoneIndices))
            {
                // The body twist is eased toward the authored twist, and the pose is turned by the
                // shortfall: a target of 30 degrees with 20 realized turns the pose by -10.
                float target = authored.BodyTwistDegrees;
                float realized = BodyMotion.Step(ref natural.Twist, target, deltaSeconds, Presentation.Motion);
                authored = BodyMotion.Turn(authored, rig.BoneIndices, realized - target);
            }
            authored = natural.Transition.Apply(authored, natural.Frame, rig.ParentIndices,
                clip.Preferred, swing, motor, deltaSeconds);
            natural.Frame = authored;
            Posed++;
        }
        return authored;
    }

    /// <summary>
    /// Draws one posed figure: first all kit pieces, then kit pieces on the actor's last accepted
    /// geometry, then flat bones. Returns false when no rig is selected, BeginFrame has not set a
    /// target, or a kit paint fails without the diagnostic overlay.
    /// </summary>
    public bool Paint(RigKitSelection selection, RigPoseFrame frame, in RigPaint paint)
    {
        // Cleared first so a failed paint never leaves the previous figure's release, tip or pose
        // in place.
        LastPaintedPose = null;
        LastArrowRelease = null;
        LastWeaponTip = null;
        var rig = selection.Rig;
        if (rig is null || _target is null) return false;
        int? painterActorId = frame.ActorId;
        // A frame that did not come from Pose has no actor id, so a direct swing is applied here
        // with default state, the same clip as preferred and fallback, and NaN ground speed.
        if (!painterActorId.HasValue)
        {
            SwingSample? directSwing = paint.Swing;
            if (directSwing != null)
                frame = NaturalPose.Apply(frame, rig.BoneIndices, default, Presentation,
                    new ClipChoice(paint.Clip, paint.Clip, null, float.NaN), directSwing);
        }
        // Read again because the frame may have been replaced above.
        painterActorId = frame.ActorId;
        if (painterActorId is { } actorId && _naturalActors.TryGetValue(actorId, out var natural))
        {
            if (natural.PaintedLoadout != paint.Loadout)
            {
                // Changed grip work begins with a clean left-hand solve.
                natural.LeftBend.Reset();
                natural.RightBend.Reset();
                natural.Painted = null;
            }
            // A newly loosed shot forgives the admissible hold right away, even
            // while the simulated actor is only painted on later screen frames.
            if (paint.Recoil > natural.LastRecoil + 0.001f)
            {
                natural.State.QuietSeconds = 0; natural.State.Relaxed = 0;
            }
            natural.LastRecoil = paint.Recoil;
            ObserveTurn(natural, frame, paint.FacingDegrees);
        }
        float ppm = PixelsPerRigMetre(rig, selection.Kit, paint.RadiusPixels);
        // The true pass draws this frame's own geometry. The false pass below reuses the actor's
        // last Painted frame when the loadout is unchanged, or else this frame.
        if (TryPaintPieces(rig, selection.Kit, frame, in paint, ppm, true))
            return true;
        // A toon kit whose attachment or artwork keys do not resolve today must
        // not drop to spheres. Once the actor has accepted shared geometry, keep
        // the loadout identity and borrow only that shared shape.
        if (selection.Kit != null && Catalog != null)
        {
            var shared = frame.ActorId is { } paintedActor && _naturalActors.TryGetValue(paintedActor, out var painted) &&
                painted.PaintedLoadout == paint.Loadout && painted.Painted != null ? painted.Painted : frame;
            if (TryPaintPieces(rig, selection.Kit, shared, in paint, ppm, false))
                return true;
        }
        // A figure with no kit (no presentation catalog, or the flat-bones selection) is drawn as flat
        // bones. Without the debug overlay a failed kit paint draws nothing, and the caller sees false.
        if (!DrawDiagnosticBones && selection.Kit != null) return false;

        EnsureBatch();
        _bones.PixelsPerMetre = ppm;
        float thickness = MathF.Max(paint.RadiusPixels * BoneThicknessOfRadius, 1f);
        var tint = WithAlpha(paint.Color, paint.Alpha);
        var bones = frame.Bones;
        var parents = rig.ParentIndices;
        // Walks child bones and draws a segment from each parent; roots with a negative parent and
        // out-of-range parents are skipped, and the shorter list bounds the loop.
        for (int i = 0; i < bones.Count && i < parents.Count; i++)
        {
            int parent = parents[i];
            if (parent < 0 || parent >= bones.Count) continue;
            var start = bones[parent];
            var end = bones[i];
            _bones.AddBoneSegment(paint.Screen,
                start.WorldX, start.WorldY, end.WorldX, end.WorldY,
                thickness, tint, paint.FacingDegrees);
        }
        return true;
    }

    /// <summary>
    /// Updates the actor's turn rate and drag yaw once per pose frame, using the painted facing and
    /// the frame's elapsed time. The first observation seeds the drag with facing minus body twist
    /// and a zero rate. A zero elapsed time keeps the previous values but still records the facing.
    /// </summary>
    void ObserveTurn(NaturalActor actor, RigPoseFrame frame, float facingDegrees)
    {
        if (!float.IsFinite(facingDegrees) || frame.FrameSequence == actor.PaintedSequence) return;
        actor.PaintedSequence = frame.FrameSequence;
        float drag = facingDegrees - frame.BodyTwistDegrees;
        // Elapsed time is clamped to 0..0.25 s, so a long stall cannot yield a tiny rate or a huge
        // easing step.
        float elapsed = float.IsFinite(frame.DeltaSeconds) ? Math.Clamp(frame.DeltaSeconds, 0, .25f) : 0;
        if (!actor.HasPaintedFacing || elapsed <= .0001f)
        {
            actor.DragYaw = actor.HasPaintedFacing ? actor.DragYaw : drag;
            actor.State.TurnRate = actor.HasPaintedFacing ? actor.State.TurnRate : 0;
        }
        else
        {
            // The raw rate is capped at ±1500 degrees per second and eased with a 0.06 s time
            // constant: at 0.016 s the rate moves 1-e^-0.267, about 23%, toward the raw value.
            float rawRate = Math.Clamp(FacingSmoother.DeltaDegrees(actor.PaintedFacing, facingDegrees) / elapsed, -1500, 1500);
            actor.State.TurnRate += (rawRate - actor.State.TurnRate) * (1 - MathF.Exp(-elapsed / .06f));
            float lag = Math.Max(.01f, Presentation.Motion.DragSeconds);
            // Drag eases toward facing minus twist with a time constant of DragSeconds (at least
            // 0.01 s), taking the short way around the circle, and is then wrapped.
            actor.DragYaw = FacingSmoother.Wrap(actor.DragYaw + FacingSmoother.DeltaDegrees(actor.DragYaw, drag) * (1 - MathF.Exp(-elapsed / lag)));
        }
        actor.PaintedFacing = facingDegrees;
        actor.HasPaintedFacing = true;
    }

    /// <summary>
    /// Starts a frame: figures are drawn to <paramref name="target"/>, culled against <paramref name="view"/>,
    /// and the draw counters restart.
    /// </summary>
    public void BeginFrame(RenderTarget target, FloatRect view)
    {
        _target = target;
        _cullView = view;
        _bones.Begin(view);
        _batchOpen = false;
        // Counters describe only this frame's draws.
        Posed = Pieces = Vertices = BatchRuns = 0;
        // A changed asset pack is picked up here. A revision that failed to load is reported once and
        // not retried until the pack changes again; the last good catalog stays in use.
        if (_assets is null || _assets.Revision == _failedRevision) return;
        try
        {
            ReloadContent();
            ContentFailure = null;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            _failedRevision = _assets.Revision;
            ContentFailure = exception.Message;
            FrameworkDiagnostics.Warn("Rig presentation content failed to load: " + exception.Message);
        }
    }

    public void Flush()
    {
        // Draws the queued flat bones. A batch run is counted only when it held bones, and closing
        // the batch makes the next flat paint begin a new one.
        if (!_batchOpen || _target is null) return;
        int pending = _bones.BoneCount;
        _bones.Draw(_target);
        if (pending > 0)
        {
            BatchRuns++;
            Pieces += pending;
            Vertices += _bones.LastDrawnVertexCount;
        }
        _batchOpen = false;
    }

    public void Forget(int actorId)
    {
        _naturalActors.Remove(actorId);
        foreach (var rig in _rigs.Values)
            rig.Forget(actorId);
    }

    /// <summary>
    /// Scales rig metres to pixels so the authored body span fills a share of the unit diameter,
    /// with a kit span taking precedence over the catalog span. For radius 16, span-of-diameter 1,
    /// 1.6 m and scale 1 this gives 32/1.6 = 20. The legacy path for radius 16 and a 1 m rest span
    /// gives 64.
    /// </summary>
    public float PixelsPerRigMetre(ElvoLinRigAdapter rig, ModularRigKit? kit, float radiusPixels)
    {
        if ((kit?.BodySpanMetres ?? Catalog?.BodySpanMetres) is float metres)
            return radiusPixels * 2 * (Catalog?.BodySpanOfDiameter ?? 1) / metres * (kit?.Scale ?? 1);
        return radiusPixels * 2 * LegacyRestSpanOfDiameter / rig.RestSpanMetres * (kit?.Scale ?? 1);
    }

    void DrawSilhouette(in PlacedPiece piece, int outlinePixels, Color color)
    {
        // The outline texture is larger by outlinePixels on every side, so the origin shifts by
        // the same amount to stay centred on the piece.
        if (!Presentation.DrawContours || outlinePixels <= 0 || !piece.Part.HasOutline) return;
        DrawQuad(piece.Part.OutlineSource(outlinePixels),
            new Vector2f(piece.Part.OriginX + outlinePixels, piece.Part.OriginY + outlinePixels),
            piece.Position, piece.Place.ScaleX, piece.Place.ScaleY, piece.Rotation, color,
            piece.Part.AtlasPage);
    }

    /// <summary>
    /// Draws an outline behind the figure by repeating each non-held piece four times, shifted by
    /// width right, left, down and up, tinted black at 72% of alpha (255 gives 183). There is one
    /// draw call per atlas page, and only pieces whose page key matches are included.
    /// </summary>
    void DrawConnectedOutline(float width, byte alpha)
    {
        if (!Presentation.DrawContours || width <= 0) return;
        foreach (var page in _atlasPages)
        {
            int count = 0;
            foreach (var piece in _placed)
            {
                if (piece.Held || piece.Part.AtlasPage != page.Key) continue;
                // Each piece adds 16 vertices (four offset quads), so the buffer doubles before it
                // could overflow.
                if (count + 16 > _outlineVertices.Length)
                    Array.Resize(ref _outlineVertices, _outlineVertices.Length * 2);
                float radians = piece.Rotation * MathF.PI / 180;
                float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
                var source = piece.Part.Source;
                var color = new Color(0, 0, 0, (byte)(alpha * .72f));
                for (int corner = 0; corner < 4; corner++)
                {
                    float dx = corner == 0 ? width : corner == 1 ? -width : 0;
                    float dy = corner == 2 ? width : corner == 3 ? -width : 0;
                    Corner(0, 0); Corner(source.Width, 0);
                    Corner(source.Width, source.Height);
                    Corner(0, source.Height);
                    void Corner(float x, float y)
                    {
                        float localX = (x - piece.Part.OriginX) * piece.Place.ScaleX;
                        float localY = (y - piece.Part.OriginY) * piece.Place.ScaleY;
                        _outlineVertices[count++] = new Vertex(
                            new Vector2f(piece.Position.X + localX * cos - localY * sin + dx,
                                piece.Position.Y + localX * sin + localY * cos + dy), color,
                            new Vector2f(source.Left + x, source.Top + y));
                    }
                }
            }
            if (count == 0) continue;
            _target!.Draw(_outlineVertices, 0, (uint)count, PrimitiveType.Quads,
                new RenderStates(_bodyTransform) { Texture = page.Value.Texture });
            // Each outline quad counts as one piece.
            Pieces += count / 4;
            Vertices += count;
        }
    }

    /// <summary>
    /// Configures the shared sprite of the piece's page; the result stays valid only until the next
    /// piece on the same page is configured.
    /// </summary>
    Sprite ConfigureSprite(in PlacedPiece piece)
    {
        var sprite = piece.Part.AtlasPage is { } page ? _atlasPages[page] : _atlas!;
        sprite.TextureRect = piece.Part.Source;
        sprite.Origin = new Vector2f(piece.Part.OriginX, piece.Part.OriginY);
        sprite.Position = piece.Position;
        sprite.Scale = new Vector2f(piece.Place.ScaleX, piece.Place.ScaleY);
        sprite.Rotation = piece.Rotation;
        sprite.Color = piece.Tint;
        return sprite;
    }

    /// <summary>
    /// Records, for each closed hand with a fingers region, the gap between its fingers and the
    /// handle of the weapon it holds, and counts grasp points that fall inside that weapon's guard.
    /// A hand slot not ending in "left" pairs with weapon-right. A left hand pairs with the main
    /// slot when both hands hold one weapon, otherwise with weapon-left.
    /// </summary>
    void MeasurePaintedContacts(bool twoHands, string? mainSlot)
    {
        Span<Numerics.Vector2> fingers = stackalloc Numerics.Vector2[64];
        Span<Numerics.Vector2> handle = stackalloc Numerics.Vector2[64];
        Span<Numerics.Vector2> guard = stackalloc Numerics.Vector2[64];
        foreach (var piece in _placed)
        {
            // Refuse to infer "hand" geometry for a whole 32x32 placeholder
            // tile. An old request must remain non-blocking rather than falsely
            // passing, and placeholder artwork is not a production finger mask.
            if (piece.Part.HandPose != "closed" ||
                !piece.Part.Regions.TryGetValue("fingers", out var localFingers)) continue;
            string wanted = !piece.Slot.EndsWith("left", StringComparison.Ordinal) ? "weapon-right" :
                twoHands ? mainSlot ?? "weapon-right" : "weapon-left";
            foreach (var weapon in _placed)
            {
                if (weapon.Slot != wanted || !weapon.Part.Regions.TryGetValue("handle", out var localHandle)) continue;
                for (int i = 0; i < localFingers.Length; i++)
                    fingers[i] = PaintedContact.Transform(localFingers[i], piece.Part, piece.Place);
                for (int i = 0; i < localHandle.Length; i++)
                    handle[i] = PaintedContact.Transform(localHandle[i], weapon.Part, weapon.Place);
                // The gap is the largest seen this painter's lifetime, and each measured pair adds
                // one sample.
                float gap = PaintedContact.Distance(fingers[..localFingers.Length], handle[..localHandle.Length]);
                MaxFingerContactGapPixels = Math.Max(MaxFingerContactGapPixels, gap);
                PaintedContactSamples++;
                if (weapon.Part.Regions.TryGetValue("guard", out var localGuard) &&
                    piece.Part.Landmarks.TryGetValue("grasp", out var localGrasp))
                {
                    for (int i = 0; i < localGuard.Length; i++)
                        guard[i] = PaintedContact.Transform(localGuard[i], weapon.Part, weapon.Place);
                    if (PaintedContact.Contains(guard[..localGuard.Length],
                        PaintedContact.Transform(localGrasp, piece.Part, piece.Place)))
                        GuardIntersections++;
                }
                // Only the first matching weapon in the wanted slot is measured for a hand.
                break;
            }
        }
    }

    /// <summary>
    /// Draws a named polygon region of a piece as a triangle fan from its first point: n points
    /// give n-2 triangles, so 5 points give 9 vertices. Fewer than 3 points draw nothing.
    /// </summary>
    void DrawPaintedRegion(in PlacedPiece piece, string name)
    {
        if (!piece.Part.Regions.TryGetValue(name, out var local) || local.Length < 3) return;
        int count = 0;
        void Add(RigAttachmentLandmark point, PlacedPiece placed)
        {
            var rotated = RigPartPlacement.Rotate(
                (point.X - placed.Part.OriginX) * placed.Place.ScaleX,
                (point.Y - placed.Part.OriginY) * placed.Place.ScaleY,
                placed.Rotation);
            // Texture coordinates add the point to the part's atlas position, while the screen
            // position is rotated and scaled about the part origin.
            _fingerVertices[count++] = new Vertex(placed.Position + new Vector2f(rotated.X, rotated.Y), placed.Tint,
                new Vector2f(placed.Part.X + point.X, placed.Part.Y + point.Y));
        }
        for (int i = 1; i < local.Length - 1; i++)
        {
            if (count + 3 > _fingerVertices.Length) throw new InvalidDataException("Painted hand mask is too complex.");
            Add(local[0], piece); Add(local[i], piece); Add(local[i + 1], piece);
        }
        var sprite = piece.Part.AtlasPage is { } page ? _atlasPages[page] : _atlas!;
        _target!.Draw(_fingerVertices, 0, (uint)count, PrimitiveType.Triangles,
            new RenderStates(_bodyTransform) { Texture = sprite.Texture });
        Vertices += count; Pieces++;
    }

    void DrawQuad(IntRect source, Vector2f origin, Vector2f position, float scaleX, float scaleY,
        float rotation, Color tint, string? page = null)
    {
        var sprite = page is null ? _atlas! : _atlasPages[page];
        sprite.TextureRect = source;
        sprite.Origin = origin;
        sprite.Position = position;
        sprite.Scale = new Vector2f(scaleX, scaleY);
        sprite.Rotation = rotation;
        sprite.Color = tint;
        _target!.Draw(sprite, new RenderStates(_bodyTransform));
        Pieces++;
        Vertices += 4;
    }

    /// <summary>
    /// Converts a bone to pixels, negating Y because the rig has +Y up and the screen +Y down, then
    /// rotates by facing.
    /// </summary>
    static Vector2f PalmScreen(RigPoseBone bone, float ppm, float facing)
    {
        var point = RigPartPlacement.Rotate(bone.WorldX * ppm, -bone.WorldY * ppm, facing);
        return new Vector2f(point.X, point.Y);
    }

    static Vector2f RestingBowNock(ModularRigPart part, in RigPartPlace place)
    {
        // Passes the grip-minus-string direction along with the limb ends and authored nock to
        // BowGeometry.RestNock.
        var grip = RigObjectPlacement.Point(part, place, "grip") - RigObjectPlacement.Point(part, place, "string");
        var authored = RigObjectPlacement.Point(part, place, "nock");
        var nock = BowGeometry.RestNock(RigObjectPlacement.Point(part, place, "limbTop"),
            RigObjectPlacement.Point(part, place, "limbBottom"), authored, grip);
        return new Vector2f(nock.X, nock.Y);
    }

    /// <summary>
    /// Bends a placed bow point toward the draw, using half the limb-to-limb distance as the
    /// reference length.
    /// </summary>
    static Numerics.Vector2 BendBowPoint(in PlacedPiece piece, Numerics.Vector2 point, float draw)
    {
        var grip = RigObjectPlacement.Point(piece.Part, piece.Place, "grip");
        var backward = grip - RigObjectPlacement.Point(piece.Part, piece.Place, "string");
        var reference = Numerics.Vector2.Distance(
            RigObjectPlacement.Point(piece.Part, piece.Place, "limbTop"),
            RigObjectPlacement.Point(piece.Part, piece.Place, "limbBottom")) * .5f;
        return BowGeometry.Bend(point, grip, backward, reference, draw);
    }

    /// <summary>
    /// Draws the bow as 32 strips cut along its longer limb axis, bending each corner so the limbs
    /// flex with draw. Corners are built in offset-relative coordinates for bending, and the
    /// piece's base position (Position minus Offset) is added back. Texture coordinates stay
    /// unbent.
    /// </summary>
    void DrawBowBody(in PlacedPiece piece, float draw)
    {
        var part = piece.Part;
        var place = piece.Place;
        var source = part.Source;
        // A bow counts as vertical when its limb ends differ more in Y than in X, which decides
        // the axis of the strips.
        bool vertical = MathF.Abs(part.Landmarks["limbBottom"].Y - part.Landmarks["limbTop"].Y) >=
            MathF.Abs(part.Landmarks["limbBottom"].X - part.Landmarks["limbTop"].X);
        float radians = piece.Rotation * MathF.PI / 180, cos = MathF.Cos(radians), sin = MathF.Sin(radians);
        var asset = new Numerics.Vector2(piece.Position.X - place.OffsetX, piece.Position.Y - place.OffsetY);
        int count = 0;
        for (int slice = 0; slice < 32; slice++)
        {
            float start = slice / 32f, finish = (slice + 1) / 32f;
            var corners = vertical
                ? new[] { new Numerics.Vector2(0, start), new Numerics.Vector2(1, start),
                          new Numerics.Vector2(1, finish), new Numerics.Vector2(0, finish) }
                : new[] { new Numerics.Vector2(start, 0), new Numerics.Vector2(finish, 0),
                          new Numerics.Vector2(finish, 1), new Numerics.Vector2(start, 1) };
            foreach (var uv in corners)
            {
                float sourceX = uv.X * source.Width, sourceY = uv.Y * source.Height;
                float localX = (sourceX - part.OriginX) * place.ScaleX, localY = (sourceY - part.OriginY) * place.ScaleY;
                var rotated = new Numerics.Vector2(place.OffsetX + localX * cos - localY * sin,
                    place.OffsetY + localX * sin + localY * cos);
                var vertex = BendBowPoint(in piece, rotated, draw) + asset;
                _bowVertices[count++] = new Vertex(new Vector2f(vertex.X, vertex.Y), piece.Tint,
                    new Vector2f(source.Left + sourceX, source.Top + sourceY));
            }
        }
        var sprite = part.AtlasPage is { } page ? _atlasPages[page] : _atlas!;
        _target!.Draw(_bowVertices, 0, (uint)count, PrimitiveType.Quads,
            new RenderStates(_bodyTransform) { Texture = sprite.Texture });
        Vertices += count; Pieces++;
    }

    /// <summary>
    /// Draws the string as two quads, from the bent top limb to the nock and from the nock to the
    /// bent bottom limb. A segment shorter than 0.001 px is skipped.
    /// </summary>
    void DrawBowString(in PlacedPiece piece, Vector2f nock, float thickness, byte alpha, float draw)
    {
        var topLocal = BendBowPoint(in piece, RigObjectPlacement.Point(piece.Part, piece.Place, "limbTop"), draw);
        var bottomLocal = BendBowPoint(in piece, RigObjectPlacement.Point(piece.Part, piece.Place, "limbBottom"), draw);
        var asset = new Numerics.Vector2(piece.Position.X - piece.Place.OffsetX, piece.Position.Y - piece.Place.OffsetY);
        var colour = new Color(218, 211, 178, alpha);
        var vertices = new Vertex[8];
        void Segment(Numerics.Vector2 a, Numerics.Vector2 b, int offset)
        {
            var direction = b - a;
            if (direction.LengthSquared() < .000001f) return;
            var normal = Numerics.Vector2.Normalize(new Numerics.Vector2(-direction.Y, direction.X)) * thickness * .5f;
            var points = new[] { a + normal, b + normal, b - normal, a - normal };
            for (int i = 0; i < 4; i++)
                vertices[offset + i] = new Vertex(new Vector2f(points[i].X, points[i].Y), colour);
        }
        var center = new Numerics.Vector2(nock.X, nock.Y);
        Segment(asset + topLocal, asset + center, 0);
        Segment(asset + center, asset + bottomLocal, 4);
        _target!.Draw(vertices, PrimitiveType.Quads, new RenderStates(_bodyTransform));
        Vertices += 8;
    }

    /// <summary>
    /// Brightens toward a warm white as recoil goes from 0.86 to 1, at most 38%: recoil 0.93 gives
    /// 0.5 × 0.38 = 0.19. Alpha is kept.
    /// </summary>
    static Color ContactTint(Color color, float recoil)
    {
        float amount = Math.Clamp((recoil - .86f) / .14f, 0, 1) * .38f;
        return new Color(
            (byte)(color.R + (255 - color.R) * amount),
            (byte)(color.G + (248 - color.G) * amount),
            (byte)(color.B + (225 - color.B) * amount),
            color.A);
    }

    /// <summary>
    /// One piece as placed for the current figure, with its screen position, rotation, tint and
    /// draw order.
    /// </summary>
    readonly record struct PlacedPiece(ModularRigPart Part, RigPartPlace Place, Vector2f Position,
        float Rotation, Color Tint, bool Held, bool Head, int Layer, int Order,
        byte RarityTier, string Slot, Vector2f? Nock = null, bool Skin = false);

    /// <summary>
    /// Per-actor record that persists between frames: natural motion state, the last posed and
    /// painted frames, loadout, recoil, twist, facing memory and hand-bend continuations.
    /// </summary>
    sealed class NaturalActor
    {
        public CharacterPresentationState State;
        public RigPoseFrame? Frame;
        public RigPoseFrame? Painted;
        public UnitRigLoadout PaintedLoadout;
        public ElvoLinRigAdapter? Rig;
        public float LastRecoil;
        public BodyTwistState Twist;
        public float PaintedFacing;
        public bool HasPaintedFacing;
        public long PaintedSequence;
        public float DragYaw;
        /// <summary>
        /// Starts at zero; Pose turns it null for good after a bad delta.
        /// </summary>
        public double? EvaluationSeconds = 0;
        public PresentedPoseTransition Transition = new();
        public PivotContinuation LeftBend = new();
        public PivotContinuation RightBend = new();
    }

    /// <summary>
    /// Starts a flat-bone batch with the frame's cull view unless one is already open.
    /// </summary>
    void EnsureBatch()
    {
        if (_batchOpen) return;
        _bones.Begin(_cullView);
        _batchOpen = true;
    }

    /// <summary>
    /// Scales the colour's own alpha with integer math: A 200 at alpha 128 gives 25600/255 = 100.
    /// Alpha 255 returns the colour unchanged.
    /// </summary>
    static Color WithAlpha(Color color, byte alpha) => alpha == 255
        ? color : new Color(color.R, color.G, color.B, (byte)(color.A * alpha / 255));
}
