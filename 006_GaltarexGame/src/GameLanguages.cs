using System.Globalization;

namespace Galtarex.Game;

/// <summary>One language the client ships: its tag (the catalog's file name), its own name and its culture.</summary>
public sealed record GameLanguage(string Tag, string NativeName, string CultureName);

/// <summary>The languages the client offers, in the order the settings screen steps through them.</summary>
public static class GameLanguages
{
    public static IReadOnlyList<GameLanguage> All { get; } =
    [
        new("en", "English", "en-US"),
        new("tr", "Türkçe", "tr-TR"),
        new("fr", "Français", "fr-FR"),
    ];

    public static bool IsSupported(string? tag) => Normalize(tag) is not null;

    /// <summary>The shipped tag for <paramref name="tag"/> ("FR", " fr-CA " give "fr"); null when unset or not shipped.</summary>
    public static string? Normalize(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        var primary = tag.Trim().Split('-', '_')[0];
        return All.FirstOrDefault(language => string.Equals(language.Tag, primary, StringComparison.OrdinalIgnoreCase))?.Tag;
    }

    /// <summary>The system's language when shipped, else English.</summary>
    public static string DetectSystem() => Normalize(CultureInfo.CurrentUICulture.Name) ?? "en";

    /// <summary>The shipped language for a tag; English for any other.</summary>
    public static GameLanguage Find(string? tag) => All.First(language => language.Tag == (Normalize(tag) ?? "en"));
}
