/*
 * Loads one rig adapter per definition and a modular sprite catalog with its atlas textures,
 * either from an asset resolver or from files under the content root. It then draws figures in
 * three calls. Pose steps the per-actor presentation state and caches a frame. Paint tries the
 * composed atlas pieces first and otherwise queues flat bone segments into the shared batch in
 * _bones. Flush draws that batch. Pose runs once per actor per frame, any Paint calls follow, and
 * Flush closes the frame. Dispose forgets every actor and frees the textures that ReloadContent
 * created.
 */
using TalvoVia;
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using SFML.Graphics;
using SFML.System;
using Math = System.Math;

namespace Talnodor.TopDown.ElvoLin;

public sealed partial class RigUnitPainter : System.IDisposable
{
    /// <summary>
    /// Flat bone width is this fraction of the figure radius. The legacy factor scales rigs with no
    /// body span: radius 16 and rest span 1.6 m give 16 * 2 * 2 / 1.6 = 40 pixels per rig metre.
    /// </summary>
    const float BoneThicknessOfRadius = 0.28f, LegacyRestSpanOfDiameter = 2f;
    readonly ElvoLinSpriteRig _bones;
    /// <summary>
    /// Keyed by definition name, case-insensitively, so a later definition with the same name
    /// replaces an earlier rig.
    /// </summary>
    readonly Dictionary<string, ElvoLinRigAdapter> _rigs = new(System.StringComparer.OrdinalIgnoreCase);
    readonly List<PlacedPiece> _placed = new();
    readonly Dictionary<string, Sprite> _atlasPages = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Per-actor presentation state. Pose creates an entry on an actor's first pose, and Forget
    /// removes it.
    /// </summary>
    readonly Dictionary<int, NaturalActor> _naturalActors = new();
    /// <summary>
    /// Paint returns false while _target is null. _batchOpen is true between _bones.Begin in
    /// EnsureBatch and the draw in Flush.
    /// </summary>
    Sprite? _atlas; RenderTarget? _target; FloatRect _cullView; bool _batchOpen;
    /// <summary>
    /// Rebuilt for each composed figure in TryPaintPieces.
    /// </summary>
    Transform _bodyTransform = Transform.Identity; Vertex[] _outlineVertices = new Vertex[1024];
    private readonly IAssetResolver _assets;
    /// <summary>
    /// Holds the textures and sprites from ReloadContent in creation order, so they can be disposed
    /// in reverse on reload or Dispose.
    /// </summary>
    private readonly System.Collections.Generic.List<System.IDisposable> _ownedAssets = new System.Collections.Generic.List<System.IDisposable>();
    /// <summary>
    /// _assetRevision is the resolver revision last loaded. ReloadContent does nothing while it
    /// matches.
    /// </summary>
    private string _assetRevision, _failedRevision;

    public string ContentFailure { get; private set; }
    public CharacterPresentationProfile Presentation { get; set; } = new();
    public ImpactStyle ImpactStyle
    {
        get => Presentation.Impact;
        // Presentation is replaced by a copy that differs only in Impact, so a profile read
        // earlier is unchanged.
        set => Presentation = Presentation with { Impact = value };
    }

