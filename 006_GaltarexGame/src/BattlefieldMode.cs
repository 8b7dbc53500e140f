namespace Galtarex.Game;

/// <summary>The panel the home screen shows; Browse is the home itself (or the room list while browsing).</summary>
public enum BattlefieldMode
{
    Browse,
    Solo,
    Friends,
    Settings,
    Create,
    Joining,
    Admission,
}
