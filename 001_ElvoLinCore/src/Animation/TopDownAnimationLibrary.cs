/*
 * Loads the built-in top-down project from an embedded JSON resource and parses it with
 * ElvoLinJson.
 */
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;

namespace ElvoLin.Core.Animation;

/// <summary>Versioned source library for the built-in compact top-down actor.</summary>
public static class TopDownAnimationLibrary
{
    public const string Id = "elvolin-topdown-compact";
    public const int Version = 1;
    public static ElvoLinProject CreateProject()
    {
        // A missing resource throws at once instead of returning a null project.
        using var resource = typeof(TopDownAnimationLibrary).Assembly.GetManifestResourceStream("ElvoLin.TopDownAnimationLibrary.json") ?? throw new InvalidOperationException("The generated top-down library is missing.");
        using var reader = new StreamReader(resource);
        return ElvoLinJson.Load(reader.ReadToEnd());
    }
}
