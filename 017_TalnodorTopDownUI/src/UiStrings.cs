/*
 * Holds the UI's fixed wording in one replaceable table with English defaults, and formats
 * templated entries such as the health line using invariant culture.
 */
namespace Talnodor.TopDown.UI;

using System;
using System.Globalization;

/// <summary>Fixed UI wording, isolated as records for a future localisation layer.</summary>
public sealed record UiStrings
{
    /// <summary>Active table; assign before presenting on another thread.</summary>
    public static UiStrings Current { get => _current; set => _current = value ?? new(); }

    /// <summary>
    /// The Current setter replaces null with a fresh default table, so readers never get null.
    /// </summary>
    private static UiStrings _current = new();
    public string Unavailable { get; init; } = "Unavailable";
    public string Follow { get; init; } = "Follow";
    public string Following { get; init; } = "Following";
    public string FollowBlocked { get; init; } = "Follow teammates while waiting to respawn";
    public string Health { get; init; } = "Health {0:0} / {1:0}";
    public string InspectionHelp { get; init; } = "Hover a unit for health. Alt + left click selects without attacking or using a tool. Select again to clear. Follow is available to the Master and to fallen challengers watching a teammate. Home restores your camera. Wheel zooms only over the arena.";
    public string TraitCap { get; init; } = "max {0} %";
    public string MeterMinimum { get; init; } = "min {0} %";

    public static string Fill(string template, params object[] values)
    {
        // Fill(Health, 37.6f, 100f) gives "Health 38 / 100". A malformed template, or one
        // referring to more values than were passed, comes back unchanged instead of throwing.
        try { return string.Format(CultureInfo.InvariantCulture, template, values); }
        catch (FormatException) { return template; }
    }
}
