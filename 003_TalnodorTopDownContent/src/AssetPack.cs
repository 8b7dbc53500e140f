using System.Security.Cryptography;
using System.Text.Json;
namespace Talnodor.TopDown.Content;
/// <summary>
/// Resolves content ids to asset bytes. Revision changes whenever the resolved content may have
/// changed, so consumers reload only then.
/// </summary>
public interface IAssetResolver
{
 string Revision { get; }
 bool TryResolve(string id, out ResolvedAsset asset);
}
/// <summary>
/// One asset as the pack manifest describes it: its file, relative to the manifest, and its named
/// attachment points ("origin" is implicit).
/// </summary>
public sealed record AssetDefinition(string File)
{
 public Dictionary<string,AssetPoint> Attachments { get; init; } = new(StringComparer.Ordinal);
}
/// <summary>A resolved asset: its definition and its bytes.</summary>
public sealed record ResolvedAsset(AssetDefinition Definition, ReadOnlyMemory<byte> Data)
{
 public Stream OpenRead() => new MemoryStream(Data.ToArray(), writable: false);
}
/// <summary>
/// The pack manifest: schema version 1 and the assets by id.
/// </summary>
public sealed record AssetPackManifest
{
 public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);
 public int SchemaVersion { get; init; } = 1;
 public Dictionary<string,AssetDefinition> Assets { get; init; } = new(StringComparer.Ordinal);
}
/// <summary>
/// The asset pack shipped beside the binaries, at content/assets/asset-pack.json. Its revision is
/// the manifest's SHA-256, so a changed pack reads as a new revision.
/// </summary>
public sealed class BundledContent : IAssetResolver
{
 private readonly string _directory;
 private readonly AssetPackManifest _manifest;
 private BundledContent(string directory, AssetPackManifest manifest, string revision) { _directory=directory; _manifest=manifest; Revision=revision; }
 public string Revision { get; }
 /// <summary>
 /// The pack under <paramref name="root"/> (the binaries' folder when null), or null when none is
 /// shipped. A manifest that exists but does not parse, or names another schema, throws.
 /// </summary>
 public static BundledContent? OpenOptional(string? root)
 {
  string directory=Path.Combine(root ?? AppContext.BaseDirectory,"content","assets");
  string path=Path.Combine(directory,"asset-pack.json");
  if(!File.Exists(path)) return null;
  byte[] bytes=File.ReadAllBytes(path);
  AssetPackManifest manifest=JsonSerializer.Deserialize<AssetPackManifest>(bytes,AssetPackManifest.JsonOptions) ?? throw new InvalidDataException("Empty asset pack manifest.");
  if(manifest.SchemaVersion!=1||manifest.Assets==null) throw new InvalidDataException("Invalid asset pack manifest.");
  return new BundledContent(directory,manifest,Convert.ToHexStringLower(SHA256.HashData(bytes)));
 }
 /// <summary>
 /// Unknown ids, and ids whose file is missing, do not resolve.
 /// </summary>
 public bool TryResolve(string id, out ResolvedAsset asset)
 {
  asset=null!;
  if(id==null||!_manifest.Assets.TryGetValue(id,out AssetDefinition? definition)||definition?.File==null) return false;
  string file=Path.Combine(_directory,definition.File);
  if(!File.Exists(file)) return false;
  asset=new ResolvedAsset(definition,File.ReadAllBytes(file));
  return true;
 }
}
