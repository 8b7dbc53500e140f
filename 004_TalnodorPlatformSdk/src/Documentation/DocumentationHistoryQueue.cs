/*
 * Keeps a local, encrypted-at-rest history store: it queues outgoing events in an outbox, uploads
 * them, and records receipts for them. It also pulls remote pages into inbox, quarantine and
 * raw-quarantine areas, tracking a durable download cursor. Every public call takes the in-process
 * semaphore and then an exclusive lock file before it touches disk. All records pass through Read
 * and Write, which unprotect and protect JSON, and most go through WriteOnce, so an existing
 * record can be rewritten only with identical content. Retention tombstones, expiry sweeps and
 * quarantine reprocessing all strip question and answer content from imported copies without
 * touching locally created events.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Talnodor.Platform.Sdk.Documentation;
/// <summary>
/// The semaphore serializes calls made through this instance, and the lock file from Lease
/// serializes access to the same root from other instances or processes.
/// </summary>
public sealed class DocumentationHistoryQueue{private readonly string root;private readonly IDocumentationHistoryProtection protection;private readonly TimeProvider clock;private readonly SemaphoreSlim gate=new(1,1);public DocumentationHistoryQueue(string root,IDocumentationHistoryProtection protection):this(root,protection,null){}
/// <summary>
/// The root is made absolute once, so later relative-path resolution cannot drift; a null clock
/// falls back to the system clock.
/// </summary>
public DocumentationHistoryQueue(string root,IDocumentationHistoryProtection protection,TimeProvider? clock){this.root=Path.GetFullPath(root);this.protection=protection??throw new ArgumentNullException(nameof(protection));this.clock=clock??TimeProvider.System;}
/// <summary>
/// Binding goes through WriteOnce, so the first store and scope pair sticks; binding again with a
/// different pair throws instead of replacing it.
/// </summary>
public async Task BindAsync(Guid storeId,string scopeKey,CancellationToken ct=default){if(storeId==Guid.Empty||string.IsNullOrWhiteSpace(scopeKey))throw new ArgumentException("History account/store required.");await gate.WaitAsync(ct).ConfigureAwait(false);try{using var _=Lease();WriteOnce(Path.Combine(root,"binding.json"),new DocumentationHistoryBinding(storeId,scopeKey));}finally{gate.Release();}}
/// <summary>
/// The outbox file is named by EventId, so enqueueing the same event twice is a no-op, while a
/// different event reusing that id throws.
/// </summary>
public async Task EnqueueAsync(DocumentationHistoryEvent value,CancellationToken ct=default){DocumentationHistoryProtocol.Validate(value);await gate.WaitAsync(ct).ConfigureAwait(false);try{using var _=Lease();WriteOnce(PathFor("outbox",value.EventId),value);}finally{gate.Release();}}
public Task SynchronizeAsync(Guid storeId,IDocumentationHistoryTransport transport,CancellationToken ct=default)=>SynchronizeAsync(storeId,transport,ct,false);
/// <summary>
/// The binding is rewritten with the transport's scope through WriteOnce, so synchronizing with
/// another store or another authenticated scope than the first binding fails before anything is
/// uploaded.
/// </summary>
public async Task SynchronizeAsync(Guid storeId,IDocumentationHistoryTransport transport,CancellationToken ct,bool uploadOnly){if(storeId==Guid.Empty)throw new ArgumentException("Store identity required.");await gate.WaitAsync(ct).ConfigureAwait(false);try{using var _=Lease();if(string.IsNullOrWhiteSpace(transport.ScopeKey))throw new InvalidDataException("Authenticated history scope required.");WriteOnce(Path.Combine(root,"binding.json"),new DocumentationHistoryBinding(storeId,transport.ScopeKey));
// Outbox files are taken in ordinal filename order and must be named by an N-format Guid, or the
// whole sync throws. Entries that already have a receipt are skipped, and at most MaxBatchCount
// are read.
var outbox=Directory.Exists(Path.Combine(root,"outbox"))?Directory.EnumerateFiles(Path.Combine(root,"outbox"),"*.json").Order(StringComparer.Ordinal).ToArray():[];var pending=outbox.Where(path=>{var id=Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),"N",out var parsed)?parsed:throw new InvalidDataException("Invalid history outbox identity.");return !File.Exists(PathFor("receipts",id));}).Take(DocumentationHistoryProtocol.MaxBatchCount).Select(Read<DocumentationHistoryEvent>).ToArray();
foreach(var value in pending){DocumentationHistoryProtocol.Validate(value);if(value.StoreId!=storeId)throw new InvalidDataException("History queue belongs to another source store.");}
// The acknowledgements must have the same count as the batch, with distinct ids, and each pending
// event must find a receipt with its operation id, its digest and an accepted status. Those checks
// make the acknowledged ids exactly the batch ids, so writing one receipt per acknowledgement
// retires exactly the uploaded events.
if(pending.Length>0){var acknowledgements=await transport.UploadAsync(pending,ct).ConfigureAwait(false);if(acknowledgements==null||acknowledgements.Length!=pending.Length||acknowledgements.Select(r=>r.EventId).Distinct().Count()!=pending.Length)throw new InvalidDataException("Incomplete or duplicate history acknowledgement.");foreach(var value in pending){var receipt=acknowledgements.SingleOrDefault(r=>r.EventId==value.EventId);if(receipt==null||receipt.OperationId!=value.OperationId||receipt.EventSha256!=DocumentationHistoryProtocol.Digest(value)||receipt.Status is not("received" or "conflict" or "quarantined" or "expired"))throw new InvalidDataException("History acknowledgement identity mismatch.");}foreach(var receipt in acknowledgements)WriteOnce(PathFor("receipts",receipt.EventId),receipt);}
if(uploadOnly)return;
// The cursor sent is the one last committed to checkpoint.json, or null on first sync. A transport
// that also implements the raw interface is asked for a raw page, whose decoded items are copied
// into a regular page.
var cursorPath=Path.Combine(root,"checkpoint.json");var cursor=File.Exists(cursorPath)?Read<DocumentationHistoryCheckpoint>(cursorPath).Cursor:null;var rawPage=transport is IDocumentationHistoryRawTransport rawTransport?await rawTransport.DownloadRawAsync(cursor,ct).ConfigureAwait(false):null;var page=rawPage==null?await transport.DownloadAsync(cursor,ct).ConfigureAwait(false):new DocumentationHistoryPage(rawPage.BeforeCursor,rawPage.NextCursor,rawPage.Items.ToArray());ct.ThrowIfCancellationRequested();
// The page must continue from the exact cursor that was sent and must name a next cursor. Its
// decoded items plus raw quarantined items may total at most 50.
if(page.BeforeCursor!=cursor||string.IsNullOrWhiteSpace(page.NextCursor)||page.Items==null||page.Items.Length+(rawPage?.Quarantined.Length??0)>50)throw new InvalidDataException("History page does not match the durable cursor.");
// Tombstones are handled before any item so that the item loop below already sees their tombstone
// files. A marker is accepted only if it is non-authoritative, expired, has no question or answer,
// and carries a receipt id starting with "retention:".
foreach(var tombstone in page.Items.Where(x=>x.Event.Kind=="tombstone")){DocumentationHistoryProtocol.Validate(tombstone.Event);if(tombstone.Authoritative||tombstone.Status!="expired"||tombstone.Event.Content.HasQuestionOrAnswer||!tombstone.Event.Privacy.ReceiptId.StartsWith("retention:",StringComparison.Ordinal))throw new InvalidDataException("Unrecognized history retention marker.");WriteOnce(PathFor("tombstones",tombstone.Event.RecordId),new DocumentationHistoryCheckpoint("expired"));ExpireImportedCopies(tombstone.Event.RecordId);}
// Notes are capped at 20 entries of 2000 characters so that the appends below, taking 18 or 19
// notes plus one, never exceed 20.
foreach(var imported in page.Items){DocumentationHistoryProtocol.Validate(imported.Event);if(imported.Notes==null||imported.Notes.Length>20||imported.Notes.Any(n=>n==null||n.Length>2000))throw new InvalidDataException("History import notes exceed the transfer limit.");
var retained=File.Exists(PathFor("tombstones",imported.Event.RecordId))?ExpireImport(imported):imported;
// A remote copy claiming authority is stored as quarantined and non-authoritative. For example, 20
// incoming notes become the first 18 plus this one, giving 19.
var inert=retained.Authoritative?(retained with{Authoritative=false,Status="quarantined",Notes=[..retained.Notes.Take(18),"Remote authority claim retained as an imported copy; it cannot become a local original."]}):retained;
// An identical copy already in the inbox makes WriteOnce a no-op. A differing copy leaves the
// inbox untouched and is saved in quarantine, under a Guid made from the first 32 characters of
// the conflict's own digest.
var path=PathFor("inbox",inert.Event.EventId);if(File.Exists(path)&&DocumentationHistoryProtocol.Digest(Read<DocumentationHistoryImport>(path))!=DocumentationHistoryProtocol.Digest(inert)){var conflict=inert with{Status="conflict",Authoritative=false,Notes=[..inert.Notes.Take(19),"Conflicting imported event preserved separately; the existing copy was not overwritten."]};var id=Guid.ParseExact(DocumentationHistoryProtocol.Digest(conflict)[..32],"N");WriteOnce(PathFor("quarantine",id),conflict);}else WriteOnce(path,inert);}
foreach(var opaque in rawPage?.Quarantined??Array.Empty<DocumentationHistoryOpaqueImport>()){
// The raw record's file name comes from the first 32 characters of its import hash. A previously
// stored receive time is kept, so re-downloading the record does not reset it.
var id=Guid.ParseExact(opaque.ImportSha256[..32],"N");var path=PathFor("quarantine-raw",id);var originalReceivedUtc=File.Exists(path)?Read<DocumentationHistoryOpaqueImport>(path).LocalReceivedUtc:clock.GetUtcNow();
// A payload that has already expired or whose record is tombstoned is stored without its raw JSON.
var retained=opaque with{LocalReceivedUtc=originalReceivedUtc??clock.GetUtcNow()};if(retained.ExpiresUtc<=clock.GetUtcNow()||File.Exists(PathFor("tombstones",opaque.RecordId)))retained=retained with{RawJson=null,Reason="expired-opaque-payload"};WriteOnce(path,retained);
}
// Called without a record id, this sweeps every raw quarantine entry for expiry and tombstones.
ExpireOpaqueCopies();
// The checkpoint is committed before the server is acknowledged, and acknowledged-cursor.json only
// after the acknowledgement succeeds. If acknowledging fails, the two files differ, and
// ObserveAsync reports that difference.
ct.ThrowIfCancellationRequested();Write(cursorPath,new DocumentationHistoryCheckpoint(page.NextCursor));await transport.AcknowledgeAsync(new DocumentationHistoryAcknowledgement(storeId,page.NextCursor),ct).ConfigureAwait(false);Write(Path.Combine(root,"acknowledged-cursor.json"),new DocumentationHistoryCheckpoint(page.NextCursor));}finally{gate.Release();}}
private void ExpireImportedCopies(Guid record){ExpireKnownCopiesOnly(record);ExpireOpaqueCopies(record);}
/// <summary>
/// A raw entry is expired when it matches the given record, has passed ExpiresUtc, or is already
/// tombstoned; a null record matches nothing. Each expired entry gets a tombstone, its known copies
/// are expired, and it is rewritten without its payload unless it is reprocessed or already in that
/// expired form.
/// </summary>
private void ExpireOpaqueCopies(Guid? record=null){var directory=Path.Combine(root,"quarantine-raw");if(!Directory.Exists(directory))return;foreach(var path in Directory.EnumerateFiles(directory,"*.json")){var value=Read<DocumentationHistoryOpaqueImport>(path);if(record==value.RecordId||value.ExpiresUtc<=clock.GetUtcNow()||File.Exists(PathFor("tombstones",value.RecordId))){WriteOnce(PathFor("tombstones",value.RecordId),new DocumentationHistoryCheckpoint("expired"));ExpireKnownCopiesOnly(value.RecordId);if(value.Reason!="reprocessed"&&(value.RawJson!=null||value.Reason!="expired-opaque-payload"))Write(path,value with{RawJson=null,Reason="expired-opaque-payload"});}}}
/// <summary>
/// Only inbox and quarantine copies that still hold a question or answer are rewritten, so repeated
/// sweeps leave already expired copies alone.
/// </summary>
private void ExpireKnownCopiesOnly(Guid record){foreach(var directory in new[]{"inbox","quarantine"}){var areaDirectory=Path.Combine(root,directory);if(!Directory.Exists(areaDirectory))continue;foreach(var path in Directory.EnumerateFiles(areaDirectory,"*.json")){var value=Read<DocumentationHistoryImport>(path);if(value.Event.RecordId==record&&value.Event.Content.HasQuestionOrAnswer)Write(path,ExpireImport(value));}}}
/// <summary>
/// Expired copies lose question, answer and citations and become non-authoritative. Their receipt
/// id takes the "retention:" form and their payload hash is recomputed from the stripped content,
/// so the copy stays internally consistent.
/// </summary>
private static DocumentationHistoryImport ExpireImport(DocumentationHistoryImport value){if(!value.Event.Content.HasQuestionOrAnswer)return value;var content=value.Event.Content with{Question=null,Answer=null,Citations=Array.Empty<string>()};return value with{Status="expired",Authoritative=false,Notes=["Shared question/answer expired; native originals remain independent."],Event=value.Event with{Content=content,Privacy=value.Event.Privacy with{ReceiptId="retention:"+value.Event.EventId.ToString("N"),PayloadSha256=DocumentationHistoryProtocol.Digest(content)}}};}
/// <summary>
/// The limit must be 1 to 50, and expiry runs first so listed entries reflect current retention.
/// Raw entries come first in ordinal order, excluding reprocessed ones, followed by quarantined or
/// conflicting imports until the limit is reached. Imported entries expire 90 days after creation
/// and are reported as still reprocessable only while they hold content and that date is in the
/// future.
/// </summary>
public async Task<IReadOnlyList<DocumentationHistoryQuarantineItem>> ReadQuarantineAsync(int limit=50,CancellationToken ct=default){if(limit is<1 or>50)throw new ArgumentOutOfRangeException(nameof(limit));await gate.WaitAsync(ct).ConfigureAwait(false);try{using var _=Lease();ExpireOpaqueCopies();var items=Directory.Exists(Path.Combine(root,"quarantine-raw"))?Directory.EnumerateFiles(Path.Combine(root,"quarantine-raw"),"*.json").Order(StringComparer.Ordinal).Select(Read<DocumentationHistoryOpaqueImport>).Where(value=>value.Reason!="reprocessed").Take(limit).Select(value=>value.Describe()).ToList():new List<DocumentationHistoryQuarantineItem>();foreach(var directory in new[]{"inbox","quarantine"}){var areaDirectory=Path.Combine(root,directory);if(!Directory.Exists(areaDirectory))continue;foreach(var path in Directory.EnumerateFiles(areaDirectory,"*.json")){if(items.Count==limit)break;var value=Read<DocumentationHistoryImport>(path);if(value.Status is "quarantined" or "conflict"){var item=value.Event;items.Add(new(item.EventId,item.RecordId,item.Engine,item.Profile,item.SchemaVersion,value.OriginAccountId??"unknown",item.OriginalCreatedUtc,value.ReceivedUtc,item.OriginalCreatedUtc.AddDays(90),DocumentationHistoryProtocol.Digest(item),$"imported-{value.Status}",item.Content.HasQuestionOrAnswer&&item.OriginalCreatedUtc.AddDays(90)>clock.GetUtcNow()){PublicationSha256=item.Provenance.PublicationSha256});}}}
return items;}finally{gate.Release();}}
/// <summary>
/// The identity must be 64 lowercase hex characters. Reprocessing needs an existing binding that
/// matches both the store and the revalidator's scope, and the bound scope key must end with ":"
/// plus the record's scope id.
/// </summary>
public async Task<DocumentationHistoryReprocessResult> ReprocessQuarantineAsync(Guid storeId,string quarantineSha256,IDocumentationHistoryQuarantineRevalidator revalidator,CancellationToken ct=default){ArgumentNullException.ThrowIfNull(revalidator);if(storeId==Guid.Empty||quarantineSha256==null||quarantineSha256.Length!=64||!quarantineSha256.All(c=>c is >='0' and<='9' or >='a' and<='f'))throw new ArgumentException("Exact quarantine/store identity required.");await gate.WaitAsync(ct).ConfigureAwait(false);try{using var _=Lease();var bindingPath=Path.Combine(root,"binding.json");if(!File.Exists(bindingPath))throw new UnauthorizedAccessException("History queue is not bound.");var binding=Read<DocumentationHistoryBinding>(bindingPath);if(binding.StoreId!=storeId||binding.ScopeKey!=revalidator.ScopeKey)throw new UnauthorizedAccessException("History account/store changed.");ExpireOpaqueCopies();var rawPath=PathFor("quarantine-raw",Guid.ParseExact(quarantineSha256[..32],"N"));if(!File.Exists(rawPath))throw new InvalidDataException("Quarantine record is unavailable.");var raw=Read<DocumentationHistoryOpaqueImport>(rawPath);if(raw.ImportSha256!=quarantineSha256)throw new InvalidDataException("Quarantine identity mismatch.");if(!binding.ScopeKey.EndsWith(":"+raw.ScopeId,StringComparison.Ordinal))throw new UnauthorizedAccessException("Quarantine scope differs from the bound account.");
// Repeating a finished reprocess returns a status instead of failing.
if(raw.Reason=="reprocessed")return new(raw.EventId,"already-reprocessed");
if(raw.RawJson==null)return new(raw.EventId,"expired");
// The stored payload is re-hashed with SHA-256 as lowercase hex and must equal the requested
// identity. It is also rejected above 196608 bytes.
var rawBytes=Encoding.UTF8.GetBytes(raw.RawJson);if(rawBytes.Length>196608||Convert.ToHexStringLower(SHA256.HashData(rawBytes))!=quarantineSha256)throw new InvalidDataException("Protected quarantine payload differs from its identity.");
// A fresh nonce per request ties the revalidation answer to this call only.
var request=new DocumentationHistoryRevalidationRequest(storeId,raw.EventId,raw.RecordId,raw.EventSha256,Guid.NewGuid());var fresh=await revalidator.RevalidateAsync(request,ct).ConfigureAwait(false);ct.ThrowIfCancellationRequested();var now=clock.GetUtcNow();
// The answer must echo the request's identifiers, nonce, scope and event digest, and be observed
// within five minutes of now. For example, at 12:00 only times from 11:55 to 12:05 pass.
if(revalidator.ScopeKey!=binding.ScopeKey||fresh==null||fresh.StoreId!=storeId||fresh.EventId!=raw.EventId||fresh.RecordId!=raw.RecordId||fresh.Nonce!=request.Nonce||fresh.ScopeId!=raw.ScopeId||fresh.EventSha256!=raw.EventSha256||fresh.ObservedUtc<now.AddMinutes(-5)||fresh.ObservedUtc>now.AddMinutes(5)||fresh.Status is not("authorized" or "expired"))throw new UnauthorizedAccessException("Fresh exact history revalidation required.");
// Expiry reported by the server, a passed ExpiresUtc, or an existing tombstone all expire the
// record and every copy of it instead of importing it.
if(fresh.Status=="expired"||raw.ExpiresUtc<=now||File.Exists(PathFor("tombstones",raw.RecordId))){WriteOnce(PathFor("tombstones",raw.RecordId),new DocumentationHistoryCheckpoint("expired"));ExpireImportedCopies(raw.RecordId);return new(raw.EventId,"expired");}
// The single stored item is wrapped in a page with a null before-cursor so that the page decoder
// can parse it.
var rawPage="{\"beforeCursor\":null,\"nextCursor\":\"quarantine-reprocess\",\"items\":["+raw.RawJson+"]}";
// If the decoder still cannot handle the item, the raw record is left untouched for a later
// attempt.
var decoded=DocumentationHistoryRawDecoder.Decode(Encoding.UTF8.GetBytes(rawPage),raw.ScopeId);if(decoded.Quarantined.Length!=0)return new(raw.EventId,"still-unsupported");
// The decoded event must match the retained identity and digest, and its privacy policy hash must
// match the one just revalidated.
var value=decoded.Items.Single();if(value.Event.EventId!=raw.EventId||value.Event.RecordId!=raw.RecordId||value.OriginAccountId!=raw.OriginAccountId||value.ScopeId!=raw.ScopeId||DocumentationHistoryProtocol.Digest(value.Event)!=raw.EventSha256||value.Event.Privacy.PolicySha256!=fresh.PolicySha256)throw new InvalidDataException("Reprocessed event identity/privacy differs from retained history.");
// Reprocessed copies are never authoritative; one that claimed authority is kept as quarantined.
var retained=value with{Authoritative=false,Status=value.Authoritative?"quarantined":value.Status,Notes=[..value.Notes.Take(18),"Reprocessed compatible imported copy after fresh authorization/privacy verification; native originals and authority are unchanged."]};
// As during sync, an existing differing inbox copy is never overwritten; the new copy goes to
// quarantine under its own digest-derived id.
var path=PathFor("inbox",retained.Event.EventId);if(File.Exists(path)&&DocumentationHistoryProtocol.Digest(Read<DocumentationHistoryImport>(path))!=DocumentationHistoryProtocol.Digest(retained)){var conflict=retained with{Status="conflict",Notes=[..retained.Notes.Take(19),"Existing imported copy retained; reprocessing cannot overwrite it."]};retained=conflict;path=PathFor("quarantine",Guid.ParseExact(DocumentationHistoryProtocol.Digest(retained)[..32],"N"));}
// The imported copy is written before the raw payload is dropped, so a failure between the two
// steps never loses the only copy of the content.
ct.ThrowIfCancellationRequested();WriteOnce(path,retained);Write(rawPath,raw with{RawJson=null,Reason="reprocessed"});return new(raw.EventId,retained.Status=="conflict"?"conflict":"reprocessed");
}finally{gate.Release();}}
/// <summary>
/// Unresolved events are outbox entries without a receipt, and the oldest of them is tracked by its
/// OriginalCreatedUtc.
/// </summary>
public async Task<DocumentationHistoryQueueObservation> ObserveAsync(CancellationToken ct=default){await gate.WaitAsync(ct).ConfigureAwait(false);try{using var _=Lease();ExpireOpaqueCopies();int unresolved=0,conflicts=0,quarantined=0,expired=0;DateTimeOffset? oldest=null;var outbox=Path.Combine(root,"outbox");if(Directory.Exists(outbox))foreach(var path in Directory.EnumerateFiles(outbox,"*.json")){var id=Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),"N",out var parsed)?parsed:throw new InvalidDataException("Invalid history outbox identity.");if(!File.Exists(PathFor("receipts",id))){var value=Read<DocumentationHistoryEvent>(path);unresolved++;if(oldest==null||value.OriginalCreatedUtc<oldest)oldest=value.OriginalCreatedUtc;}}
foreach(var directory in new[]{"inbox","quarantine"}){var areaDirectory=Path.Combine(root,directory);if(!Directory.Exists(areaDirectory))continue;foreach(var path in Directory.EnumerateFiles(areaDirectory,"*.json")){var value=Read<DocumentationHistoryImport>(path);if(value.Status=="conflict")conflicts++;if(value.Status=="quarantined")quarantined++;if(value.Status=="expired")expired++;}}
// Raw entries without a payload count as expired and the rest as quarantined; reprocessed ones are
// not counted.
var rawDirectory=Path.Combine(root,"quarantine-raw");if(Directory.Exists(rawDirectory))foreach(var path in Directory.EnumerateFiles(rawDirectory,"*.json")){var value=Read<DocumentationHistoryOpaqueImport>(path);if(value.Reason=="reprocessed")continue;if(value.RawJson==null)expired++;else quarantined++;}
// The final flag is true when a committed cursor exists but has not yet been acknowledged, either
// because no acknowledged-cursor file exists or because it holds a different cursor.
var checkpoint=Path.Combine(root,"checkpoint.json");var acknowledged=Path.Combine(root,"acknowledged-cursor.json");return new(clock.GetUtcNow(),unresolved,oldest,conflicts,quarantined,expired,File.Exists(checkpoint)&&(!File.Exists(acknowledged)||Read<DocumentationHistoryCheckpoint>(checkpoint).Cursor!=Read<DocumentationHistoryCheckpoint>(acknowledged).Cursor));}finally{gate.Release();}}
/// <summary>
/// FileShare.None makes opening fail while another holder has the lock file open. Callers dispose
/// the stream through "using var _", which releases the lock.
/// </summary>
private FileStream Lease(){Directory.CreateDirectory(root);return new(Path.Combine(root,".history.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
/// <summary>
/// Records live under root/area/ as a 32-hex-character N-format Guid with a .json extension.
/// </summary>
private string PathFor(string area,Guid id)=>Path.Combine(root,area,id.ToString("N")+".json");
/// <summary>
/// Files hold protected text; it is unprotected and then deserialized with the protocol's type
/// information, and a null result throws.
/// </summary>
private T Read<T>(string path){var clear=protection.Unprotect(File.ReadAllText(path));return JsonSerializer.Deserialize<T>(clear,DocumentationHistoryProtocol.Type<T>())??throw new InvalidDataException("Invalid protected history record.");}
/// <summary>
/// Content equality is judged by comparing the protocol digests of the stored and new values, not
/// by comparing raw bytes.
/// </summary>
private void WriteOnce<T>(string path,T value){if(File.Exists(path)){if(DocumentationHistoryProtocol.Digest(Read<T>(path))!=DocumentationHistoryProtocol.Digest(value))throw new InvalidDataException("Existing history event has different content.");return;}Write(path,value);}
/// <summary>
/// The payload is written to a unique temporary file with write-through and flushed to disk before
/// it is moved over the target. The finally block removes the temporary file if the move did not
/// happen.
/// </summary>
private void Write<T>(string path,T value){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var clear=JsonSerializer.Serialize(value,DocumentationHistoryProtocol.Type<T>());var protectedPayload=protection.Protect(clear);var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(Encoding.UTF8.GetBytes(protectedPayload));stream.Flush(true);}File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}
