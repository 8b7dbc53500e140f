using TalvoVia;
using System.Collections.Generic;

namespace Galtarex.Game;

/// <summary>The standalone rig-authoring room. It spawns no match and serves no match data.</summary>
public sealed class RigLabRooms : RoomData
{
    /// <summary>The lab's single room.</summary>
    public const string Lab = "riglab";

    /// <summary>
    /// Set by Go and cleared when the room is designed again, so a second Go before the reload
    /// lands is refused.
    /// </summary>
    private bool _navigating;

    /// <param name="benchmark">Print settled frame-time statistics and quit.</param>
    public RigLabRooms(int page, bool benchmark = false)
    {
        Page = System.Math.Max(0, page);
        Benchmark = benchmark;
    }

    /// <summary>Collect settled frame times, print a summary, quit.</summary>
    public bool Benchmark { get; }

    /// <summary>The catalogue page being authored. Only one room ever exists, so a change goes
    /// through <see cref="Go"/> and reloads it; the rebuilt screen then reads the new page.</summary>
    public int Page { get; private set; }

    /// <summary>Change page. Reloads the room so the catalogues, the coverage and the menu all
    /// rebuild from the new <see cref="Page"/>; only one room ever exists, so this cannot recurse.</summary>
    public bool Go(int page)
    {
        // A page change is already pending; refusing keeps the first requested page.
        if (_navigating)
        {
            return false;
        }

        _navigating = true;
        // Negative pages clamp to zero, matching the constructor.
        Page = System.Math.Max(0, page);
        TalvoVia.Game.ActiveGame.LoadRoom(Lab);
        return true;
    }

    /// <summary>Quit.</summary>
    public void Close()
    {
        TalvoVia.Game.ActiveGame.Close();
    }

    public override IReadOnlyList<string> GetRooms()
    {
        return [Lab];
    }

    public override void SetDesign(string roomName)
    {
        // Clear the guard first so the rebuilt screen can navigate again.
        _navigating = false;
        if (roomName == Lab)
        {
            // Only the lab name gets a screen; any other name yields an empty room.
            PutInstance(new RigLabScreen(this), -800);
        }
    }
}
