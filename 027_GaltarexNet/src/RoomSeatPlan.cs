/*
 * Parses a comma-separated seat plan into an ordered list of open and bot seat intents, checks
 * each entry, caps the plan at four seats, and renders it back to text. TryParse is the only way
 * to build a plan. The private constructor tallies open and bot counts once, so the counts always
 * match the list it is handed. ToString reverses the parse, writing the shortest form that keeps
 * class id and difficulty.
 */
using System.Collections.Generic;

namespace Galtarex.Net
{
    /// <summary>
    /// The seat plan a host declared for a match: an ordered list of
    /// <see cref="SeatIntent"/>, open seats and bot seats in seat order.
    /// Bot types travel as class ids.
    /// </summary>
    public sealed class RoomSeatPlan
    {
        private RoomSeatPlan(IReadOnlyList<SeatIntent> seats)
        {
            Seats = seats;
            foreach (var seat in seats)
            {
                // Any kind other than Open counts as a bot seat.
                if (seat.Kind == SeatIntentKind.Open) OpenSeatCount++;
                else BotSeatCount++;
            }
        }

        public IReadOnlyList<SeatIntent> Seats { get; }

        public int OpenSeatCount { get; }

        public int BotSeatCount { get; }

        /// <summary>
        /// Parses <c>open</c> / <c>bot[:classId[:difficulty]]</c> entries,
        /// comma-separated in seat order — <c>bot:launcher:hard,open,open</c>.
        /// </summary>
        public static bool TryParse(string text, out RoomSeatPlan plan, out string error)
        {
            plan = null;
            error = null;
            // Null, empty or whitespace-only text fails with an error rather than producing an
            // empty plan.
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "the seat plan is empty";
                return false;
            }
            // TrimEntries strips spaces around each entry, so "open , bot" parses. An entry made
            // only of spaces becomes empty and is rejected below.
            var entries = text.Split(',', System.StringSplitOptions.TrimEntries);
            var seats = new List<SeatIntent>(entries.Length);
            foreach (var raw in entries)
            {
                if (raw.Length == 0)
                {
                    error = $"empty seat entry in '{text}' — every comma needs a seat";
                    return false;
                }
                var fields = raw.Split(':', System.StringSplitOptions.TrimEntries);
                if (string.Equals(fields[0], "open", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (fields.Length > 1)
                    {
                        error = $"'{raw}': an open seat takes no options";
                        return false;
                    }
                    seats.Add(new SeatIntent(SeatIntentKind.Open, null, null));
                    continue;
                }
                if (!string.Equals(fields[0], "bot", System.StringComparison.OrdinalIgnoreCase))
                {
                    error = $"'{raw}': a seat is 'open' or 'bot[:classId[:difficulty]]'";
                    return false;
                }
                if (fields.Length > 3)
                {
                    error = $"'{raw}': too many options — bot[:classId[:difficulty]]";
                    return false;
                }
                // An empty option counts as absent: "bot::hard" gives no class id but difficulty
                // "hard".
                string classId = fields.Length > 1 && fields[1].Length > 0 ? fields[1] : null;
                string difficulty = fields.Length > 2 && fields[2].Length > 0 ? fields[2] : null;
                if (difficulty != null && !Galtarex.Contracts.PilotDifficultyNames.IsKnown(difficulty))
                {
                    error = $"'{raw}': unknown difficulty '{difficulty}' — use easy, normal or hard";
                    return false;
                }
                seats.Add(new SeatIntent(SeatIntentKind.Bot, classId, difficulty));
            }
            // The cap is checked only after every entry parses, so a malformed entry is reported
            // before an over-long plan is.
            if (seats.Count > 4)
            {
                error = $"{seats.Count} seats planned; a match has at most 4 challenger seats";
                return false;
            }
            plan = new RoomSeatPlan(seats);
            return true;
        }

        public override string ToString()
        {
            return string.Join(",", Seats_ToStrings());
        }

        private IEnumerable<string> Seats_ToStrings()
        {
            foreach (var seat in Seats)
            {
                // When a difficulty is set, the class id slot is kept even if it is empty. A plan
                // parsed from "bot::hard" therefore prints as "bot::hard" and parses back the
                // same.
                if (seat.Kind == SeatIntentKind.Open) yield return "open";
                else if (seat.Difficulty != null) yield return $"bot:{seat.ClassId ?? string.Empty}:{seat.Difficulty}";
                else if (seat.ClassId != null) yield return $"bot:{seat.ClassId}";
                else yield return "bot";
            }
        }
    }
}
