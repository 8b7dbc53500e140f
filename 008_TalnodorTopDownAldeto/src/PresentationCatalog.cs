using System;
using System.IO;
using BrileTec.Shared.GameData;

namespace Talnodor.TopDown.Aldeto;

/// <summary>Definition catalog used to present embedded server snapshot identifiers before join content is available.</summary>
public static class PresentationCatalog
{
    // Authored baseline used only to label built-in server IDs while the shared catalog holds no skills.
    private static readonly Lazy<GameDataCatalog> Offline = new(() =>
    {
        var catalog = new GameDataCatalog();
        string directory = Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1");
        // A missing folder falls back to defaults, but a folder that fails to load throws, and
        // Lazy keeps that exception for later reads.
        if (Directory.Exists(directory) && !catalog.TryLoadFromDirectory(directory, out string message))
        {
            throw new InvalidDataException("Cannot load presentation definitions: " + message);
        }
        catalog.EnsureDefaults();
        return catalog;
    });

    /// <summary>
    /// Checked on every access: the shared catalog wins as soon as it holds any skill.
    /// </summary>
    public static GameDataCatalog Current
        => GameDataCatalog.Shared.Skills.Count > 0 ? GameDataCatalog.Shared : Offline.Value;
}
