using System.Text.Json;
using CombatCore.Attacks;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Which catalog items a figure wears. Players wear the art of their equipped item templates, named by
/// each item's "visual": {"rigItem": ...} in the game data's items.json; agents wear their kit's starter
/// items with the kit's art for their weapon type.
/// </summary>
public sealed class AldetoItemArtResolver
{
    readonly Dictionary<int, string> _art = new();

    public AldetoItemArtResolver(string gameDataFolder)
    {
        string path = Path.Combine(gameDataFolder, "items.json");
        if (!File.Exists(path)) return;
        try
        {
            using var items = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            foreach (var item in items.RootElement.EnumerateArray())
                if (item.TryGetProperty("templateId", out var id) && id.TryGetInt32(out int templateId) &&
                    item.TryGetProperty("visual", out var visual) && visual.ValueKind == JsonValueKind.Object &&
                    visual.TryGetProperty("rigItem", out var art) && art.ValueKind == JsonValueKind.String)
                    _art[templateId] = art.GetString()!;
        }
        catch (JsonException exception)
        {
            global::Talnodor.TopDown.Core.FrameworkDiagnostics.Warn($"Item art in '{path}' is unusable: {exception.Message}");
        }
    }

    /// <summary>The weapon family of a weapon template's art, or null when it has none.</summary>
    public string? WeaponFamilyOf(int weaponTemplateId, ModularRigCatalog? catalog) =>
        catalog is not null && Item(catalog, weaponTemplateId) is { } item ? WeaponFamily.Parse(item.Animation) : null;

    /// <summary>The catalog items of a player's equipment, skipping empty slots and templates without art.</summary>
    public IReadOnlyList<string> ResolvePlayer(ModularRigCatalog catalog, int weapon, int offhand, int armor, int helmet) =>
        new[] { armor, helmet, weapon, offhand }
            .Where(id => id > 0 && _art.TryGetValue(id, out var key) && catalog.Items.ContainsKey(key))
            .Select(id => _art[id]).ToArray();

    /// <summary>The kit's starter items, with its weapon items replaced by the art for this weapon type.</summary>
    public static IReadOnlyList<string> ResolveAgent(ModularRigCatalog catalog, ModularRigKit kit, WeaponType weaponType)
    {
        var items = kit.DefaultItems
            .Where(id => !(catalog.Items.TryGetValue(id, out var item) && item.ItemSlot == "weapon")).ToList();
        if (kit.WeaponItems.TryGetValue(weaponType.ToString(), out var weapon) && catalog.Items.ContainsKey(weapon))
            items.Add(weapon);
        return items;
    }

    /// <summary>The kit's weapon art for an agent's weapon type, or null.</summary>
    public static ModularRigItem? AgentWeapon(ModularRigCatalog catalog, ModularRigKit kit, WeaponType weaponType) =>
        kit.WeaponItems.TryGetValue(weaponType.ToString(), out var key) && catalog.Items.TryGetValue(key, out var item) ? item : null;

    ModularRigItem? Item(ModularRigCatalog catalog, int templateId) =>
        _art.TryGetValue(templateId, out var key) && catalog.Items.TryGetValue(key, out var item) ? item : null;
}
