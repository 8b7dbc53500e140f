using System.Text.Json;

namespace Galtarex.Host.Serve;

public sealed partial class PublicSeatPlanEvidence
{
    /// <summary>
    /// The class ids installed beside the binaries (GameData/Phase1/classes.json), read without a
    /// simulation so replay validation does not depend on the caller's catalog. Null when the file
    /// is missing or unreadable, which fails the payload closed.
    /// </summary>
    private static string[]? ReadInstalledClasses()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1", "classes.json");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var ids = new List<string>();
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                if (entry.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    ids.Add(id.GetString()!);
            }
            return ids.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
