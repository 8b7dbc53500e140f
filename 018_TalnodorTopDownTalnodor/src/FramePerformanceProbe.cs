/*
 * Collects frame times when TOPDOWN_PERFORMANCE_REPORT names a file. Each room change inserts a
 * Marker object whose GUI draw calls Completed, which timestamps the frame. Dispose writes the
 * window size, frame-time statistics and allocated bytes to that path as JSON. The warm-up count
 * of 120 and the sample cap of 1800 are fixed.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using TalvoVia;
using SFML.Window;

namespace Talnodor.TopDown.Talnodor;

/// <summary>
/// Opt-in, bounded, typed frame sample. It measures completed frames at the end of GUI drawing
/// after a 120-frame warm-up, keeps at most 1800 samples, and writes one report when disposed.
/// </summary>
public sealed class FramePerformanceProbe : IDisposable
{
    private readonly Game _game;
    private readonly string _path;
    private readonly List<double> _frames = new(1800);
    private long _lastFrame;
    private long _allocationStart;
    private long _allocationEnd;
    private Marker? _marker;
    private int _seen;
    private uint _width;
    private uint _height;
    private bool _disposed;

    private FramePerformanceProbe(Game game, string path)
    {
        _game = game;
        _path = Path.GetFullPath(path);
        game.RoomChanged += Attach;
    }

    public static FramePerformanceProbe? FromEnvironment(Game game)
    {
        var path = Environment.GetEnvironmentVariable("TOPDOWN_PERFORMANCE_REPORT");
        return string.IsNullOrWhiteSpace(path) ? null : new(game, path);
    }

    private void Attach(string room)
    {
        _marker?.Sprite.Dispose();
        _marker = new(this);
        _game.RoomData.PutInstance(_marker, short.MinValue);
        // Clearing the last timestamp leaves the first frame in a new room unmeasured, so the gap
        // across the room change is not counted as a frame.
        _lastFrame = 0;
    }

    private void Completed()
    {
        var now = Stopwatch.GetTimestamp();
        // Allocation counting starts at the 121st completed frame. The first timing sample is the
        // interval from that frame to the 122nd.
        if (_seen++ == 120) _allocationStart = GC.GetTotalAllocatedBytes(false);
        if (_seen > 121 && _lastFrame != 0 && _frames.Count < 1800)
        {
            _frames.Add(Stopwatch.GetElapsedTime(_lastFrame, now).TotalMilliseconds);
            // The end allocation total updates only with each kept sample, so it stops moving once
            // 1800 samples are stored.
            _allocationEnd = GC.GetTotalAllocatedBytes(false);
        }
        _lastFrame = now;
        _width = _game.Window.Size.X;
        _height = _game.Window.Size.Y;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _game.RoomChanged -= Attach;
        _marker?.Sprite.Dispose();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new
        {
            width = _width,
            height = _height,
            frames = _frames.Count,
            warmup = 120,
            milliseconds = Describe(_frames),
            location = "end of GUI draw",
            allocationBytes = _frames.Count == 0 ? 0 : _allocationEnd - _allocationStart,
            measuredWorldMutation = false,
            deterministicSimulation = true
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static object Describe(List<double> samples)
    {
        if (samples.Count == 0) return new { average = 0.0, p95 = 0.0, fps = 0.0 };
        samples.Sort();
        var average = samples.Average();
        // Uses a nearest-rank index into the sorted list; for example, 1800 samples give index
        // 1799 × 0.95 = 1709.05, truncated to 1709.
        var p95 = samples[(int)((samples.Count - 1) * .95)];
        return new { average, p95, fps = 1000 / average };
    }

    private sealed class Marker(FramePerformanceProbe owner) : GameObject("")
    {
        public override void Draw() { }
        public override void DrawGUI() => owner.Completed();
    }
}