    /// <param name="pixelsPerMetre">The x-scale of the elvolin simulation.</param>
    public RigUnitPainter(IReadOnlyList<RigDefinition> rigs,
                          string? rigOverridePath = null,
                          string? contentRoot = null, float pixelsPerMetre = 32f,
                          IAssetResolver? assets = null)
    {
        // This is only the starting scale. Paint overwrites PixelsPerMetre for each flat-bone
        // figure.
        _bones = new ElvoLinSpriteRig(pixelsPerMetre);

        contentRoot ??= System.AppContext.BaseDirectory;
        _assets = assets ?? BundledContent.OpenOptional(contentRoot);
        var dir = System.IO.Path.Combine(contentRoot, "content", "rigs");
        for (int i = 0; i < rigs.Count; i++)
        {
            var definition = rigs[i];
            var path = System.IO.Path.Combine(dir, definition.ProjectFile);
            var contract = System.IO.Path.Combine(dir, definition.ContractFile);
            // Only the first definition can be redirected by rigOverridePath. A rig that fails to
            // load is skipped, and DefaultRig becomes the first one that loads.
            var rig = ElvoLinRigAdapter.TryLoad(i == 0 && rigOverridePath is not null ? rigOverridePath : path, contract, definition.ContractId);
            if (rig is null)
                continue;
            _rigs[definition.Name] = rig;
            DefaultRig ??= rig;
        }
        Items = new AldetoItemArtResolver(System.IO.Path.Combine(contentRoot, "GameData", "Phase1"));

        // With a resolver, ReloadContent supplies the catalog and atlas, and its exceptions escape
        // the constructor. The file-based lookup below is skipped.
        if (_assets is not null)
        {
            ReloadContent();
            return;
        }
        // rig-presentation.json is preferred, and rig-sprite-kits.json is the fallback name.
        var catalogPath = System.IO.Path.Combine(contentRoot, Assets.Root, Assets.DataFolderName, "rig-presentation.json");
        if (!System.IO.File.Exists(catalogPath))
            catalogPath = System.IO.Path.Combine(contentRoot, Assets.Root, Assets.DataFolderName, "rig-sprite-kits.json");
        var catalog = ModularRigCatalog.TryLoad(catalogPath);
        // Without a catalog, Catalog stays null, TryPaintPieces declines, and Paint draws flat
        // bones.
        if (catalog is null)
            return;
        var atlasPath = System.IO.Path.Combine(contentRoot, Assets.Root, Assets.ImagesFolderName, catalog.Atlas);
        // Catalog is assigned only when the atlas image exists, so a catalog with no atlas leaves
        // figures on flat bones.
        if (System.IO.File.Exists(atlasPath))
        {
            _atlas = Global.GetSprite(catalog.Atlas);
            _atlas.Texture.Smooth = true;
            foreach (var (page, info) in catalog.AtlasPages)
            {
                var pageTexture = Global.GetSprite(info.File);
                pageTexture.Texture.Smooth = true;
                pageTexture.Texture.GenerateMipmap();
                _atlasPages.Add(page, pageTexture);
            }
            Catalog = catalog;
        }
        else
            FrameworkDiagnostics.Warn($"Modular rig atlas '{atlasPath}' is missing; using flat bones.");
    }

    /// <summary>
    /// Builds every new texture and sprite in a local list and swaps them in only after all have
    /// loaded. On any failure the new objects are disposed and the exception rethrown, so the
    /// previously loaded atlas, pages and catalog stay in use.
    /// </summary>
    private void ReloadContent()
    {
        var repository = _assets;
        if (repository is null || _assetRevision == repository.Revision)
            return;
        if (!repository.TryResolve("rig-presentation", out var catalogAsset))
            throw new System.IO.InvalidDataException("The asset pack has no rig-presentation catalog.");
        // The catalog asset bytes are decoded as UTF-8 text before parsing.
        var catalog = ModularRigCatalog.Parse(System.Text.Encoding.UTF8.GetString(catalogAsset.Data.Span));
        var owned = new System.Collections.Generic.List<System.IDisposable>();
        var pages = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);
        Sprite Load(string id)
        {
            if (!repository.TryResolve(id, out var asset))
                throw new System.IO.InvalidDataException($"Missing atlas asset {id}.");
            using var stream = asset.OpenRead();
            var texture = new Texture(stream) { Smooth = true };
            owned.Add(texture);
            texture.GenerateMipmap();
            var sprite = new Sprite(texture);
            owned.Add(sprite);
            return sprite;
        }
        try
        {
            var atlas = Load(catalog.Atlas);
            foreach (var (page, atlasPage) in catalog.AtlasPages)
                pages.Add(page, atlasPage.File == catalog.Atlas ? atlas : Load(atlasPage.File));
            // Disposal runs in reverse creation order, so each sprite goes before its texture.
            foreach (var old in System.Linq.Enumerable.Reverse(_ownedAssets))
                old.Dispose();
            _ownedAssets.Clear();
            _ownedAssets.AddRange(owned);
            _atlas = atlas;
            _atlasPages.Clear();
            foreach (var page in pages)
                _atlasPages.Add(page.Key, page.Value);
            Catalog = catalog;
            // The revision is recorded last, so a load that failed is attempted again on the next
            // call.
            _assetRevision = repository.Revision;
        }
        catch
        {
            foreach (var failed in System.Linq.Enumerable.Reverse(owned))
                failed.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // The keys are copied first because Forget removes entries from _naturalActors during the
        // loop.
        foreach (var actor in System.Linq.Enumerable.ToArray(_naturalActors.Keys))
            Forget(actor);
        foreach (var asset in System.Linq.Enumerable.Reverse(_ownedAssets))
            asset.Dispose();
        _ownedAssets.Clear();
    }
    public ElvoLinRigAdapter? DefaultRig { get; }
    public ModularRigCatalog? Catalog { get; private set; }
    public AldetoItemArtResolver? Items { get; }
    public System.Collections.Generic.IEnumerable<ElvoLinRigAdapter> Rigs => _rigs.Values;
    /// <summary>
    /// These counters only increase, in Pose and Flush.
    /// </summary>
    public int Posed { get; private set; }
    public int Pieces { get; private set; }
    public int Vertices { get; private set; }
    public int BatchRuns { get; private set; }

