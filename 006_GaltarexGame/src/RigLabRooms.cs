using TalvoVia;
using Talnodor.TopDown.ElvoLin;

namespace Galtarex.Game;

/// <summary>The grammar-and-moves–first rig preview set, in library order.</summary>
public static class RigSet
{
    public static IReadOnlyList<RigDefinition> All { get; } = new[]
    {
        new RigDefinition("humanoid", "humanoid.json", "humanoid.contract.json", "galtarex_humanoid"),
        new RigDefinition("quadruped", "quadruped.json", "quadruped.contract.json", "galtarex_quadruped"),
        new RigDefinition("spider", "spider.json", "spider.contract.json", "galtarex_spider"),
    };
}

/// <summary>
/// The dev-only rig preview, deliberately outside the shipped game (no match, lobby, or profile
/// behavior): one finished-scene room, one named screen, and stepping through the rig set.
/// </summary>
public sealed class RigLabRooms : RoomData
{
    public const string Lab = "riglab";
    private bool _navigating;

    public RigLabRooms(int page, bool benchmark = false)
    {
        // Negative pages become 0. There is no upper bound against RigSet.All here.
        Page = Math.Max(0, page);
        Benchmark = benchmark;
    }

    public bool Benchmark { get; }

    /// <summary>Current page into <see cref="RigSet.All"/>; survives room rebuilds.</summary>
    public int Page { get; private set; }

    /// <summary>Rebuild the scene on another rig. False while a rebuild is pending.</summary>
    public bool Go(int page)
    {
        // Refuses a second navigation until SetDesign runs for the requested room load.
        if (_navigating)
        {
            return false;
        }

        _navigating = true;
        Page = Math.Max(0, page);
        TalvoVia.Game.ActiveGame.LoadRoom(Lab);
        return true;
    }

    public void Close() => TalvoVia.Game.ActiveGame.Close();

    public override IReadOnlyList<string> GetRooms() => new[] { Lab };

    public override void SetDesign(string roomName)
    {
        // Cleared on every room design, so any completed load reopens navigation.
        _navigating = false;
        if (roomName == Lab)
        {
            this.PutInstance(new RigLabScreen(this), -800);
        }
    }
}
