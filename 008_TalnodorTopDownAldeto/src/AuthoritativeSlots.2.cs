/*
 * Turns authoritative world snapshots into hotbar and equipment slot states for the UI. Skill and
 * item definitions load once in the constructor. Each Read picks the player's UI state out of a
 * snapshot, resolves hotbar skill ids and item templates against those definitions, and replaces
 * Actions and Equipment. That state is cached, so a snapshot without UI state reuses it until the
 * tick goes backwards, the snapshot is null or the player changes.
 */
using System.Globalization;
using System.Text.Json;
using Talnodor.TopDown.UI;
using BrileTec.Simulation.Snapshot;
namespace Talnodor.TopDown.Aldeto;
public sealed class AuthoritativeSlots:IActionStateSource,IEquipmentStateSource
{public IReadOnlyList<ActionSlotState> Actions{get;private set;}=Array.Empty<ActionSlotState>();
public IReadOnlyList<EquipmentSlotState> Equipment{get;private set;}=Array.Empty<EquipmentSlotState>();
readonly Dictionary<int,SkillInfo> _skills=[];readonly Dictionary<int,(string Name,string? Icon)> _items=[];
BrileTec.Shared.Networking.PlayerUiStatePlayerSnapshot? _lastState;int _lastTick,_playerId;readonly ClassSkillCatalog _classes;
/// <summary>
/// Missing files, bad JSON, entries lacking id or templateId, or a repeated id throw out of the
/// constructor. Cost takes manaCost and falls back to energyCost.
/// </summary>
public AuthoritativeSlots(string gameDataRoot){_classes=ClassSkillCatalog.Load(gameDataRoot);var options=new JsonDocumentOptions{CommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true};using(var skills=JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDataRoot,"skills.json")),options))foreach(var skill in skills.RootElement.EnumerateArray())_skills.Add(skill.GetProperty("id").GetInt32(),new(Text(skill,"name")??"Skill",Text(skill,"description")??"",Text(skill,"iconAsset"),Number(skill,"cooldownSeconds"),Number(skill,"manaCost")??Number(skill,"energyCost")));using var itemsDocument=JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDataRoot,"items.json")),options);foreach(var item in itemsDocument.RootElement.EnumerateArray())_items.Add(item.GetProperty("templateId").GetInt32(),(Text(item,"name")??"Item",item.TryGetProperty("visual",out var visualElement)?Text(visualElement,"iconAsset"):null));}
public void Read(WorldStateSnapshot? snapshot,int playerId,string classId,IReadOnlyList<string> bindings,int tickRate=50)
{ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);if(snapshot==null||snapshot.Tick<_lastTick||_playerId!=playerId)_lastState=null;
_playerId=playerId;_lastTick=snapshot?.Tick??-1;var publicState=snapshot?.PlayerUiState;if(publicState!=null){_lastState=null;foreach(var player in publicState.Players)if(player.PlayerId==playerId){_lastState=player;break;}}
var state=_lastState;IReadOnlyList<SkillCaption> skillSlots=_classes.ForClass(classId);var actions=new List<ActionSlotState>(bindings.Count);
for(var slot=0;slot<bindings.Count;slot++){var skillId=state!=null&&state.Value.SkillHotbar is {} skillHotbar&&slot<skillHotbar.Count?(int?)skillHotbar[slot]:null;var caption=skillSlots.FirstOrDefault(s=>s.Slot==slot);
// Cooldown ticks convert to seconds, so 75 ticks at the default rate of 50 gives 1.5. A negative
// count or a missing entry gives null.
SkillInfo? info=skillId is>0?_skills.GetValueOrDefault(skillId.Value):null;var cooldown=state!=null&&state.Value.SkillCooldownTicks is {} cooldownTicks&&slot<cooldownTicks.Count&&cooldownTicks[slot]>=0?(float?)cooldownTicks[slot]/tickRate:null;
// Skill id 0 marks an empty slot and, like a running cooldown, disables it; otherwise enabled
// stays null. The name falls back from the skill definition to this slot's class caption, then to
// Empty.
var enabled=skillId==0||cooldown is>0?false:(bool?)null;actions.Add(new(slot,skillId==0?"Empty":info?.Name??caption?.Name??"Empty",bindings[slot],info?.Icon,info?.Description??caption?.Description,enabled,cooldown,info?.Cooldown,info?.Cost,null));}
// An unknown template id yields a default tuple, so the name falls back to Item and the icon is
// null.
Actions=actions;Equipment=state?.Equipment?.Select(item=>{var template=_items.GetValueOrDefault(item.ItemTemplateId);return new EquipmentSlotState(item.Slot.ToString(),item.IsEmpty?"Empty":template.Name??"Item",item.IsEmpty?null:item.ItemTemplateId.ToString(CultureInfo.InvariantCulture),template.Icon)
;}).ToArray()??Array.Empty<EquipmentSlotState>();}
static string? Text(JsonElement e,string name)=>e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
static float? Number(JsonElement e,string name)=>e.TryGetProperty(name,out var v)&&v.TryGetSingle(out var n)&&float.IsFinite(n)?n:null;
sealed record SkillInfo(string Name,string Description,string? Icon,float? Cooldown,float? Cost);
}
