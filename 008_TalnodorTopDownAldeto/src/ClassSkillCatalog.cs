/*
 * Builds a per-class list of captions for starting active skills from skills.json and classes.json
 * under a root folder. Lookups by class id ignore case, and an unknown id yields an empty list.
 */
using System.Text.Json;
namespace Talnodor.TopDown.Aldeto;
public sealed class ClassSkillCatalog
{
    readonly Dictionary<string, IReadOnlyList<SkillCaption>> _classes = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<SkillCaption> ForClass(string id) => _classes.GetValueOrDefault(id, []);
    public static ClassSkillCatalog Load(string root)
    {
        var result = new ClassSkillCatalog();
        try
        {
            // Comments and trailing commas are accepted in both files.
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            using var skills = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "skills.json")), options);
            using var classes = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "classes.json")), options);
            // A repeated skill id makes ToDictionary throw ArgumentException, which empties the
            // whole catalog.
            var skillById = skills.RootElement.EnumerateArray().ToDictionary(s => s.GetProperty("id").GetInt32());
            foreach (var definition in classes.RootElement.EnumerateArray())
            {
                // Classes with no startingSkills get no entry, so ForClass returns an empty list
                // for them.
                if (!definition.TryGetProperty("startingSkills", out var starters)) continue;
                var captions = new List<SkillCaption>();
                int slot = 0;
                foreach (var wire in starters.EnumerateArray())
                {
                    if (skillById.TryGetValue(wire.GetInt32(), out JsonElement skill)
                        && skill.GetProperty("kind").GetString() == "Active")
                        captions.Add(new(slot, skill.GetProperty("name").GetString() ?? "Skill", skill.TryGetProperty("description", out var d) ? d.GetString() ?? "" : ""));
                    // The slot advances for every listed skill, including ones skipped as missing
                    // or not Active, so the slot keeps its position in the list. For starters [5,
                    // 9, 12] where 9 is not Active, the captions get slots 0 and 2.
                    slot++;
                }
                // A later class with the same id replaces the earlier one.
                result._classes[definition.GetProperty("id").GetString() ?? ""] = captions;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            // On any of these errors the catalog is emptied rather than left half filled; other
            // exception types propagate.
            result._classes.Clear();
        }
        return result;
    }
}
public sealed record SkillCaption(int Slot, string Name, string Description);
