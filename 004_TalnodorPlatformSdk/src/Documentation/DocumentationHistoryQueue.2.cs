/*
 * Keeps documentation history in protected JSON files under one root and exchanges it with a
 * remote transport. EnqueueAsync drops validated events into an outbox. SynchronizeAsync uploads
 * up to 50 outbox events that have no receipt yet and stores the checked receipts. It then
 * downloads one page from the saved cursor, applies retention tombstones, files imports into the
 * inbox or quarantine, saves the new cursor and acknowledges it. Every operation holds both an
 * in-process semaphore and an exclusive lock file, and every file passes through the protection
 * layer on read and write.
 */
namespace Talnodor.Platform.Sdk.Documentation;

using System.Text.Json;

public sealed class DocumentationHistoryQueue {
 readonly string root;
 readonly IDocumentationHistoryProtection protection;
 /// <summary>
 /// Serializes callers within this process, while the lock file taken by Lease excludes other
 /// processes.
 /// </summary>
 readonly SemaphoreSlim gate=new(1,1);
 public DocumentationHistoryQueue(string root,IDocumentationHistoryProtection protection){this.root=Path.GetFullPath(root);this.protection=protection??throw new ArgumentNullException(nameof(protection));}
 public async Task EnqueueAsync(DocumentationHistoryEvent value,CancellationToken ct=default){
  DocumentationHistoryProtocol.Validate(value);
  await gate.WaitAsync(ct).ConfigureAwait(false);
  // Enqueuing the same event again does nothing, but a different event with the same id throws.
  try{using var _=Lease();WriteOnce(PathFor("outbox",value.EventId),value);}finally{gate.Release();}
 }
 public async Task SynchronizeAsync(Guid storeId,IDocumentationHistoryTransport transport,CancellationToken ct=default){
  if(storeId==Guid.Empty)throw new ArgumentException("Store identity required.");
  await gate.WaitAsync(ct).ConfigureAwait(false);
  try{using var _=Lease();
   if(string.IsNullOrWhiteSpace(transport.ScopeKey))throw new InvalidDataException("Authenticated history scope required.");
   // The binding is written once, so a later sync with a different store or scope key throws and
   // the root stays tied to its first pairing.
   WriteOnce(Path.Combine(root,"binding.json"),new DocumentationHistoryBinding(storeId,transport.ScopeKey));
   // File names are event ids in hex, so ordinal sorting gives the same batch order on every run.
   var names=Directory.Exists(Path.Combine(root,"outbox"))?Directory.EnumerateFiles(Path.Combine(root,"outbox"),"*.json").Order(StringComparer.Ordinal).ToArray():[];
   var batch=names.Select(Read<DocumentationHistoryEvent>).Where(e=>!File.Exists(PathFor("receipts",e.EventId))).Take(50).ToArray();
   foreach(var value in batch){DocumentationHistoryProtocol.Validate(value);if(value.StoreId!=storeId)throw new InvalidDataException("History queue belongs to another source store.");}
   if(batch.Length>0){
    var receipts=await transport.UploadAsync(batch,ct).ConfigureAwait(false);
    // The transport must return one receipt per uploaded event with no repeated ids, otherwise
    // nothing is recorded.
    if(receipts is null||receipts.Length!=batch.Length||receipts.Select(r=>r.EventId).Distinct().Count()!=batch.Length)throw new InvalidDataException("Incomplete or duplicate history acknowledgement.");
    // Each receipt must repeat the event's operation id and content digest and carry one of the
    // four known statuses.
    foreach(var value in batch){var r=receipts.SingleOrDefault(r=>r.EventId==value.EventId);if(r is null||r.OperationId!=value.OperationId||r.EventSha256!=DocumentationHistoryProtocol.Digest(value)||r.Status is not ("received"or "conflict"or "quarantined"or "expired"))throw new InvalidDataException("History acknowledgement identity mismatch.");}
    // Receipts are stored only after every check passes, so a rejected acknowledgement leaves the
    // whole batch to be uploaded again.
    foreach(var receipt in receipts)WriteOnce(PathFor("receipts",receipt.EventId),receipt);
   }
   var checkPath=Path.Combine(root,"checkpoint.json");
   string? from=File.Exists(checkPath)?Read<DocumentationHistoryCheckpoint>(checkPath).Cursor:null;
   var page=await transport.DownloadAsync(from,ct).ConfigureAwait(false);
   // The page must start at the cursor that was requested, name a next cursor and hold at most 50
   // items.
   if(page.BeforeCursor!=from||string.IsNullOrWhiteSpace(page.NextCursor)||page.Items is null||page.Items.Length>50)throw new InvalidDataException("History page does not match the durable cursor.");
   // Tombstones are handled before the import loop, so other items on this page for the same
   // record are stored already expired.
   foreach(var cleanup in page.Items.Where(x=>x.Event.Kind=="tombstone")){
    DocumentationHistoryProtocol.Validate(cleanup.Event);
    if(cleanup.Authoritative||cleanup.Status!="expired"||cleanup.Event.Content.HasQuestionOrAnswer||!cleanup.Event.Privacy.ReceiptId.StartsWith("retention:",StringComparison.Ordinal))throw new InvalidDataException("Unrecognized history retention marker.");
    WriteOnce(PathFor("tombstones",cleanup.Event.RecordId),new DocumentationHistoryCheckpoint("expired"));
    ExpireImportedCopies(cleanup.Event.RecordId);
   }
   foreach(var item in page.Items){
    DocumentationHistoryProtocol.Validate(item.Event);
    if(item.Notes is null||item.Notes.Length>20||item.Notes.Any(n=>n is null||n.Length>2000))throw new InvalidDataException("History import notes exceed the transfer limit.");
    var local=File.Exists(PathFor("tombstones",item.Event.RecordId))?ExpireImport(item):item;
    // Authority claims are downgraded to quarantined copies, and notes are cut to 18 plus one.
    // With 20 notes this gives 19, and a later conflict note brings the total to 20, the import
    // limit.
    var safe=!local.Authoritative?local:local with{Authoritative=false,Status="quarantined",Notes=[.. local.Notes.Take(18),"Remote authority claim retained as an imported copy; it cannot become a local original."]};
    var path=PathFor("inbox",safe.Event.EventId);
    // An existing inbox copy with different content is never overwritten. The conflicting version
    // goes to quarantine under an id taken from the first 32 hex digits of its digest, so the same
    // conflict is stored only once.
    if(File.Exists(path)&&DocumentationHistoryProtocol.Digest(Read<DocumentationHistoryImport>(path))!=DocumentationHistoryProtocol.Digest(safe)){
     var conflict=safe with{Status="conflict",Authoritative=false,Notes=[.. safe.Notes.Take(19),"Conflicting imported event preserved separately; the existing copy was not overwritten."]};
     Guid id=Guid.ParseExact(DocumentationHistoryProtocol.Digest(conflict)[..32],"N");
     WriteOnce(PathFor("quarantine",id),conflict);
    }else WriteOnce(path,safe);
   }
   // The cursor is saved before acknowledging, so if acknowledgement fails, the next sync still
   // resumes from the new cursor.
   Write(checkPath,new DocumentationHistoryCheckpoint(page.NextCursor));
   await transport.AcknowledgeAsync(new DocumentationHistoryAcknowledgement(storeId,page.NextCursor),ct).ConfigureAwait(false);
  }finally{gate.Release();}
 }
 /// <summary>
 /// Rewrites stored copies of the record that still hold content. This uses Write because the
 /// content changes.
 /// </summary>
 void ExpireImportedCopies(Guid record){foreach(var area in new[]{"inbox","quarantine"}){var dir=Path.Combine(root,area);if(!Directory.Exists(dir))continue;foreach(var file in Directory.EnumerateFiles(dir,"*.json")){var old=Read<DocumentationHistoryImport>(file);if(old.Event.RecordId==record&&old.Event.Content.HasQuestionOrAnswer)Write(file,ExpireImport(old));}}}
 /// <summary>
 /// Clears question, answer and citations, adds a retention receipt id and hashes the stripped
 /// content again. Imports that carry no content are returned unchanged.
 /// </summary>
 static DocumentationHistoryImport ExpireImport(DocumentationHistoryImport value)
  => value.Event.Content.HasQuestionOrAnswer?value with{Status="expired",Authoritative=false,Notes=["Shared question/answer expired; native originals remain independent."],Event=value.Event with{Content=value.Event.Content with{Question=null,Answer=null,Citations=Array.Empty<string>()},Privacy=value.Event.Privacy with{ReceiptId="retention:"+value.Event.EventId.ToString("N"),PayloadSha256=DocumentationHistoryProtocol.Digest(value.Event.Content with{Question=null,Answer=null,Citations=Array.Empty<string>()})}}}:value;
 FileStream Lease(){Directory.CreateDirectory(root);return new FileStream(Path.Combine(root,".history.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
 string PathFor(string area,Guid id)=>Path.Combine(root,area,id.ToString("N")+".json");
 /// <summary>
 /// A null deserialization result throws instead of returning a default value.
 /// </summary>
 T Read<T>(string path){var value=JsonSerializer.Deserialize<T>(protection.Unprotect(File.ReadAllText(path)),DocumentationHistoryProtocol.Type<T>());return value??throw new InvalidDataException("Invalid protected history record.");}
 void WriteOnce<T>(string path,T value){if(File.Exists(path)){if(DocumentationHistoryProtocol.Digest(Read<T>(path))!=DocumentationHistoryProtocol.Digest(value))throw new InvalidDataException("Existing history event has different content.");return;}Write(path,value);}
 /// <summary>
 /// Data goes to a unique temp file that is flushed to disk and then moved over the target, so
 /// readers see either the old or the new complete record; a leftover temp file is deleted.
 /// </summary>
 void Write<T>(string path,T value){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var plain=JsonSerializer.Serialize(value,DocumentationHistoryProtocol.Type<T>());var data=protection.Protect(plain);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(System.Text.Encoding.UTF8.GetBytes(data));stream.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
