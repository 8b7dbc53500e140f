/*
 * Binds the shared widget drawing to this game's fonts, theme and accent colour, with fixed
 * heights for buttons and toggles.
 */
using Talnodor.TopDown.Talnodor.UI;

namespace Galtarex.Game;

internal sealed class UiWidgets:Talnodor.TopDown.Talnodor.UI.UiWidgets{
    /// <summary>
    /// Button and Toggle differ only in which of these heights they pass.
    /// </summary>
    public const float ButtonHeight=44;
    public const float ToggleHeight=34;
    public const float ButtonGap=8;

    public UiWidgets():base(GameAssets.MainFont,GameAssets.MediumFont,UiTheme.Widgets){}
    public void Button(UiButton button,float x,float y,float width)=>DrawButton(button,x,y,width,ButtonHeight,UiTheme.Accent);
    public void Toggle(UiButton button,float x,float y,float width)=>DrawButton(button,x,y,width,ToggleHeight,UiTheme.Accent);
    /// <summary>The same widget at a height of the caller's choosing.</summary>
    public void Sized(UiButton button,float x,float y,float width,float height)=>DrawButton(button,x,y,width,height,UiTheme.Accent);
}
