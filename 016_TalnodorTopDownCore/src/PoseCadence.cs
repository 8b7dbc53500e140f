/*
 * Decides on which frames a visible body's pose is refreshed, with smaller bodies on screen
 * refreshed less often. On each refresh it hands back the time collected since the last refresh,
 * so skipped frames lose no time.
 */
namespace Talnodor.TopDown.Core;

/// <summary>
/// Presentation cadence for pose updates. These gates decide how often
/// a visible body is refreshed, based on its displayed size.
/// </summary>
public static class PoseCadence
{
    public static int Interval(float displayedWidthPixels, bool important)
    {
        if (important || displayedWidthPixels >= 18f)
            return 1;
        if (displayedWidthPixels >= 10f)
            return 2;
        return 3;
    }

    public static bool Step(
        ref PoseCadenceState state,
        float displayedWidthPixels,
        bool important,
        bool visible,
        float deltaSeconds,
        out float accumulatedSeconds)
    {
        // Time keeps adding up while the body is hidden or skipped, and negative deltas count as
        // zero.
        state.AccumulatedSeconds += MathF.Max(0f, deltaSeconds);
        if (!visible)
        {
            state.RefreshWhenVisible = true;
            accumulatedSeconds = 0f;
            return false;
        }

        int interval = Interval(displayedWidthPixels, important);
        // Because of the short-circuit, a forced refresh does not advance FrameIndex. At a width
        // of 12 the interval is 2, so every other visible frame refreshes.
        bool refresh = state.RefreshWhenVisible
            || (state.FrameIndex++ % interval) == 0;
        if (!refresh)
        {
            accumulatedSeconds = 0f;
            return false;
        }

        state.RefreshWhenVisible = false;
        accumulatedSeconds = state.AccumulatedSeconds;
        state.AccumulatedSeconds = 0f;
        return true;
    }
}
