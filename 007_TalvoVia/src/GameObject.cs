using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>Where a collision mask sits against the instance position.</summary>
public enum Alignment
{
    TopLeft,
    Center,
}

/// <summary>A rectangular collision mask.</summary>
public readonly record struct CollisionMask(Vector2f Size);

/// <summary>
/// An instance in a room: runs <see cref="Loop"/> every frame and draws in <see cref="Draw"/> (world
/// view) and <see cref="DrawGUI"/> (UI view), in depth order (higher depth first).
/// </summary>
public class GameObject : IInstance
{
    private short depth;

    /// <summary>A code-built instance. <paramref name="visible"/> false skips its Draw and DrawGUI,
    /// <paramref name="isActive"/> false its Loop. The engine has no room saving, pause, list-front
    /// insertion or debug drawing, so <paramref name="serializable"/>, <paramref name="pauseable"/>,
    /// <paramref name="addToListFront"/> and <paramref name="debugDraw"/> change nothing.</summary>
    public GameObject(string name = "", bool serializable = true, bool pauseable = true, bool addToListFront = false,
        bool debugDraw = false, bool visible = true, bool isActive = true)
    {
        Name = name;
        Visible = visible;
        IsActive = isActive;
    }

    /// <summary>An instance showing <paramref name="asset"/>; a solid one collides over the image.</summary>
    public GameObject(SpriteAsset asset, bool solid)
    {
        Name = asset.ImageFile;
        Sprite = new Sprite(asset.Texture);
        if (solid) SetCollisionMask(new CollisionMask(new Vector2f(asset.Texture.Size.X, asset.Texture.Size.Y)), Alignment.TopLeft);
    }

    /// <summary>An instance drawn from an autotile sheet.</summary>
    public GameObject(AutoTileAsset asset, bool solid) : this(asset.Sheet, solid)
    {
        TileAsset = asset;
    }

    public string Name { get; }
    internal bool Visible { get; } = true;
    internal bool IsActive { get; } = true;

    /// <summary>The running game.</summary>
    public Game Engine => Game.ActiveGame ?? throw new InvalidOperationException("No game is running.");

    /// <summary>Draw order: higher depths draw (and loop) first, lower ones on top.</summary>
    public short Depth
    {
        get => depth;
        set
        {
            if (depth == value) return;
            depth = value;
            Room?.DepthChanged();
        }
    }

    /// <summary>World position; the sprite is drawn here.</summary>
    public Vector2f Position { get; set; }

    public Sprite? Sprite { get; set; }

    public AutoTileAsset? TileAsset { get; }

    public bool HasCollision => Mask is not null;

    /// <summary>Set to have the instance leave its room before the next frame runs.</summary>
    public bool IsMarkedToBeDeleted { get; set; }

    public string? SceneInstanceId { get; set; }
    public string? SceneTypeId { get; set; }
    public string? SceneGroup { get; set; }
    public string? SceneLayerId { get; set; }

    internal RoomData? Room { get; set; }
    private CollisionMask? Mask { get; set; }
    private Alignment MaskAlignment { get; set; }

    public virtual void Loop()
    {
    }

    /// <summary>Draws the sprite, if any, at <see cref="Position"/>.</summary>
    public virtual void Draw()
    {
        if (Sprite is null) return;
        Sprite.Position = Position;
        Engine.Target!.Draw(Sprite);
    }

    public virtual void DrawGUI()
    {
    }

    /// <summary>Puts <paramref name="instance"/> at <paramref name="position"/> into this instance's room.</summary>
    public T? Spawn<T>(T instance, Vector2f position) where T : GameObject
    {
        RoomData? room = Room ?? Game.ActiveGame?.RoomData;
        if (room is null) return null;
        instance.Position = position;
        room.PutInstance(instance, instance.Depth);
        return instance;
    }

    /// <summary>Marks the instance for deletion.</summary>
    public void Destroy() => IsMarkedToBeDeleted = true;

    /// <summary>Gives the instance a collision rectangle placed against its position.</summary>
    public void SetCollisionMask(CollisionMask mask, Alignment alignment)
    {
        Mask = mask;
        MaskAlignment = alignment;
    }

    /// <summary>Applies a scene's preferred scale to the sprite.</summary>
    public void ApplyScenePreferredScale(float scaleX, float scaleY)
    {
        if (Sprite is not null) Sprite.Scale = new Vector2f(scaleX, scaleY);
    }
}
