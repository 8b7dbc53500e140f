/*
 * Exports native history facts into a queue in batches, keeping under one directory a store/scope
 * binding file, a resumable scan cursor, and a protected projection per fact. ExportAsync runs one
 * call at a time and checks the binding. It skips facts up to the cursor, derives a deterministic
 * id for each later fact and asks the policy to prepare a qualified event. It then validates the
 * event, persists its projection and enqueues it. Facts already projected are re-enqueued from
 * disk once their source digest matches, and facts the policy declines leave a withheld marker
 * file.
 */
namespace Talnodor.Platform.Sdk.Documentation;
using System.Security.Cryptography;using System.Text;using System.Text.Json;

public sealed record DocumentationHistoryExportResult(int Enqueued,int Withheld,bool LimitReached)
{
 public DocumentationHistoryExportStatus Status { get; init; }
}

public sealed class DocumentationHistoryNativeExporter(
 DocumentationHistoryQueue queue,
 IDocumentationHistoryExportPolicy policy,
 Guid storeId, Guid? instanceId,string scopeKey,string projectionRoot,
 IDocumentationHistoryProtection protection) {
 /// <summary>
 /// Serializes exports within this instance; the lock file opened with FileShare.None below also
 /// excludes other handles to the same directory.
 /// </summary>
 private readonly SemaphoreSlim gate=new(1,1);
 public async Task<DocumentationHistoryExportResult> ExportAsync(
  IDocumentationHistoryNativeSource source,CancellationToken ct,int limit=50) {
  if(storeId==Guid.Empty || string.IsNullOrWhiteSpace(scopeKey))
   throw new ArgumentException("Export store and scope required.");
  if(limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
  await gate.WaitAsync(ct).ConfigureAwait(false);
  try{
   await queue.BindAsync(storeId,scopeKey,ct).ConfigureAwait(false);
   Directory.CreateDirectory(projectionRoot);
   using FileStream projectionLock=new(Path.Combine(projectionRoot,".projection.lock"),
    FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
   string binding=JsonSerializer.Serialize(
    new DocumentationHistoryBinding(storeId,scopeKey),
    NativeExportJsonContext.Default.DocumentationHistoryBinding);
   string bindingPath=Path.Combine(projectionRoot,"binding.json");
   if(File.Exists(bindingPath)){
    string stored=await File.ReadAllTextAsync(bindingPath,ct).ConfigureAwait(false);
    // Compares decrypted plaintext, so a directory bound to a different store or scope is rejected
    // before anything is read or written.
    if(protection.Unprotect(stored)!=binding)
     throw new InvalidDataException("Native projections belong to another account/store.");
   } else await WriteAsync(bindingPath,binding,ct).ConfigureAwait(false);
   string cursorPath=Path.Combine(projectionRoot,"scan.json");
   string after=File.Exists(cursorPath)
    ? protection.Unprotect(await File.ReadAllTextAsync(cursorPath,ct).ConfigureAwait(false))
    : "none";
   // The cursor holds either "none" or the 32-hex "N" form of the last fact handled.
   if(after!="none" && !Guid.TryParseExact(after,"N",out _))
    throw new InvalidDataException("Native scan checkpoint unreadable.");
   bool seeking=after!="none";
   string last="none";
   int enqueued=0,scanned=0;
   await foreach(var n in source.ReadAsync(ct).WithCancellation(ct).ConfigureAwait(false)){
    if(string.IsNullOrWhiteSpace(n.NativeKey))
     throw new InvalidDataException("Native fact identity missing.");
    Guid id=Identity(storeId,n.Engine,n.Profile,n.RunId,n.NativeKey);
    // Skips facts up to and including the cursor fact; if that id never appears, every fact is
    // skipped and the cursor resets to "none".
    if(seeking){ if(id.ToString("N")==after) seeking=false; continue; }
    // Counts facts past the cursor: with limit 50, facts 1–50 are handled and the 51st stops the
    // run, saving the 50th's id so the next call resumes after it.
    if(scanned++>=limit){
     await WriteAsync(cursorPath,last,ct,true).ConfigureAwait(false);
     return new(enqueued,Withheld(),true);
    }
    var metadata=new DocumentationHistoryEvent(
     1,id,id,id,1,storeId,instanceId,
     n.Engine,n.Profile,n.RunId,n.Kind,n.CreatedUtc,n.OccurredUtc,null,
     n.Provenance,
     new DocumentationHistoryPrivacy("metadata-only","unqualified",
      DocumentationHistoryProtocol.Digest(DocumentationHistoryContent.Empty),
      new('0',64)),
     DocumentationHistoryContent.Empty);
    DocumentationHistoryProtocol.Validate(metadata);
    // Hashes the whole candidate, so any later change to the fact is caught when its projection is
    // found.
    string sourceDigest=Convert.ToHexStringLower(SHA256.HashData(
     JsonSerializer.SerializeToUtf8Bytes(n,NativeExportJsonContext.Default.DocumentationHistoryCandidate)));
    string path=Path.Combine(projectionRoot,id.ToString("N")+".json");
    string holdPath=Path.Combine(projectionRoot,id.ToString("N")+".withheld");
    if(File.Exists(path)){
     string stored=await File.ReadAllTextAsync(path,ct).ConfigureAwait(false);
     var existing=JsonSerializer.Deserialize(protection.Unprotect(stored),
      NativeExportJsonContext.Default.DocumentationNativeProjection)
      ?? throw new InvalidDataException("Native projection unreadable.");
     if(existing.SourceSha256!=sourceDigest)
      throw new InvalidDataException("Native fact changed after projection; review required.");
     // Re-enqueues the stored event but does not count it in enqueued.
     await queue.EnqueueAsync(existing.Event,ct).ConfigureAwait(false);
     if(File.Exists(holdPath)) File.Delete(holdPath);
     last=id.ToString("N");
     continue;
    }
    DocumentationHistoryEvent? e=
     await policy.PrepareAsync(scopeKey,metadata,n.LocalContent,ct).ConfigureAwait(false);
    if(e is null){
     await WriteAsync(holdPath,sourceDigest,ct,true).ConfigureAwait(false);
     last=id.ToString("N");
     continue;
    }
    // Record equality after restoring Privacy and Content means the policy may change only those
    // two fields, and it must replace the "unqualified" receipt.
    if(e with{Privacy=metadata.Privacy,Content=metadata.Content}!=metadata
     || e.Privacy.ReceiptId=="unqualified")
     throw new InvalidDataException(
      "Privacy adapter changed native identity/provenance or supplied no qualification.");
    DocumentationHistoryProtocol.Validate(e);
    // The projection is persisted before enqueueing, so a failure afterwards leads a later run to
    // re-enqueue it from disk.
    await WriteAsync(path,JsonSerializer.Serialize(
     new DocumentationNativeProjection(sourceDigest,e),
     NativeExportJsonContext.Default.DocumentationNativeProjection),ct).ConfigureAwait(false);
    await queue.EnqueueAsync(e,ct).ConfigureAwait(false);
    if(File.Exists(holdPath)) File.Delete(holdPath);
    enqueued++; last=id.ToString("N");
   }
   await WriteAsync(cursorPath,"none",ct,true).ConfigureAwait(false);
   return new(enqueued,Withheld(),false);
  } finally { gate.Release(); }
 }
 private async Task WriteAsync(string path,string plaintext,
  CancellationToken ct,bool overwrite=false){
  // A unique temp name with CreateNew keeps concurrent writes from colliding; the finally removes
  // the temp file if the move never happened.
  string t=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{
   await using(FileStream f=new(t,FileMode.CreateNew,FileAccess.Write,
    FileShare.None,4096,FileOptions.WriteThrough)){
    byte[] e=Encoding.UTF8.GetBytes(protection.Protect(plaintext));
    await f.WriteAsync(e,ct).ConfigureAwait(false); f.Flush(true);
   } File.Move(t,path,overwrite);
  } finally { if(File.Exists(t)) File.Delete(t); }
 }
 /// <summary>
 /// Length prefixes keep parts unambiguous: ("ab","c") gives "2:ab1:c" while ("a","bc") gives
 /// "1:a2:bc"; the first 16 hash bytes form the Guid.
 /// </summary>
 private static Guid Identity(Guid store,params string[] parts){
  string v=store.ToString("N")+string.Concat(parts.Select(p=>p.Length+":"+p));
  return new(SHA256.HashData(Encoding.UTF8.GetBytes(v)).AsSpan(0,16));
 }
 /// <summary>
 /// Counts every marker in the directory, including ones left by earlier runs.
 /// </summary>
 private int Withheld()=>Directory.EnumerateFiles(projectionRoot,"*.withheld").Count();
}
internal sealed record DocumentationNativeProjection(
 string SourceSha256,DocumentationHistoryEvent Event);
