using System.Globalization;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// What the grip stage did across an enforced run, in attributable form. <see cref="Summary"/>
/// gives the run's totals and per-family counts, <see cref="Clips"/> the counts per family and
/// clip, and <see cref="FaultRows"/> the fault rows per family, clip, stage and outcome with
/// the progress window. Nothing here changes what the tick did.
/// </summary>
public sealed class GripTally
{
    /// <summary>Distinct fault rows are bounded; a pile of one fault must not turn the
    /// tally into an unbounded allocation on a long enforced run.</summary>
    public const int MaximumRows = 256;

    private readonly Dictionary<(string Family, string Clip), int[]> _clips = new();
    private readonly Dictionary<(string Family, string Clip, SwingStage Stage, GripOutcome Outcome), Row> _faults = new();

    /// <summary>Attacking frames whose resolved skeleton carried a locked anchor.</summary>
    public int Frames { get; private set; }

    /// <summary>Locked anchors the neck bounds moved off their world point, any reason.</summary>
    public int Refused { get; private set; }

    /// <summary>Held clear of everything and still moved elsewhere.</summary>
    public int OffSettled { get; private set; }

    /// <summary>Off its point once the tick settled, while the publication blend was still
    /// travelling. A transient pose, not a resolution disagreement.</summary>
    public int OffBlending { get; private set; }

    /// <summary>Refused plus OffSettled.</summary>
    public int Faults => Refused + OffSettled;

    public void Record(
        string family,
        string clip,
        SwingStage stage,
        float progress,
        GripOutcome outcome,
        bool fitsAlone = false,
        float worst = 0f)
    {
        // A frame without a family or clip is dropped whole, so it adds nothing to the totals
        // either.
        if (string.IsNullOrEmpty(family) || string.IsNullOrEmpty(clip))
        {
            return;
        }

        // Run totals are counted before either row cap is checked, so they keep growing after the
        // caps are reached.
        Frames++;
        switch (outcome)
        {
            case GripOutcome.Refused:
                Refused++;
                break;
            case GripOutcome.OffSettled:
                OffSettled++;
                break;
            case GripOutcome.OffBlending:
                OffBlending++;
                break;
        }

        if (!_clips.TryGetValue((family, clip), out var counts))
        {
            // Once the clip cap is reached, a new clip gets no counts and no fault row, while its
            // frames still reach the totals.
            if (_clips.Count >= MaximumRows)
            {
                return;
            }

            _clips[(family, clip)] = counts = new int[4];
        }

        // Slot 0 counts every frame recorded for the clip.
        counts[0]++;
        if (outcome != GripOutcome.Held)
        {
            // Each off outcome's numeric value must fall within 0..3, or this indexing throws.
            counts[(int)outcome]++;
        }

        if (outcome == GripOutcome.Held)
        {
            return;
        }

        var key = (family, clip, stage, outcome);
        if (!_faults.TryGetValue(key, out var row))
        {
            // A new fault key over the cap is dropped, while rows that already exist keep
            // accumulating.
            if (_faults.Count >= MaximumRows)
            {
                return;
            }

            _faults[key] = row = new Row();
        }

        row.Frames++;
        if (fitsAlone)
        {
            row.FitsAlone++;
        }

        // A non-finite progress still counts the frame but leaves the window untouched.
        if (float.IsFinite(progress))
        {
            // For example, progress 0.4 and then 0.2 gives a window of 0.2..0.4.
            row.First = Math.Min(row.First, progress);
            row.Last = Math.Max(row.Last, progress);
        }

        if (float.IsFinite(worst))
        {
            row.Worst = Math.Max(row.Worst, worst);
        }
    }

    /// <summary>Frames carrying a locked anchor for <paramref name="family"/>.</summary>
    public int FramesOf(string family)
    {
        var frames = 0;
        foreach (var (key, counts) in _clips)
        {
            // Only capped clip rows are summed, so this can fall short of Frames once the clip cap
            // is hit.
            if (string.Equals(key.Family, family, StringComparison.Ordinal))
            {
                frames += counts[0];
            }
        }

        return frames;
    }

    /// <summary>Every clip tallied, whether or not it mismatched, with its frames and the
    /// count of each off outcome, per family and clip.</summary>
    public IReadOnlyList<GripClipCount> Clips
    {
        get
        {
            // Ordinal ordering keeps the output stable across cultures and runs.
            return [.. _clips
                .OrderBy(pair => pair.Key.Family, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Clip, StringComparer.Ordinal)
                .Select(pair => new GripClipCount(
                    pair.Key.Family,
                    pair.Key.Clip,
                    pair.Value[(int)GripOutcome.Held],
                    pair.Value[(int)GripOutcome.Refused],
                    pair.Value[(int)GripOutcome.OffSettled],
                    pair.Value[(int)GripOutcome.OffBlending]))];
        }
    }

    /// <summary>The recorded fault rows, by family, clip and stage, then outcome descending.</summary>
    public IReadOnlyList<GripFault> FaultRows
    {
        get
        {
            return [.. _faults
                .OrderBy(pair => pair.Key.Family, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Clip, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Stage)
                .ThenByDescending(pair => pair.Key.Outcome)
                .Select(pair => new GripFault(
                    pair.Key.Family,
                    pair.Key.Clip,
                    pair.Key.Stage,
                    pair.Key.Outcome,
                    pair.Value.Frames,
                    float.IsFinite(pair.Value.First) ? pair.Value.First : 0f,
                    float.IsFinite(pair.Value.Last) ? pair.Value.Last : 0f,
                    pair.Value.FitsAlone,
                    pair.Value.Worst))];
        }
    }

    /// <summary>One line with the run's totals, then per family its frames and off counts.</summary>
    public string Summary()
    {
        var perFamily = _clips
            .GroupBy(pair => pair.Key.Family, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => string.Create(
                CultureInfo.InvariantCulture,
                $"{group.Key}={group.Sum(pair => pair.Value[(int)GripOutcome.Held])}/{group.Sum(pair => pair.Value[(int)GripOutcome.OffSettled] + pair.Value[(int)GripOutcome.OffBlending])}"));

        return string.Create(
            CultureInfo.InvariantCulture,
            $"frames={Frames} refused={Refused} off={OffSettled} blendOff={OffBlending} {string.Join(' ', perFamily)}")
            .TrimEnd();
    }

    public void Reset()
    {
        _clips.Clear();
        _faults.Clear();
        // Clearing both maps also frees the row caps for the next run.
        OffBlending = OffSettled = Refused = Frames = 0;
    }

    private sealed class Row
    {
        public int Frames;
        public int FitsAlone;
        public float Worst;
        /// <summary>
        /// Infinite sentinels let the first finite progress set both ends of the window.
        /// </summary>
        public float First = float.PositiveInfinity;
        public float Last = float.NegativeInfinity;
    }
}
