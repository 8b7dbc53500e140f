using System;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia
{
    /// <summary>
    /// Pure logical-UI-view math, separated from SFML view objects so the scaling policy is
    /// unit-testable without a window or GPU.
    /// </summary>
    public static class UiViewMath
    {
        /// <summary>Logical view size plus the render viewport implementing the fixed scaling policy.</summary>
        public readonly record struct Layout(Vector2f Size, float Scale, FloatRect Viewport)
        {
            /// <summary>Logical center of the view: UI drawn here lands at the window middle.</summary>
            public Vector2f Center => new(Size.X * 0.5f, Size.Y * 0.5f);
        }

        /// <summary>
        /// Builds the screen-space view: 1:1 pixels for
        /// <see cref="UiScaleMode.None"/>; for the logical modes a uniform scale is the
        /// largest that still fits both logical dimensions, <see cref="UiScaleMode.Expand"/>
        /// widens the view to the window aspect at that scale, and the remaining mode
        /// keeps the logical size and shrinks a viewport, leaving black bars on the unused axis.
        /// </summary>
        public static Layout Compute(Vector2u windowPixels, float logicalWidth, float logicalHeight, UiScaleMode mode)
        {
            // Clamping to at least 1 avoids division by zero when the window reports a zero size,
            // such as when minimized.
            float windowWidth = Math.Max(1u, windowPixels.X);
            float windowHeight = Math.Max(1u, windowPixels.Y);
            // A missing or invalid logical size falls back to the window size, which yields a
            // scale of 1.
            logicalWidth = float.IsFinite(logicalWidth) && logicalWidth > 0f ? logicalWidth : windowWidth;
            logicalHeight = float.IsFinite(logicalHeight) && logicalHeight > 0f ? logicalHeight : windowHeight;

            if (mode == UiScaleMode.None)
            {
                // Pixels map 1:1 regardless of how big the OS ended up making the window.
                return new Layout(new Vector2f(windowWidth, windowHeight), 1f, new FloatRect(0f, 0f, 1f, 1f));
            }

            // Example: a 1920x1200 window with a 1280x720 logical size gives min(1.5, 1.667) =
            // 1.5.
            float scale = MathF.Min(windowWidth / logicalWidth, windowHeight / logicalHeight);
            if (!float.IsFinite(scale) || scale <= 0f)
            {
                scale = 1f;
            }

            if (mode == UiScaleMode.Expand)
            {
                // At scale 1.5, a 1920x1200 window gives a 1280x800 view, so the extra height
                // shows more world instead of bars.
                return new Layout(
                    new Vector2f(windowWidth / scale, windowHeight / scale),
                    scale,
                    new FloatRect(0f, 0f, 1f, 1f));
            }

            // Letterbox/pillarbox: the logical frame is exact, the viewport shrinks to fit.
            float viewportWidth = logicalWidth * scale;
            float viewportHeight = logicalHeight * scale;
            return new Layout(
                new Vector2f(logicalWidth, logicalHeight),
                scale,
                new FloatRect(
                    (windowWidth - viewportWidth) / (2f * windowWidth),
                    (windowHeight - viewportHeight) / (2f * windowHeight),
                    viewportWidth / windowWidth,
                    viewportHeight / windowHeight));
        }

        /// <summary>
        /// Window pixel to logical view coordinates for a layout. Pixels in the
        /// letterbox bars map outside the view.
        /// </summary>
        public static Vector2f MapPixel(Vector2i pixel, Vector2u windowPixels, Layout layout)
        {
            float windowWidth = Math.Max(1u, windowPixels.X);
            float windowHeight = Math.Max(1u, windowPixels.Y);
            FloatRect viewport = layout.Viewport;
            float originX = viewport.Left * windowWidth;
            float originY = viewport.Top * windowHeight;
            // The tiny minimum avoids dividing by zero on a degenerate viewport.
            float width = Math.Max(1e-6f, viewport.Width * windowWidth);
            float height = Math.Max(1e-6f, viewport.Height * windowHeight);
            // A pixel in the top bar lies above originY, so it maps to a negative logical Y.
            return new Vector2f(
                (pixel.X - originX) / width * layout.Size.X,
                (pixel.Y - originY) / height * layout.Size.Y);
        }

        /// <summary>
        /// Crisp text metrics for the current backbuffer scale: the pixel character size to
        /// rasterize at, and the scale mapping those pixels back onto logical units.
        /// The character size is never below 1px, and the UI scale used is never below 1.
        /// </summary>
        public static (uint CharacterSize, float Scale) CrispText(uint logicalSize, float uiScale)
        {
            // Scale is floored at 1, so text is never rasterized below its logical size, and
            // non-finite input falls back to 1.
            float scale = float.IsFinite(uiScale) ? MathF.Max(1f, uiScale) : 1f;
            // Example: a logical size of 16 at scale 1.5 rasterizes at 24px and draws at 16/24 ≈
            // 0.667. A logical size of 0 still gives 1px, with a scale of 0.
            uint characterSize = Math.Max(1u, (uint)MathF.Ceiling(logicalSize * scale));
            return (characterSize, logicalSize / (float)characterSize);
        }
    }
}