    public bool IsVisible(Vector2f screen, float radiusPixels)
        => DefaultRig is not null && _bones.IsActorVisible(screen, radiusPixels * (Catalog?.CullRadiusOfRadius ?? 2.5f));

    public RigKitSelection Select(int? creatureTemplateId, string? fixedKit)
    {
        var kit = Catalog?.FindKit(creatureTemplateId, fixedKit);
        // If the kit names a rig that did not load, or no kit matches, the default rig is used.
        // The kit itself may be null.
        return new RigKitSelection(kit is not null && _rigs.TryGetValue(kit.Rig, out var rig) ? rig : DefaultRig, kit);
    }

    /// <summary>The clip family of the weapon a figure is holding.</summary>
    public string? AnimationFamily(RigKitSelection selection, in UnitRigLoadout loadout)
    {
        var modular = Catalog;
        // For players, the family comes from the item resolver. Failing that, any positive weapon
        // template gives "sword", and no weapon gives an empty string.
        if (loadout.IsPlayer)
            return Items?.WeaponFamilyOf(loadout.WeaponTemplateId, modular) is { } family
                ? family
                : (loadout.WeaponTemplateId > 0 ? "sword" : "");
        if (modular is not null && selection.Kit is { } kit)
        {
            // For agents, the kit's weapon animation is used when it parses. Otherwise the family
            // follows the raw weapon type.
            var weapon = AldetoItemArtResolver.AgentWeapon(modular, kit, loadout.AgentWeaponType);
            var family = WeaponFamily.Parse(weapon?.Animation);
            if (family is not null)
                return family;
        }
        return WeaponFamily.Of(loadout.AgentWeaponType);
    }

    /// <summary>Pose one figure without touching its graphics device. Call
    /// once per actor per frame, then <see cref="Paint"/> it as many times
    /// as needed.</summary>
    public RigPoseFrame? Pose(RigKitSelection selection, int actorId,
                              ClipChoice clip, SwingSample? swing,
                              float deltaSeconds, bool update)
    {
        var rig = selection.Rig; if (rig is null) return null;
        if (!_naturalActors.TryGetValue(actorId, out var state))
            _naturalActors[actorId] = state = new NaturalActor();
        // A swing, a "skill_" clip or a clip containing "guard" marks the actor as committed to an
        // action for the presentation step.
        var committed = swing.HasValue
                     || clip.Preferred.StartsWith("skill_", System.StringComparison.Ordinal)
                     || clip.Preferred.Contains("guard", System.StringComparison.Ordinal);
        // The state steps before the reuse check, so presentation time advances even on frames
        // that reuse a pose.
        state.State.Step(deltaSeconds, clip.GroundSpeed, committed, Presentation);
        // A reused frame exists only after one successful pose. Until then the rig is posed even
        // when update is false.
        if (!update && state.Frame is { } reused) return reused;
        // The fallback clip is tried only when the preferred clip yields no frame.
        var frame = rig.TryPose(actorId, new RigPlaybackRequest(clip.Preferred, swing, clip.GroundSpeed), deltaSeconds)
                 ?? rig.TryPose(actorId, new RigPlaybackRequest(clip.Fallback, swing, clip.GroundSpeed), deltaSeconds);
        if (frame is not null)
        {
            // The ActorId is stamped here so that Paint and TryPaintPieces can find this actor's
            // state.
            frame = NaturalPose.Apply(frame, rig.BoneIndices, state.State, Presentation, clip, swing)
                             with { ActorId = actorId };
            state.Frame = frame;
            Posed++;
        }
        return frame;
    }

