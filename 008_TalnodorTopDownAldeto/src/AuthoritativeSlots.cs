/*
 * Loads skill and item metadata from JSON files under a game data root. Each Read then rebuilds
 * the hotbar action slots and equipment slots from the player's entry in a world snapshot. The
 * player's last UI state is kept across snapshots that carry no UI state. Class skill captions
 * stand in when a skill id has no metadata.
 */
using System.Globalization;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;
using Talnodor.TopDown.UI;
using System.Text;
using System.Text.Json;

namespace Talnodor.TopDown.Aldeto;
public sealed class AuthoritativeSlots : IActionStateSource, IEquipmentStateSource {
  private readonly Dictionary<int, SkillInfo> _skills = [];
  private readonly Dictionary<int, (string Name, string? Icon)> _items = [];
  private readonly ClassSkillCatalog _classes;
  private PlayerUiStatePlayerSnapshot? _lastState;
  private int _lastTick, _playerId;
  public IReadOnlyList<ActionSlotState> Actions { get; private set; } = [];
  public IReadOnlyList<EquipmentSlotState> Equipment { get; private set; } = [];
  public AuthoritativeSlots(string gameDataRoot) {
    _classes=ClassSkillCatalog.Load(gameDataRoot);
    // Dictionary.Add throws on a duplicate id. Cost falls back to energyCost when manaCost is
    // absent or not a finite number.
    using var p=JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDataRoot,"skills.json")),new(){AllowTrailingCommas=true,CommentHandling=JsonCommentHandling.Skip});
    foreach(var s in p.RootElement.EnumerateArray())_skills.Add(s.GetProperty("id").GetInt32(),new(Text(s,"name")??"Skill",Text(s,"description")??"",Text(s,"iconAsset"),Number(s,"cooldownSeconds"),Number(s,"manaCost")??Number(s,"energyCost")));
    using var i=JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDataRoot,"items.json")),new(){AllowTrailingCommas=true,CommentHandling=JsonCommentHandling.Skip});
    foreach(var x in i.RootElement.EnumerateArray())_items.Add(x.GetProperty("templateId").GetInt32(),(Text(x,"name")??"Item",x.TryGetProperty("visual",out var v)?Text(v,"iconAsset"):null));
  }
  public void Read(WorldStateSnapshot? snapshot,int playerId,string classId,IReadOnlyList<string> bindings,int tickRate=AldetoSession.TickRate) {
    if(tickRate<=0)throw new ArgumentOutOfRangeException(nameof(tickRate));
    // The cached state is dropped on a null snapshot, an earlier tick, or a different player.
    if(snapshot==null||snapshot.Tick<_lastTick||_playerId!=playerId)_lastState=null;
    _playerId=playerId; _lastTick=snapshot?.Tick??-1;
    // A snapshot with UI state replaces the cache, leaving it null if the player is absent from
    // it.
    var s=snapshot?.PlayerUiState; if(s!=null){_lastState=null;foreach(var p in s.Players)if(p.PlayerId==playerId){_lastState=p;break;}}
    var state=_lastState; var captions=_classes.ForClass(classId);
    var list=new List<ActionSlotState>(bindings.Count);
    // Skill id 0 means an empty slot, which is named "Empty" and marked not ready. Cooldown ticks
    // become seconds, so 30 ticks at rate 20 gives 1.5. Ready is false while a cooldown remains
    // and null otherwise.
    for(int slot=0;slot<bindings.Count;slot++){var id=state?.SkillHotbar is {} h&&slot<h.Count?h[slot]:(int?)null;var cap=captions.FirstOrDefault(s=>s.Slot==slot);var info=id is > 0?_skills.GetValueOrDefault(id.Value):null;var ticksLeft=state?.SkillCooldownTicks is {} cd&&slot<cd.Count&&cd[slot]>=0?(float?)cd[slot]/tickRate:null;var ready=id is 0||ticksLeft is > 0f?(bool?)false:null;list.Add(new(slot,id is 0?"Empty":info?.Name??cap?.Name??"Empty",bindings[slot],info?.Icon,info?.Description??cap?.Description,ready,ticksLeft,info?.Cooldown,info?.Cost));}
    Actions=list;
    // An unknown template gives a default tuple, so the name falls back to "Item".
    Equipment=[.. (state?.Equipment??[]).Select(e=>{var t=_items.GetValueOrDefault(e.ItemTemplateId);return new EquipmentSlotState(e.Slot.ToString(),e.IsEmpty?"Empty":t.Name??"Item",e.IsEmpty?null:e.ItemTemplateId.ToString(CultureInfo.InvariantCulture),t.Icon);})];
  }
  private static string? Text(JsonElement e,string n)=>e.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
  /// <summary>
  /// Rejects values that are missing, not numeric, or not finite.
  /// </summary>
  private static float? Number(JsonElement e,string n)=>e.TryGetProperty(n,out var v)&&v.TryGetSingle(out var x)&&float.IsFinite(x)?x:null;
  private sealed record SkillInfo(string Name,string Description,string? Icon,float? Cooldown,float? Cost);
}
