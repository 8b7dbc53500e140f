/*
 * Handles each frame that arrives on the match connection. A hello frame ('h') is accepted or
 * refused here, and on acceptance the pending join request goes out. Every other frame must be a
 * match envelope, which is dispatched by opcode. The handler updates the director's shared state:
 * the phase, the failure text, the seat and arena, the HUD and its history, the skill casts, the
 * match result, the rejection line and the round-trip time.
 */
using Galtarex.Match;
using Galtarex.Net;
using TalvoVia;

namespace Galtarex.Game
{
    // The frame handler of this copy of the director, joined from 024's copy of the same class (its OnFrame), under
    // this copy's names and phases: Handshaking → AwaitingSeat (hello accepted, join sent) → Joining (seated) →
    // Connected (first snapshot, in ApplySnapshot).
    public sealed partial class RemoteMatchDirector
    {
        /// <summary>How many HUD messages are kept so the HUD can follow the presented tick.</summary>
        private const int HudHistoryLimit = 64;

        /// <summary>
        /// Each failure path sets Phase to Failed together with a localised _failure text for the
        /// player.
        /// </summary>
        private void OnFrame(PeerConnection connection, Frame frame)
        {
            if (frame.Code == 'h')
            {
                var hello = WireProtocol.ReadObjectFrame<ServerHello>(frame);
                // A hello that cannot be read counts as a refusal with an empty reason.
                if (hello is null || !hello.Accepted)
                {
                    Phase = ConnectionPhase.Failed;
                    _failure = Loc.T("error.conn.refused", ("reason", hello?.Reason ?? string.Empty));
                    Log.Warn($"Hello refused: {hello?.Reason}");
                }
                // A battlefield (room directory) would never answer the join.
                else if (string.Equals(hello.ServerKind, "battlefield", StringComparison.OrdinalIgnoreCase))
                {
                    Phase = ConnectionPhase.Failed;
                    _failure = Loc.T("error.conn.battlefield", ("address", $"{_host}:{_port}"));
                    connection.Disconnect();
                }
                else
                {
                    _scenarioId = hello.ScenarioId;
                    Phase = ConnectionPhase.AwaitingSeat;
                    // Sending the join from here keeps the order hello, then join.
                    if (_pendingJoin is { } join)
                        connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRequest, join));
                }
                return;
            }

            // Frames other than hello that are not envelopes are logged at debug level and
            // dropped, so they change no state.
            if (!WireProtocol.TryReadEnvelope(frame, out var opcode, out var body))
            {
                Log.Debug($"Ignoring a '{frame.Code}' frame that is not a match envelope.");
                return;
            }

            switch (opcode)
            {
                case WireOpcode.JoinAccepted:
                    // A body that cannot be read leaves _seat null; without a public admission,
                    // the phase then stays as it was.
                    _seat = WireProtocol.ReadJson<JoinAccepted>(body);
                    // A public seat must come back verified in the admitted role.
                    if (_publicAdmission is not null && (_seat is null || !_seat.IdentityVerified || _seat.Role != _publicAdmission.Role))
                    {
                        _seat = null;
                        Phase = ConnectionPhase.Failed;
                        _failure = Loc.T("error.conn.admission");
                        connection.Disconnect();
                        break;
                    }
                    if (_seat is not null)
                    {
                        // The arena bounds come from the seat, so they are set only once a seat
                        // has been read.
                        Arena = new ArenaGeometry(_seat.ArenaIndex, _seat.ArenaCenterX, _seat.ArenaCenterZ,
                            _seat.ArenaHalfExtentX, _seat.ArenaHalfExtentZ);
                        // Being seated moves the watchdog to the first-snapshot budget.
                        Phase = ConnectionPhase.Joining;
                        Log.Info($"Seated as {_seat.Role} #{_seat.SeatId} in '{_seat.ScenarioName}'.");
                    }
                    break;

                case WireOpcode.JoinRejected:
                    var report = WireProtocol.ReadJson<JoinCompatReport>(body);
                    Phase = ConnectionPhase.Failed;
                    // Each issue becomes its message, followed by its fix on a line starting "   →
                    // " when there is one. For example, issues A (with fix F) and B give "A\n   →
                    // F\nB". A missing report or one without issues falls back to the generic
                    // refusal text.
                    _failure = report is { Issues.Count: > 0 }
                        ? string.Join('\n', report.Issues.Select(issue => JoinText.Message(issue) + (JoinText.Fix(issue) is { } fix ? "\n   → " + fix : string.Empty)))
                        : Loc.T("error.conn.refused", ("reason", string.Empty));
                    // A report that cannot be read logs nothing here.
                    foreach (var issue in report?.Issues ?? [])
                        Log.Warn($"Join refused — {issue.Code}: {issue.Message} ({issue.FixHint})");
                    break;

                case WireOpcode.SnapshotKeyframe:
                case WireOpcode.Snapshot:
                    // Keyframes and ordinary snapshots both count and are applied the same way.
                    SnapshotsReceived++;
                    ApplySnapshot(body.Span);
                    break;

                case WireOpcode.HudState:
                    // A HUD body that cannot be read keeps the previous HUD state.
                    _hud = WireProtocol.ReadJson<HudState>(body) ?? _hud;
                    _hudHistory.Add(_hud);
                    // The history drops its oldest entry, so it never holds more than 64; a 65th
                    // entry removes index 0 and leaves 64.
                    if (_hudHistory.Count > HudHistoryLimit) _hudHistory.RemoveAt(0);
                    if (_hud.PlayerUiSection is { } playerUi)
                        _skillCasts.Receive(_hud.PlayerUiTick, playerUi);
                    break;

                case WireOpcode.VerbRejected:
                    var rejected = WireProtocol.ReadJson<VerbRejected>(body);
                    // A rejection that cannot be read sets the line to null.
                    LastRejection = rejected?.Message;
                    break;

                case WireOpcode.MatchEnded:
                    Result = WireProtocol.ReadJson<MatchEnded>(body);
                    if (Result is not null)
                    {
                        // Clears any earlier rejection text once a result has arrived.
                        LastRejection = null;
                        Log.Info($"Match ended: {Result.Outcome}, {Result.WavesCleared} wave(s) cleared, pot {Result.Pot}.");
                    }
                    break;

                case WireOpcode.ServerNotice:
                    // A hint, never a verdict: it shows on the transient line for 12 s.
                    var notice = WireProtocol.ReadJson<ServerNotice>(body);
                    if (notice is not null)
                    {
                        _lastRejection.Set(notice.Message, TimeSpan.FromSeconds(12));
                        Log.Info($"Server notice — {notice.Code}: {notice.Message}");
                    }
                    break;

                case WireOpcode.Pong:
                    // The pong carries the ping's send time in Unix milliseconds, so the round
                    // trip is now minus that time; for example, a ping sent at 1000 and a pong
                    // read at 1045 give 45 ms.
                    if (WirePayloads.TryReadPing(body.Span, out var sentMillis))
                        RecordRoundTrip(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sentMillis);
                    break;
            }
        }
    }
}
