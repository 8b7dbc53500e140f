using SFML.Window;

namespace Galtarex.Game;

/// <summary>
/// The movement keys by layout name: "wasd" (QWERTY) or "zqsd" (AZERTY). Move lists up, left, down,
/// right; Arrows the same order; Tool is the key beside the movement keys that cycles the master's tool.
/// </summary>
public static class KeyboardLayout
{
    private static string? _chosen;

    /// <summary>The layout in use: the chosen one, or by the system language when none is chosen.</summary>
    public static string Current => _chosen ?? (GameLanguages.DetectSystem() == "fr" ? "zqsd" : "wasd");

    /// <summary>"wasd" or "zqsd" (any case); null for anything else, which means automatic.</summary>
    public static string? Normalize(string? layout) => layout?.Trim().ToLowerInvariant() switch
    {
        "wasd" => "wasd",
        "zqsd" => "zqsd",
        _ => null,
    };

    /// <summary>Chooses the layout; null (or an unknown name) follows the system again.</summary>
    public static void Use(string? layout) => _chosen = Normalize(layout);

    public static IReadOnlyList<Keyboard.Key> Move => Current == "zqsd"
        ? [Keyboard.Key.Z, Keyboard.Key.Q, Keyboard.Key.S, Keyboard.Key.D]
        : [Keyboard.Key.W, Keyboard.Key.A, Keyboard.Key.S, Keyboard.Key.D];

    public static IReadOnlyList<Keyboard.Key> Arrows { get; } =
        [Keyboard.Key.Up, Keyboard.Key.Left, Keyboard.Key.Down, Keyboard.Key.Right];

    public static IReadOnlyList<Keyboard.Key> Tool => [Current == "zqsd" ? Keyboard.Key.A : Keyboard.Key.Q];

    public static string MoveChord => (Current == "zqsd" ? "ZQSD" : "WASD") + " / ↑←↓→";

    public static string ToolChord => Current == "zqsd" ? "A" : "Q";
}
