using Galtarex.Contracts;

namespace Galtarex.Match
{
    /// <summary>
    /// Pure pot splitting: no members, no I/O. Splits the contributed pot between the survivors.
    /// </summary>
    public static class PrizeCalculator
    {
        /// <summary>Public rooms settle bot residuals with the platform. The platform never accepts more than the original pot.</summary>
        public static PrizeBreakdown ComputePublic(
            long pot,
            MatchOutcome outcome,
            ScenarioPrizePolicy policy,
            IReadOnlyList<ChallengerResult> results)
        {
            ArgumentNullException.ThrowIfNull(policy);
            ArgumentNullException.ThrowIfNull(results);
            // Weighted shares divide by summed damage and awards are keyed by seat, so non-finite
            // damage or a repeated seat is refused before splitting.
            if (results.Any(result => !float.IsFinite(result.DamageDealt)) || results.Select(result => result.ChallengerId).Distinct().Count() != results.Count)
                throw new ArgumentException("Public prize results must contain unique seats and finite contributions.", nameof(results));
            // Bot shares always go back to the Master here, whatever the scenario policy says.
            var public_policy = policy with { BotShares = "returnToMaster" };
            var settled = Compute(pot, outcome, public_policy, results);
            // Rounding dust is folded into the return as well, so Burned ends at zero and awards
            // plus return equal the pot; checked throws rather than wrapping.
            return settled with { ReturnedToMaster = checked(settled.ReturnedToMaster + settled.Burned), Burned = 0 };
        }

        /// <summary>
        /// Compute the breakdown. Every share is floored to a whole number and the rounding
        /// remainder goes to <c>Burned</c>, so the awards plus burns and returns always
        /// equal the pot exactly — nothing is created by the split.
        /// </summary>
        public static PrizeBreakdown Compute(
            long pot,
            MatchOutcome outcome,
            ScenarioPrizePolicy policy,
            IReadOnlyList<ChallengerResult> results)
        {
            ArgumentNullException.ThrowIfNull(policy);
            ArgumentNullException.ThrowIfNull(results);
            if (pot < 0) throw new ArgumentOutOfRangeException(nameof(pot), "A pot cannot be negative.");

            // Any outcome other than Victory awards nothing and returns the whole pot.
            if (outcome != MatchOutcome.Victory)
                return new PrizeBreakdown(pot, outcome, Array.Empty<PrizeAward>(), pot, 0);

            var winners = results.Where(r => r.Survived).ToList();
            // No survivors also returns the whole pot.
            if (winners.Count == 0)
                return new PrizeBreakdown(pot, outcome, Array.Empty<PrizeAward>(), pot, 0);

            var weighted = string.Equals(policy.Split, "contributionWeighted", StringComparison.OrdinalIgnoreCase);
            var shares = weighted ? WeightedShares(winners) : EqualShares(winners);

            var awards = new List<PrizeAward>();
            long returned = 0, burned = 0, awarded_total = 0;
            // Only "burn", in any case, burns bot shares; any other value, null included, returns
            // them.
            var forfeit_to_master = !string.Equals(policy.BotShares, "burn", StringComparison.OrdinalIgnoreCase);

            for (int i = 0; i < winners.Count; i++)
            {
                // The cast truncates: pot 100 split three ways gives 33 each, and the leftover 1
                // is burned below.
                long amount = (long)(pot * shares[i]);
                // Bot amounts count as allocated here, so only rounding dust reaches the final
                // burn.
                awarded_total += amount;
                if (winners[i].IsBot)
                {
                    if (forfeit_to_master) returned += amount; else burned += amount;
                    awards.Add(new PrizeAward(winners[i].ChallengerId, 0,
                        forfeit_to_master ? $"bot share {amount} returned to the Master" : $"bot share {amount} burned"));
                    continue;
                }

                awards.Add(new PrizeAward(winners[i].ChallengerId, amount,
                    weighted ? $"contribution share {shares[i] * 100:F1}% of the pot" : $"equal survivor share of {winners.Count}"));
            }

            // Rounding dust is never dropped and never awarded to anyone by surprise.
            burned += pot - awarded_total;

            return new PrizeBreakdown(pot, outcome, awards, returned, burned);
        }

        private static double[] EqualShares(List<ChallengerResult> winners)
        {
            var shares = new double[winners.Count];
            var each = 1.0 / winners.Count;
            for (int i = 0; i < shares.Length; i++) shares[i] = each;
            return shares;
        }

        private static double[] WeightedShares(List<ChallengerResult> winners)
        {
            double total = winners.Sum(w => (double)Math.Max(0f, w.DamageDealt));
            // Negative damage counts as zero; with no positive damage at all the split falls back
            // to equal shares.
            if (total <= 0) return EqualShares(winners);
            var shares = new double[winners.Count];
            for (int i = 0; i < shares.Length; i++) shares[i] = Math.Max(0f, winners[i].DamageDealt) / total;
            return shares;
        }
    }
}
