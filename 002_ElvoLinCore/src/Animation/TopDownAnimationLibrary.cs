using System;using System.IO;using System.Reflection;
using ElvoLin.Core.Models;
using ElvoLin.Core.Serialization;
namespace ElvoLin.Core.Animation;
/// <summary>Provenance for the bundled original compact top-down library; it is data, not a source importer.</summary>
public static class TopDownAnimationLibrary
{
    public const string Id="elvolin-topdown-compact";
    public const int Version=1;

    /// <summary>Creates an independent editable copy, so project edits neither mutate the bundled library nor other projects.</summary>
    public static ElvoLinProject CreateProject()
    {
        // The name must match the embedded resource's logical name, or this throws.
        using var stream=typeof(TopDownAnimationLibrary).Assembly.GetManifestResourceStream("ElvoLin.TopDownAnimationLibrary.json")??throw new InvalidOperationException("The generated top-down library is missing.");
        using var reader=new StreamReader(stream);
        // The resource is read and parsed on every call, and nothing is cached.
        return ElvoLinJson.Load(reader.ReadToEnd());
    }
}