    /// <summary>Draw one already-posed figure. Call
    /// <see cref="Flush"/> when the frame's bones are done.</summary>
    public bool Paint(RigKitSelection selection,
                      RigPoseFrame frame, in RigPaint paint)
    {
        var rig = selection.Rig;
        if (rig is null || _target is null) return false;
        // A frame that did not come from Pose has no ActorId. If it carries a swing, it gets the
        // natural pose from a default state, with the paint clip as both choices and a NaN ground
        // speed.
        if (frame.ActorId is null && paint.Swing.HasValue)
            frame = NaturalPose.Apply(frame, rig.BoneIndices, default(CharacterPresentationState), Presentation,
                new ClipChoice(paint.Clip, paint.Clip, null, float.NaN), paint.Swing);
        if (frame.ActorId is { } actorId && _naturalActors.TryGetValue(actorId, out var state))
        {
            // A recoil that rises by more than 0.001 since the last paint restarts the quiet and
            // relaxed timers. The latest value is stored either way.
            if (paint.Recoil > state.LastRecoil + 0.001f)
            {
                state.State.QuietSeconds = 0;
                state.State.Relaxed = 0;
            }
            state.LastRecoil = paint.Recoil;
        }
        var scale = PixelsPerRigMetre(rig, selection.Kit, paint.RadiusPixels);
        // Composed pieces win whenever they succeed. Otherwise the figure falls through to flat
        // bone segments in the open batch.
        if (TryPaintPieces(rig, selection.Kit, frame, paint, scale)) return true;
        EnsureBatch();
        _bones.PixelsPerMetre = scale;
        // Width is radius times 0.28 with a floor of 1 pixel: radius 10 gives 2.8, radius 2 gives
        // 1.
        var thickness = System.MathF.Max(paint.RadiusPixels * BoneThicknessOfRadius, 1f);
        var color = WithAlpha(paint.Color, paint.Alpha);
        var bones = frame.Bones;
        var parents = rig.ParentIndices;
        // Each bone draws a segment from its parent. Roots and out-of-range parents draw nothing,
        // and the loop stops at the shorter of the two lists.
        for (var i = 0; i < bones.Count && i < parents.Count; i++)
        {
            var parent = parents[i];
            if (parent < 0 || parent >= bones.Count) continue;
            var a = bones[parent];
            var b = bones[i];
            _bones.AddBoneSegment(paint.Screen, a.WorldX, a.WorldY,
                                  b.WorldX, b.WorldY, thickness, color, paint.FacingDegrees);
        }
        return true;
    }

    public void Flush()
    {
        if (!_batchOpen || _target is null) return;
        var before = _bones.BoneCount;
        _bones.Draw(_target);
        // An empty batch is closed without counting a run.
        if (before is > 0) { BatchRuns++; Pieces += before; Vertices += _bones.LastDrawnVertexCount; }
        _batchOpen = false;
    }

    public void Forget(int actorId)
    {
        _naturalActors.Remove(actorId);
        // Every loaded rig is told to forget the actor, not only the one that posed it.
        foreach (var rig in _rigs.Values)
            rig.Forget(actorId);
    }

    /// <summary>A per-kit or catalog <c>bodySpanMetres</c> sets the figure's
    /// scale; rigs with no such measurement fall back to their rest span.</summary>
    public float PixelsPerRigMetre(ElvoLinRigAdapter rig, ModularRigKit? kit, float radiusPixels)
    {
        // A kit span overrides the catalog span. With radius 16, body span of diameter 1, span 1.8
        // m and kit scale 1, this gives 32 / 1.8 ≈ 17.8 pixels per rig metre.
        if ((kit?.BodySpanMetres ?? Catalog?.BodySpanMetres) is { } span)
            return radiusPixels * 2f * (Catalog?.BodySpanOfDiameter ?? 1f) / span
                 * (kit?.Scale ?? 1f);
        return radiusPixels * 2f * LegacyRestSpanOfDiameter / rig.RestSpanMetres
             * (kit?.Scale ?? 1f);
    }
}
