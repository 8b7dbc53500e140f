using Galtarex.Net;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Game;

// The listing refresh of this copy of the directory, joined from 006's copy of the same class (its RefreshAsync),
// under this copy's names. The release the platform offers comes with its published scenarios.
public sealed partial class PublicRoomDirectory
{
    private async Task RefreshAsync()
    {
        try
        {
            GaltarexRoom? created = null;
            // The room is created before listing so that the new room shows up in the same
            // listing; a creation cancelled before it was sent is only dropped.
            if (_pendingCreate is { } request)
            {
                if (_cancelCreation is not null)
                {
                    await _dispatcher.InvokeAsync(MarkCreationCancelled);
                }
                else
                {
                    var response = await _accounts.Matches.CreateAsync(request, _stopping.Token).ConfigureAwait(false);
                    // A refused creation clears the pending request and leaves the last listing in
                    // place.
                    if (!response.IsSuccess)
                    {
                        await _dispatcher.InvokeAsync(() => Refuse(response.Error));
                        return;
                    }
                    created = response.Value;
                }
            }
            var published = _accounts.Matches.ScenariosAsync(_stopping.Token);
            var listed = _accounts.Matches.RoomsAsync(_stopping.Token);
            await Task.WhenAll(published, listed).ConfigureAwait(false);
            var catalog = await published.ConfigureAwait(false);
            var listing = await listed.ConfigureAwait(false);
            var offered = catalog.Value?.FirstOrDefault()?.Release;
            // Compatibility is checked only when both calls succeed; a failed listing still
            // publishes, with IdentityVerified false and no rooms.
            if (catalog.IsSuccess && listing.IsSuccess && (offered is null || !Compatible(offered)))
            {
                await _dispatcher.InvokeAsync(offered is null ? MarkReleaseUnsupported : MarkReleaseUnverified);
                return;
            }
            await _dispatcher.InvokeAsync(() =>
            {
                _release = offered;
                _scenarios = catalog.Value ?? [];
                IdentityVerified = listing.IsSuccess;
                Phase = ConnectionPhase.Connected;
                Failure = null;
                StatusLine = listing.IsSuccess
                    ? $"Public {_accounts.Environment} rooms; verified accounts only."
                    : "Sign in with a verified Talnodor account to browse public rooms.";
                Rooms = [.. (listing.Value ?? []).Select(Describe)];
                ListingVersion++;
                // A cancelled creation is never reported as the created room.
                if (created is not null && _cancelCreation is null)
                {
                    CreatedRoom = Describe(created);
                    _pendingCreate = null;
                }
            });
        }
        catch when (_stopping.IsCancellationRequested)
        {
        }
        finally
        {
            // Reset in finally so a failed or cancelled refresh never blocks later listings.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }
}
