/*
 * Maps each class id to captions for the Active skills it starts with, read from classes.json and
 * skills.json. Lookups ignore case, and an unknown id yields an empty list.
 */
using System.Text.Json;
namespace Talnodor.TopDown.Aldeto;
public sealed class ClassSkillCatalog{public IReadOnlyList<SkillCaption> ForClass(string id)=>_classes.GetValueOrDefault(id,Array.Empty<SkillCaption>());public static ClassSkillCatalog Load(string root){var catalog=new ClassSkillCatalog();try{var options=new JsonDocumentOptions{CommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true};using JsonDocument skillsDocument=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"skills.json")),options),classesDocument=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"classes.json")),options);var skillsByID=skillsDocument.RootElement.EnumerateArray().ToDictionary(skill=>skill.GetProperty("id").GetInt32(),skill=>skill);
// The caption slot is the skill's position in startingSkills, and unknown or non-Active entries
// also count toward it. So a class starting with a passive skill and then an active one gets a
// caption only for slot 1. Classes without startingSkills get no entry.
foreach(var @class in classesDocument.RootElement.EnumerateArray()){if(!@class.TryGetProperty("startingSkills",out var starting))continue;var slots=new List<SkillCaption>();var i=0;foreach(var skillIdElement in starting.EnumerateArray()){if(skillsByID.TryGetValue(skillIdElement.GetInt32(),out var skill)&&skill.GetProperty("kind").GetString()=="Active")slots.Add(new(i,skill.GetProperty("name").GetString()??"Skill",skill.TryGetProperty("description",out var d)?d.GetString()??"":""));i++;}
// A repeated class id, compared case-insensitively, replaces the earlier list.
catalog._classes[@class.GetProperty("id").GetString()??""]=slots;}
}catch(Exception ex)when(ex is IOException or JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException){catalog._classes.Clear();}return catalog;}
readonly Dictionary<string,IReadOnlyList<SkillCaption>> _classes=new(StringComparer.OrdinalIgnoreCase);}
