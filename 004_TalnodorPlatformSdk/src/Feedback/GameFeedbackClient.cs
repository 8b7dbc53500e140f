/*
 * Typed HTTP client for the game feedback API. Every route is prefixed with
 * "/api/game-feedback/v1/" and resolved against the HttpClient's base address. Reads go through
 * GetAsync and posts through SendAsync, and both use GameFeedbackProtocol.Json. A non-success
 * status, or a body that deserializes to null, ends in an exception rather than a default value.
 * Screenshots are posted as raw bytes instead of JSON.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Talnodor.Platform.Sdk.Feedback;
public sealed class GameFeedbackClient {
  private readonly HttpClient http;
  public GameFeedbackClient(HttpClient http) { this.http=http; }
  /// <summary>
  /// The report goes through GameFeedbackProtocol.Validate before the post, so a report it rejects
  /// by throwing never reaches the network.
  /// </summary>
  public Task<FeedbackReceipt> SubmitAsync(FeedbackSubmission report,CancellationToken ct=default) { GameFeedbackProtocol.Validate(report); return SendAsync<FeedbackReceipt>("submissions",report,ct); }
  public Task<FeedbackDetail> DetailAsync(Guid id,CancellationToken ct=default) => GetAsync<FeedbackDetail>($"items/{id:D}",ct);
  public Task<FeedbackEvidenceReceipt> CompleteEvidenceAsync(Guid submissionId,IReadOnlyList<Guid> attachmentIds,CancellationToken ct=default) => SendAsync<FeedbackEvidenceReceipt>($"submissions/{submissionId:D}/evidence-complete",new FeedbackEvidenceCompletion(attachmentIds),ct);
  /// <summary>
  /// The offset must lie between 0 and 1,000,000 inclusive; 1,000,001 throws before any request is
  /// made.
  /// </summary>
  public Task<FeedbackDetail> DetailPageAsync(Guid id,int submissionOffset,CancellationToken ct=default) { if(submissionOffset is < 0 or > 1000000) throw new ArgumentOutOfRangeException(nameof(submissionOffset)); return GetAsync<FeedbackDetail>($"items/{id:D}?submissionOffset={submissionOffset}",ct); }
  /// <summary>
  /// With the default of 0 the request is "changes?after=0".
  /// </summary>
  public Task<FeedbackChanges> ChangesAsync(long after=0,CancellationToken ct=default) => GetAsync<FeedbackChanges>($"changes?after={after}",ct);
  /// <summary>
  /// A null projectId leaves out the query string entirely; a value of 7 gives "items?projectId=7".
  /// </summary>
  public Task<FeedbackItemView[]> ListAsync(int? projectId=null,CancellationToken ct=default) => GetAsync<FeedbackItemView[]>("items"+(projectId is null?"":$"?projectId={projectId}"),ct);
  public Task<FeedbackItemView> MutateAsync(Guid id,FeedbackMutation mutation,CancellationToken ct=default) => SendAsync<FeedbackItemView>($"items/{id:D}/events",mutation,ct);
  public Task<FeedbackClaimReceipt> ClaimAsync(Guid id,FeedbackClaim claim,CancellationToken ct=default) => SendAsync<FeedbackClaimReceipt>($"items/{id:D}/claims",claim,ct);
  public Task<FeedbackTeamView[]> TeamsAsync(CancellationToken ct=default) => GetAsync<FeedbackTeamView[]>("teams",ct);
  public Task<FeedbackTeamView> CreateTeamAsync(FeedbackTeamCreate request,CancellationToken ct=default) => SendAsync<FeedbackTeamView>("teams",request,ct);
  public Task<long> UpdateMemberAsync(Guid teamId,FeedbackTeamMemberUpdate request,CancellationToken ct=default) => SendAsync<long>($"teams/{teamId:D}/members",request,ct);
  public Task<FeedbackProjectBinding> BindProjectAsync(FeedbackProjectBinding request,CancellationToken ct=default) => SendAsync<FeedbackProjectBinding>("bindings",request,ct);
  public async Task<FeedbackAttachmentView> UploadAsync(Guid submissionId,ReadOnlyMemory<byte> bytes,string contentType,CancellationToken ct=default){
    // The size must be 1 to 20,971,520 bytes (20 MiB). The content type must match exactly, so
    // "image/PNG" or a type with parameters is rejected.
    int length=bytes.Length; if(length<1||length>20971520||contentType is not("image/png" or "image/jpeg"))throw new ArgumentException("Only bounded PNG or JPEG screenshots may be uploaded.");
    // The body is the raw image bytes with the given content type, not JSON or multipart form
    // data.
    using var request=new HttpRequestMessage(HttpMethod.Post,$"/api/game-feedback/v1/submissions/{submissionId:D}/attachments"){Content=new ReadOnlyMemoryContent(bytes)};
    request.Content.Headers.ContentType=new MediaTypeHeaderValue(contentType);
    // EnsureSuccessStatusCode throws on an error status before the body is read.
    using var response=await http.SendAsync(request,ct).ConfigureAwait(false); response.EnsureSuccessStatusCode(); return await response.Content.ReadFromJsonAsync<FeedbackAttachmentView>(GameFeedbackProtocol.Json,ct).ConfigureAwait(false)??throw new InvalidDataException("Empty attachment receipt.");
  }
  /// <summary>
  /// GetFromJsonAsync throws on a non-success status. A JSON null body is turned into
  /// InvalidDataException.
  /// </summary>
  private async Task<T> GetAsync<T>(string route,CancellationToken ct) => await http.GetFromJsonAsync<T>("/api/game-feedback/v1/"+route,GameFeedbackProtocol.Json,ct).ConfigureAwait(false)??throw new InvalidDataException("Empty feedback response.");
  /// <summary>
  /// The body is declared as object, so System.Text.Json serializes it by its runtime type, and
  /// every property of the request record is sent.
  /// </summary>
  private async Task<T> SendAsync<T>(string route,object body,CancellationToken ct){ using var response=await http.PostAsJsonAsync("/api/game-feedback/v1/"+route,body,GameFeedbackProtocol.Json,ct).ConfigureAwait(false); response.EnsureSuccessStatusCode(); return await response.Content.ReadFromJsonAsync<T>(GameFeedbackProtocol.Json,ct).ConfigureAwait(false)??throw new InvalidDataException("Empty feedback receipt."); }
}
