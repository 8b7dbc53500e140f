/*
 * Chains several native history sources into one stream, reading each source to completion in the
 * order given and passing the same cancellation token to every source.
 */
namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Reads sources sequentially.</summary>
public sealed class DocumentationHistoryCompositeSource(params IDocumentationHistoryNativeSource[] sources) : IDocumentationHistoryNativeSource
{
    public async IAsyncEnumerable<DocumentationHistoryCandidate> ReadAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    { foreach (var source in sources) await foreach (var candidate in source.ReadAsync(ct).WithCancellation(ct).ConfigureAwait(false)) yield return candidate; }
}
