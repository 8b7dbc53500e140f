/*
 * On each frame, Escape closes the game, and PageUp or PageDown moves to the previous or next
 * page, wrapping at either end. DrawGUI draws the effect sheet for the current page and prints the
 * sheet's report to the console the first time that report is non-empty for this instance.
 */
using TalvoVia;
using Talnodor.TopDown.ElvoLin;
using SFML.Window;

namespace Galtarex.Game;

/// <summary>Owns navigation while the sheet owns immutable window data and presentation labels.</summary>
public sealed class EffectLabScreen : GameObject
{
    private readonly EffectLabRooms _rooms;
    private bool _reported;
    private readonly SkillEffectSheet _sheet = new(GameAssets.BoldFont, GameAssets.MainFont);

    public EffectLabScreen(EffectLabRooms rooms) : base("", false)
    {
        _rooms = rooms;
        Depth = -800;
    }
    public static int PageCount => SkillEffectSheet.PageCount;

    public override void Loop()
    {
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) _rooms.Close();
        else
        {
            var step = (Engine.IsKeyPressed(Keyboard.Key.PageDown) ? 1 : 0) - (Engine.IsKeyPressed(Keyboard.Key.PageUp) ? 1 : 0);
            // Page % PageCount folds any out-of-range page back into range, and adding PageCount
            // keeps the result non-negative. For example, with 4 pages on page 0, PageUp gives (0
            // - 1 + 4) % 4 = 3. Pressing both keys together cancels out.
            if (step != 0) _rooms.Go((_rooms.Page % PageCount + step + PageCount) % PageCount);
        }
    }

    public override void Draw() { }
    public override void DrawGUI()
    {
        _sheet.Draw(Engine, _rooms.Page);
        // The report can be empty on early frames. The flag is set only once there is text, so the
        // report prints once for each screen instance.
        if (_reported || _sheet.Report.Length == 0) return;
        _reported = true;
        Console.WriteLine(_sheet.Report);
    }
}
