/*
 * Lets a caller preview up to four candidate images in place of the sprites of chosen scene
 * instances in the active room, then restore the originals. Present checks the request, decodes
 * every candidate into a texture, records each target's original sprite and shows candidate 0.
 * Select and ApplySelected swap every target to a fresh sprite over the chosen texture. Decide
 * only records an action. Clear puts the originals back and frees the textures. Draw overlays a
 * thumbnail strip while a review is active, and the session counts as active only while candidates
 * is non-empty.
 */
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

sealed class SpriteReviewSession : IDisposable {
    /// <summary>
    /// Maps each target to the sprite it had before the review. ApplySelected and Clear use it to
    /// tell the original apart from a replacement.
    /// </summary>
    private readonly Dictionary<GameObject, Sprite> originals = [];
    private readonly List<(StudioSpriteReviewCandidate Candidate, Texture Texture)> candidates = [];
    private string? studyId;
    private string? room;
    private string[] instanceIds = [];
    private int selected;
    private StudioSpriteReviewDecisionRequest? decision;

    public StudioSpriteReviewStatus Present(Game game, StudioSpriteReviewPresentRequest request) {
        ArgumentNullException.ThrowIfNull(request);
        int candidateCount = request.Candidates?.Count ?? 0;
        if (candidateCount is < 1 or > 4)
            throw new ArgumentException("SPRITE_REVIEW_CANDIDATE_LIMIT: Supply one to four candidates.");
        if (request.InstanceIds is not { Count: > 0 })
            throw new ArgumentException("SPRITE_REVIEW_TARGET_REQUIRED: Supply at least one stable scene instance id.");
        if (game.ActiveRoom is null) throw new InvalidOperationException("SPRITE_REVIEW_NO_ROOM: No room is active.");
        // Clearing first puts back sprites from any earlier review, so the size check below reads
        // the targets' own textures and not a previous candidate's.
        Clear();
        // Ids match without regard to case. The targets are taken in the room's creation order.
        var requested = request.InstanceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        GameObject[] targets = [.. game.ActiveRoom.Instances_SortedByCreation.Values.Where(value => value.SceneInstanceId is not null && requested.Contains(value.SceneInstanceId))];
        if (targets.Length == 0) throw new InvalidOperationException("SPRITE_REVIEW_TARGET_NOT_FOUND: No matching managed sprite instance is active.");
        Vector2u required = targets[0].Sprite.Texture.Size;
        if (targets.Any(value => value.Sprite.Texture.Size != required))
            throw new InvalidOperationException("SPRITE_REVIEW_TARGET_DIMENSION_MISMATCH: Selected instances do not share one exact texture size.");
        try {
            foreach (StudioSpriteReviewCandidate candidate in request.Candidates!) {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(candidate.ImageBase64); }
                catch (FormatException) { throw new ArgumentException("SPRITE_REVIEW_INVALID_IMAGE: Candidate imageBase64 is invalid."); }
                using var image = new Image(bytes);
                // The decoded size must equal both the declared width and height and the shared
                // target size. For example, a 32x32 target rejects a 64x64 image even if the
                // candidate declares 64x64.
                if (image.Size.X != candidate.Width || image.Size.Y != candidate.Height || image.Size != required) {
                    throw new InvalidOperationException($"SPRITE_REVIEW_DIMENSION_REJECTED: {candidate.NodeId} is {image.Size.X}x{image.Size.Y}; expected {required.X}x{required.Y}.");
                }
                candidates.Add((candidate, new Texture(image)));
            }
            // Originals are recorded only after every candidate has decoded. A failure before this
            // point changes no sprite, and the catch block frees the textures already made.
            foreach (GameObject target in targets) originals[target] = target.Sprite;
            studyId = request.StudyId;
            room = game.ActiveRoom.RoomName;
            instanceIds = [.. targets.Select(value => value.SceneInstanceId!)];
            selected = 0;
            decision = null;
            ApplySelected();
            return Status;
        } catch {
            Clear();
            throw;
        }
    }
    public StudioSpriteReviewStatus Select(StudioSpriteReviewSelectRequest request) {
        if (candidates.Count == 0) throw new InvalidOperationException("SPRITE_REVIEW_INACTIVE: No review is active.");
        // An Index is clamped into range. A Delta wraps around instead: with 3 candidates,
        // selected 1 and Delta -5, the sum is 1 + (-2) + 3 = 2, and 2 % 3 gives 2.
        selected = request.Index is { } index ? Math.Clamp(index, 0, candidates.Count - 1)
            : (selected + request.Delta % candidates.Count + candidates.Count) % candidates.Count;
        ApplySelected();
        return Status;
    }
    public StudioSpriteReviewStatus Decide(StudioSpriteReviewDecisionRequest request) {
        if (candidates.Count == 0) throw new InvalidOperationException("SPRITE_REVIEW_INACTIVE: No review is active.");
        if (!new[] { "continue", "promote", "recommend-archive" }.Contains(request.Action, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("SPRITE_REVIEW_DECISION_INVALID: Action must be continue, promote, or recommend-archive.");
        decision = request;
        return Status;
    }
    public StudioSpriteReviewStatus Status => new(studyId, room, selected, candidates.Count,
        candidates.Count == 0 ? null : candidates[selected].Candidate.NodeId, instanceIds, decision);
    public StudioSpriteReviewStatus Clear() {
        // Status is captured before the reset, so the caller gets the state of the session being
        // cleared.
        StudioSpriteReviewStatus result = Status;
        foreach ((GameObject target, Sprite sprite) in originals) {
            // Only a replacement made by ApplySelected is disposed here. Objects marked for
            // deletion do not get their original sprite back.
            if (target.Sprite != sprite) target.Sprite.Dispose();
            if (!target.IsMarkedToBeDeleted) target.Sprite = sprite;
        }
        originals.Clear();
        foreach ((_, Texture texture) in candidates) texture.Dispose();
        candidates.Clear();
        studyId = room = null; instanceIds = []; selected = 0;
        return result;
    }
    public void Draw(SFML.Graphics.RenderWindow? window) {
        if (window is null || candidates.Count == 0) return;
        View previous = window.GetView();
        // Switching to the default view puts the strip in window pixel coordinates whatever the
        // game camera shows. The finally block restores the view.
        window.SetView(window.DefaultView);
        try {
            // Each thumbnail slot is 82 pixels wide plus 16 of padding, so 3 candidates give a
            // width of 262, capped at the window width minus 24.
            using var panel = new RectangleShape(new Vector2f(Math.Min(window.Size.X - 24, candidates.Count * 82 + 16), 92)) {
                Position = new(12, window.Size.Y - 104), FillColor = new(18, 20, 26, 220),
                OutlineColor = new(255, 255, 255, 80), OutlineThickness = 1
            };
            window.Draw(panel);
            for (int index = 0; index < candidates.Count; index++) {
                Texture texture = candidates[index].Texture;
                using var sprite = new Sprite(texture);
                // The scale fits the texture inside a 64x64 box while keeping its aspect ratio. A
                // 128x32 texture gets min(0.5, 2) = 0.5 and draws at 64x16.
                float scale = Math.Min(64f / texture.Size.X, 64f / texture.Size.Y);
                sprite.Scale = new(scale, scale);
                sprite.Position = new(22 + index * 82, window.Size.Y - 90);
                sprite.Color = index == selected ? SFML.Graphics.Color.White
                    : new SFML.Graphics.Color(150, 150, 150, 210);
                window.Draw(sprite);
                if (index == selected) {
                    using var border = new RectangleShape(new Vector2f(texture.Size.X * scale + 6, texture.Size.Y * scale + 6)) {
                        Position = sprite.Position - new Vector2f(3, 3), FillColor = SFML.Graphics.Color.Transparent,
                        OutlineColor = new(92, 196, 255), OutlineThickness = 2
                    };
                    window.Draw(border);
                }
            }
        } finally { window.SetView(previous); }
    }

    private void ApplySelected() {
        Texture texture = candidates[selected].Texture;
        foreach ((GameObject target, Sprite original) in originals) {
            // The previous replacement is disposed before a new one is made, but the original is
            // never disposed.
            if (target.Sprite != original) target.Sprite.Dispose();
            // Position, rotation, scale, origin, color and texture rectangle are copied from the
            // original, so only the texture changes.
            target.Sprite = new Sprite(texture) {
                Position = original.Position, Rotation = original.Rotation, Scale = original.Scale,
                Origin = original.Origin, Color = original.Color, TextureRect = original.TextureRect
            };
        }
    }
    public void Dispose() => Clear();
}
