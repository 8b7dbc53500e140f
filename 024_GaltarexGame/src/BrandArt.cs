/*
 * Draws two brand images, each scaled uniformly to fit inside a given rectangle and centred in it.
 * Each sprite is loaded once on its first draw, cached in a static field, and reused on every
 * later call.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

internal static class BrandArt
{
    private static Sprite? _logo,_scene;

    internal static void Logo(RenderTarget target,FloatRect bounds)
    {
        Draw(target,ref _logo,"brand-lockup.png",bounds,Color.White);
    }

    internal static void Scene(RenderTarget target,FloatRect bounds,byte alpha=255)
    {
        Draw(target,ref _scene,"brand-scene.png",bounds,new Color(255,255,255,alpha));
    }

    private static void Draw(RenderTarget target,ref Sprite? sprite,string file,FloatRect bounds,Color color)
    {
        // Empty or negative bounds draw nothing and also skip loading the sprite.
        if (bounds.Width<=0 || bounds.Height<=0) return;
        if (sprite is null)
        {
            sprite=Global.GetSprite(file);
            sprite.Texture.Smooth=true;
            sprite.Texture.GenerateMipmap();
        }
        sprite.Texture.Smooth=true;
        // The smaller axis ratio is used so the whole image fits. For example, a 200x100 texture
        // in a 100x100 box gets scale 0.5 and is drawn 100x50, 25 below the box top.
        float scale=Math.Min(bounds.Width/sprite.Texture.Size.X,bounds.Height/sprite.Texture.Size.Y);
        sprite.Origin=new();
        sprite.Position=new(bounds.Left+(bounds.Width-sprite.Texture.Size.X*scale)/2f,
            bounds.Top+(bounds.Height-sprite.Texture.Size.Y*scale)/2f);
        sprite.Scale=new(scale,scale);
        sprite.Color=color;
        target.Draw(sprite);
    }
}
