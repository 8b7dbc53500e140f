/*
 * Provides a single room for capturing effect references. Go records the page and reloads that
 * room. _navigating blocks further Go calls until the engine calls SetDesign for the load, and
 * SetDesign then places a new EffectLabScreen that reads Page.
 */
namespace Galtarex.Game;

/// <summary>A single disposable room for exact effect-window reference captures.</summary>
public sealed class EffectLabRooms : TalvoVia.RoomData
{
    public const string Lab = "effectlab";

    /// <summary>
    /// Negative pages are clamped to 0. There is no upper bound here, and the screen wraps pages
    /// with a modulo.
    /// </summary>
    public EffectLabRooms(int page) => Page = Math.Max(0, page);
    public int Page { get; private set; }

    /// <summary>
    /// Returns false and ignores the page while an earlier load has not yet reached SetDesign.
    /// </summary>
    public bool Go(int page)
    {
        if (_navigating) return false;
        _navigating = true;
        Page = Math.Max(0, page);
        TalvoVia.Game.ActiveGame.LoadRoom(Lab);
        return true;
    }
    public void Close() => TalvoVia.Game.ActiveGame.Close();
    public override IReadOnlyList<string> GetRooms() => [Lab];
    public override void SetDesign(string roomName)
    {
        // Clears the pending flag for whatever room is being designed, before the room check.
        _navigating = false;
        if (roomName == Lab) PutInstance(new EffectLabScreen(this), -800);
    }
    private bool _navigating;
}
