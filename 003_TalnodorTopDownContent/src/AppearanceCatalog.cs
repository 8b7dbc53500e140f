/*
 * Loads a JSON catalog of material styles and part-based appearances through an asset resolver,
 * checks it, and finds appearances by ID or mapped key. Read resolves the catalog asset,
 * deserializes it with the shared manifest JSON options, and then runs Validate. Validate throws
 * InvalidDataException at the first bad entry. It checks materials first so that parts can refer
 * to them, then appearances and their parts, then mappings against the collected appearance IDs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Talnodor.TopDown.Content;
public sealed record MaterialStyle(string Id, string Base, string? Shade = null, string? Highlight = null);
public sealed record AppearancePart(string Slot, string Asset, string Attachment = "origin", int Layer = 0, string? Material = null,
 float UnitsPerPixel = .01f, bool Mirror = false);
public sealed record AppearanceDefinition(string Id, AppearancePart[] Parts);
public sealed record AppearanceCatalog
{
 [JsonPropertyName("schemaVersion")]public int SchemaVersion { get; init; } = 1;
 public MaterialStyle[] Materials { get; init; } = [];
 public AppearanceDefinition[] Appearances { get; init; } = [];
 public Dictionary<string,string> Mappings { get; init; } = new(StringComparer.Ordinal);
 public static AppearanceCatalog Read(IAssetResolver assets, string id = "appearance-catalog")
 {
  if (!assets.TryResolve(id,out ResolvedAsset a)) throw new KeyNotFoundException("Missing appearance catalog: "+id);
  using Stream s=a.OpenRead();
  AppearanceCatalog c=JsonSerializer.Deserialize<AppearanceCatalog>(s,AssetPackManifest.JsonOptions) ?? throw new InvalidDataException("Empty appearance catalog.");
  c.Validate(assets); return c;
 }
 public AppearanceDefinition? Find(string gameIdOrAppearance)
 { string id=Mappings.GetValueOrDefault(gameIdOrAppearance,gameIdOrAppearance); return Appearances.FirstOrDefault(a=>a.Id==id); }
 public void Validate(IAssetResolver assets)
 {
  // An explicit JSON null can replace the empty defaults, so null collections are rejected here.
  if(SchemaVersion!=1||Materials==null||Appearances==null||Mappings==null) throw new InvalidDataException("Invalid appearance catalog.");
  var mats=new HashSet<string>(StringComparer.Ordinal);
  // The material IDs collected here are what part Material references are checked against below.
  foreach(MaterialStyle m in Materials) if(m==null||string.IsNullOrWhiteSpace(m.Id)||!mats.Add(m.Id)||!Color(m.Base)||(m.Shade!=null&&!Color(m.Shade))||(m.Highlight!=null&&!Color(m.Highlight))) throw new InvalidDataException("Materials need a unique ID and RGB base, with optional shade and highlight.");
  var appearanceIds=new HashSet<string>(StringComparer.Ordinal);
  foreach(AppearanceDefinition a in Appearances)
  {
   if(a==null||string.IsNullOrWhiteSpace(a.Id)||!appearanceIds.Add(a.Id)||a.Parts==null) throw new InvalidDataException("Invalid or duplicate appearance.");
   foreach(AppearancePart p in a.Parts)
   {
    if(p==null||string.IsNullOrWhiteSpace(p.Slot)||string.IsNullOrWhiteSpace(p.Asset)||!float.IsFinite(p.UnitsPerPixel)||p.UnitsPerPixel<=0||!assets.TryResolve(p.Asset,out ResolvedAsset ra))
     throw new InvalidDataException("Unresolved part in "+a.Id+".");
    // "origin" needs no entry, but any other attachment name must exist on the resolved asset's
    // definition.
    if((p.Attachment!="origin"&&!ra.Definition.Attachments.ContainsKey(p.Attachment))||(p.Material!=null&&!mats.Contains(p.Material))) throw new InvalidDataException("Unresolved attachment or material in "+a.Id+".");
   }
  }
  // Mapping values must name an appearance directly, so Find follows at most one mapping.
  foreach(KeyValuePair<string,string> m in Mappings) if(string.IsNullOrWhiteSpace(m.Key)||!appearanceIds.Contains(m.Value)) throw new InvalidDataException("Unresolved appearance mapping: "+m.Key+".");
 }
 /// <summary>
 /// Only "#RRGGBB" passes, with hex digits in either case, e.g. "#a1B2c3"; "#abc" fails on length.
 /// </summary>
 private static bool Color(string value)=>value != null && value.Length==7 && value[0]=='#' && value[1..].All(Uri.IsHexDigit);
}
