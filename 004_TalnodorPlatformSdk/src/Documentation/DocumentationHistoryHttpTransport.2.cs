/*
 * Adapts documentation history sync to an HTTP API: upload events, download pages of changes, and
 * acknowledge progress for one owner, project and store. The constructor fixes the endpoint, the
 * query string and the scope key once. Each call goes through Request, which attaches the caller's
 * bearer authentication, and then through Send when a JSON body must be read back and checked.
 * Downloaded pages are rejected unless every item matches this transport's scope and names an
 * origin account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Talnodor.Platform.Sdk.Documentation;
/// <summary>Versioned HTTP documentation history adapter using an explicit platform bearer provider.</summary>
public sealed class DocumentationHistoryHttpTransport : IDocumentationHistoryTransport
{
    /// <summary>
    /// The query holds owner, project and store, and Request appends it to every call; the
    /// authenticate callback runs once per request.
    /// </summary>
    private readonly HttpClient http; private readonly Uri endpoint; readonly string query; readonly Guid store; readonly Func<HttpRequestMessage, CancellationToken, Task> authenticate;
    public string ScopeKey { get; }
    /// <summary>
    /// Plain http is accepted only for loopback hosts. Both API paths are rooted, so any path in
    /// site is replaced rather than extended.
    /// </summary>
    public DocumentationHistoryHttpTransport(HttpClient http, Uri site, string accountId, Guid storeId, Func<HttpRequestMessage, CancellationToken, Task> authenticate, string project = "", bool connectedAccount = true)
    {if(!site.IsAbsoluteUri||(site.Scheme!="https"&&(site.Scheme!="http"||!site.IsLoopback)))throw new ArgumentException("History requires HTTPS or explicit loopback development.");if(storeId==Guid.Empty)throw new ArgumentException("History store identity required.");this.http=http;this.authenticate=authenticate;store=storeId;endpoint=new(site,connectedAccount?"/api/connected/documentation/history/v1/":"/api/documentation/history/v1/");query="?owner="+Uri.EscapeDataString(accountId)+"&project="+Uri.EscapeDataString(project)+"&storeId="+store.ToString("D");ScopeKey=site.GetLeftPart(UriPartial.Authority)+":"+DocumentationHistoryAttestation.Scope(accountId,project);}
    public Task<DocumentationHistoryReceipt[]> UploadAsync(IReadOnlyList<DocumentationHistoryEvent> events,CancellationToken ct)=>Send<DocumentationHistoryReceipt[]>(HttpMethod.Post,"events",JsonSerializer.Serialize(events.ToArray(),DocumentationHistoryProtocol.Type<DocumentationHistoryEvent[]>()),ct);
    /// <summary>
    /// A null cursor omits the parameter, but an empty cursor still sends "&amp;cursor=".
    /// </summary>
    public Task<DocumentationHistoryPage> DownloadAsync(string cursor,CancellationToken ct)=>Send<DocumentationHistoryPage>(HttpMethod.Get,"changes",null,ct,cursor==null?"":"&cursor="+Uri.EscapeDataString(cursor));
    /// <summary>
    /// The store check runs before any request is built, so a mismatched acknowledgement never
    /// reaches the network.
    /// </summary>
    public async Task AcknowledgeAsync(DocumentationHistoryAcknowledgement acknowledgement,CancellationToken ct){if(acknowledgement.StoreId!=store)throw new ArgumentException("Acknowledgement store differs from this transport.");using var response=await Request(HttpMethod.Post,"acknowledgements",JsonSerializer.Serialize(acknowledgement,DocumentationHistoryProtocol.Type<DocumentationHistoryAcknowledgement>()),ct);response.EnsureSuccessStatusCode();}
    /// <summary>
    /// The whole body is buffered before the size limit is checked, so an oversized response is
    /// read fully and then rejected.
    /// </summary>
    private async Task<T> Send<T>(HttpMethod method,string? path,string? body,CancellationToken ct,string suffix="")
    {using var response=await Request(method,path,body,ct,suffix);response.EnsureSuccessStatusCode();var bytes=await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);if(bytes.Length>6553600)throw new InvalidDataException("History response exceeds the transfer limit.");
        var result=JsonSerializer.Deserialize<T>(bytes,DocumentationHistoryProtocol.Type<T>())??throw new InvalidDataException("History response is missing.");
    // The expected scope is the text after the last colon of ScopeKey, which drops the site
    // authority added in the constructor.
    if(result is DocumentationHistoryPage page&&page.Items.Any(x=>x.ScopeId!=ScopeKey[(ScopeKey.LastIndexOf(':')+1)..]||string.IsNullOrWhiteSpace(x.OriginAccountId)))throw new InvalidDataException("History response origin/scope is missing or differs from the requested account/project.");
    return result;}
    /// <summary>
    /// The URI is endpoint plus path plus query plus suffix. For example, "changes" becomes
    /// .../history/v1/changes?owner=...&amp;storeId=....
    /// </summary>
    private async Task<HttpResponseMessage> Request(HttpMethod method,string? path,string? body,CancellationToken ct,string suffix="")
    {using var request=new HttpRequestMessage(method,new Uri(endpoint,path+query+suffix));await authenticate(request,ct).ConfigureAwait(false);if(request.Headers.Authorization?.Scheme!="Bearer"||string.IsNullOrEmpty(request.Headers.Authorization.Parameter))throw new InvalidOperationException("Explicit bearer authentication is required for history synchronization.");request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));if(body!=null)request.Content=new StringContent(body,Encoding.UTF8,"application/json");return await http.SendAsync(request,ct).ConfigureAwait(false);}
}
