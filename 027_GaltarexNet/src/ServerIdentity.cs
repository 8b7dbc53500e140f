using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Galtarex.Net
{
    // What a client learns about the server it reached when joining:
    //   { wireVersion, simCoreToken, scenarioId, scenarioRevision,
    //     masterSeatFree, matchInProgress, openSeatsRemaining, availableClasses? }
    // SimCoreToken is an opaque fingerprint of the loaded simulation constants.
    public readonly record struct ServerIdentity(int WireVersion,
                                                 string SimCoreToken,
                                                 string ScenarioId,
                                                 int ScenarioRevision,
                                                 bool MasterSeatFree,
                                                 bool MatchInProgress,
                                                 int OpenSeatsRemaining,
                                                 IReadOnlyList<string>? AvailableClasses = null);
}
