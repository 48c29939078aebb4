/*
 * Estimates, in thousandths, how each possible round ending changes the bot's chance of winning
 * the match. OutRate, Threat and LikeliestFinisher turn descent and hand size into per-round odds
 * that an opponent goes out. KanScores, HandScores and ShofohScores build every seat's owed score
 * for one ending. WinChance adds those scores per team onto the running totals and multiplies
 * Beat's normal-CDF reading against every other team, with lower totals counting as better.
 * HandChance, ShofohChance, PrefersShofoh, DeclareChance and LoseChance compare endings by taking
 * the best greed target or by averaging over opponents.
 */
using System.Collections.Generic;

namespace Fenverel.Domain;

/// <summary>The bot's card judgement: placing cards and where average cards
/// left over would be welcome.</summary>
///
/// <para>How big a player's end score is likely to be is modelled as a normal
/// distribution with mean 0 and a <see cref="RoundSpread">spread</see> of
/// standard deviations per full match, scaled by the square root of the rounds
/// left. A player is <em>beaten</em> when somebody on another team ends above
/// them, and the chance of that is the distribution's CDF over how far apart
/// they stand.</para>
///
/// <para>Every number below is per thousand, and every distribution is read
/// off an integer table of the normal CDF.</para>
public static class BotJudge
{
    /// <summary>Standard deviations of the points a single player ends the
    /// match by, relative to the whole match; it grows with the rounds left,
    /// in proportion to their square root.</summary>
    public const int RoundSpread = 120;

    /// <summary>The value of an average card, in points.</summary>
    public const int AvgCardValue = 7;

    /// <summary>How often a player who has never gone out is searching for
    /// their descent, per thousand rounds.</summary>
    public const int OutRateUndescended = 10;

    public const int DescendRate = 25;

    /// <summary>How often a descended player goes out, per thousand rounds,
    /// by the cards they hold; index <c>min(hand, 5)</c>.</summary>
    public static readonly int[] OutRateDescended = {0, 140, 10, 45, 5, 3};

    /// <summary>
    /// An undescended player always gets the flat rate, and a descended one gets the table entry
    /// for their hand size. One card gives 140, seven cards are read at index 5 and give 3, and an
    /// empty hand gives 0.
    /// </summary>
    public static int OutRate(FenverelState s, int seat)
    {
        if (!s.Descended[seat])
        {
            return OutRateUndescended;
        }

        int hand = s.Hands[seat].Count;
        return OutRateDescended[hand < 5 ? hand : 5];
    }

    /// <summary>How likely it is that somebody off the team goes out this
    /// round, out of a thousand. The second number is the chance, at 25 per
    /// thousand for each, that one of the opponents who have not yet
    /// descended does.</summary>
    public static (int Any, int Undescended) Threat(FenverelState s, int seat)
    {
        // within is the chance, per thousand, that no counted opponent goes out, built as a
        // product of each opponent's chance of not going out; within0 does the same for the
        // undescended opponents alone.
        int within = 1000;
        int within0 = 1000;
        FenverelConfig c = s.Config;
        for (int p = 0; p < c.SeatCount; p++)
        {
            // Teammates never count as a threat, and seats sitting out are skipped.
            if (!s.SameTeam(p, seat) && !s.SittingOut(p))
            {
                // Each step truncates: opponents at 10 and 140 give 1000*990/1000 = 990, then
                // 990*860/1000 = 851, so Any comes out at 149.
                within = within * (1000 - OutRate(s, p)) / 1000;
                if (!s.Descended[p])
                {
                    within0 = within0 * 975 / 1000;
                }
            }
        }

        return (1000 - within, 1000 - within0);
    }

    /// <summary>Of the opponents still in, the one most likely to empty their
    /// hand, or <c>-1</c> when there is nobody playing them.</summary>
    public static int LikeliestFinisher(FenverelState s, int seat)
    {
        // best starts below any rate, so even an opponent at rate 0 is picked; because the
        // comparison is strict, a tie keeps the lowest seat.
        int who = -1;
        int best = -1;
        for (int p = 0; p < s.Config.SeatCount; p++)
        {
            if (!s.SameTeam(p, seat) && !s.SittingOut(p))
            {
                int rate = OutRate(s, p);
                if (rate > best)
                {
                    best = rate;
                    who = p;
                }
            }
        }

        return who;
    }

    /// <summary>The largest k with k*k no more than n.</summary>
    private static int Isqrt(int n)
    {
        // Zero and negative inputs return 0, which also keeps the division by r below away from
        // zero.
        if (n <= 0)
        {
            return 0;
        }

        // Newton's iteration run downward from n: each guess averages r and n/r, and the loop
        // stops once the guess no longer shrinks. For n = 10 the guesses run 10, 5, 3, and 3 is
        // returned.
        int r = n;
        for (int d = (r + 1) / 2; d < r; d = (r + n / r) / 2)
        {
            r = d;
        }

        return r;
    }

    /// <summary>The normal CDF at lead over spread, as a thousandth. With
    /// nothing left at stake it is 1000 to be ahead, 0 to be behind, and a
    /// coin toss on a draw.</summary>
    public static int Beat(int lead, int spread)
    {
        // WinChance passes a spread of zero when no rounds are left, so the standing is treated as
        // final.
        if (spread <= 0)
        {
            return lead > 0 ? 1000 : lead < 0 ? 0 : 500;
        }

        // ratio is the distance as a magnitude, in thousandths of a spread; the table covers only
        // the upper half, and a negative lead is mirrored at the end.
        int ratio = (lead < 0 ? -lead : lead) * 1000 / spread;
        int below;
        if (ratio >= 3000)
        {
            // Past three spreads the table's last entry holds.
            below = 999;
        }
        else
        {
            // Linear interpolation between entries a tenth of a spread apart: ratio 1250 gives t =
            // 12 and below = 885 + (903 - 885) * 50 / 100 = 894. Since t is at most 29, t + 1
            // always stays in the table.
            int t = ratio / 100;
            below = Phi[t] + (Phi[t + 1] - Phi[t]) * (ratio % 100) / 100;
        }

        // Mirroring means a lead of -1250 thousandths reads 1000 - 894 = 106.
        return lead < 0 ? 1000 - below : below;
    }

    /// <summary>The chance, per thousand, that the player's team ends the
    /// match below every other team, were the round's scores to be
    /// <paramref name="scores"/>, each team's totals summed over its seats.
    ///
    /// <para>The bot's working opinion of that: independent estimates per
    /// team, a normal CDF over how far apart they stand, the same notion of
    /// error at every stage of every game.</para></summary>
    public static int WinChance(FenverelState s, int seat, IReadOnlyList<int> scores)
    {
        FenverelConfig c = s.Config;
        // left is Rounds minus Round; when it is zero the spread is zero and every Beat gives a
        // settled result.
        int left = c.Rounds - s.Round;
        int teams = c.TeamCount;
        int[] ee = new int[teams];
        for (int p = 0; p < c.SeatCount; p++)
        {
            // Each team's expected end total is its seats' running totals plus the proposed round
            // scores.
            ee[c.TeamOf(p)] += s.Totals[p] + scores[p];
        }

        int mine = c.TeamOf(seat);
        // Isqrt(left * 10000) is the square root of left in hundredths, so the spread grows with
        // that root: 4 rounds left give Isqrt(40000) = 200 and a spread of 240.
        int spread = RoundSpread * Isqrt(left * 10000) / 100;
        int certain = 1000;
        for (int t = 0; t < teams; t++)
        {
            if (t != mine)
            {
                // The lead is the other team's total minus ours, so a lower total counts as ahead,
                // and the other teams are taken as independent, so their chances multiply. Ours at
                // 50 and theirs at 110 with a spread of 240 give ratio 250 and 579 + 39 * 50 / 100
                // = 598.
                certain = certain * Beat(ee[t] - ee[mine], spread) / 1000;
            }
        }

        return certain;
    }

    /// <summary>A player's best guess at what another player sits with: any
    /// other hand counts as its size in average cards; the viewer's own hand
    /// at its full total.</summary>
    private static int Left(FenverelState s, int seat, int viewer)
    {
        // Other seats' hands are judged by count alone, so 3 cards are guessed at 21 points.
        return seat == viewer ? Kc.Total(s.Hands[seat]) : s.Hands[seat].Count * AvgCardValue;
    }

    private static bool Silent(FenverelState s, int seat, int? winner, int? shofoh)
    {
        // Only in team play: partners of the winner or of the shofoh owner, but not those seats
        // themselves, score nothing for the round.
        return s.Config.Teams
            && ((winner != null && seat != winner && s.SameTeam(seat, winner.Value))
                || (shofoh != null && seat != shofoh && s.SameTeam(seat, shofoh.Value)));
    }

    /// <summary>Total scores for a plain kan by the winner: the winner's
    /// credit off their side, every descended loser paying the cards in their
    /// hand, every undescended one the penalty, on top of whatever they were
    /// owing as of this round. Unseen hands are guessed as
    /// <paramref name="viewer"/> would.</summary>
    public static int[] KanScores(FenverelState s, int winner, int viewer)
    {
        FenverelConfig c = s.Config;
        int[] count = new int[c.SeatCount];
        for (int p = 0; p < c.SeatCount; p++)
        {
            int pts;
            // Silence is tested first, so the winner's partners never pay, whatever their descent.
            if (Silent(s, p, winner, null))
            {
                pts = 0;
            }
            else if (p == winner)
            {
                // The credit is negative because scores are points owed, and WinChance treats
                // lower totals as better.
                pts = -c.KanCredit;
            }
            else
            {
                pts = s.Descended[p] ? Left(s, p, viewer) : c.KanNeverDescendedPenalty;
            }

            // Penalties already owed are always added, silent seats included.
            count[p] = s.Penalties[p] + pts;
        }

        return count;
    }

    /// <summary>Total scores for a hand of <paramref name="tier"/> where
    /// <paramref name="greed"/>, if any, takes the greed bonus, each player's
    /// penalties already owed included. Unseen hands are guessed as
    /// <paramref name="viewer"/> would.</summary>
    public static int[] HandScores(
        FenverelState s,
        int winner,
        HandTier tier,
        int? greed,
        int viewer)
    {
        FenverelConfig c = s.Config;
        int[] count = new int[c.SeatCount];
        for (int p = 0; p < c.SeatCount; p++)
        {
            int pts;
            if (Silent(s, p, winner, null))
            {
                pts = 0;
            }
            else if (p == winner)
            {
                pts = -c.HandCredit(tier);
            }
            else if (s.Descended[p])
            {
                // A descended loser pays the guessed leftover times the tier's multiplier.
                pts = Left(s, p, viewer) * c.HandLeftoverMultiplier(tier);
            }
            else
            {
                pts = c.HandNeverDescendedPenalty(tier);
            }

            // greed is nullable, so with no target the comparison is false for every seat and no
            // bonus is added.
            count[p] = s.Penalties[p] + (greed == p ? c.GreedBonus(tier) : 0) + pts;
        }

        return count;
    }

    /// <summary>Total scores for a shofoh by <paramref name="owner"/> off
    /// winner <paramref name="winner"/>'s hand, on top of the penalties each
    /// player is owing as of this round.</summary>
    public static int[] ShofohScores(
        FenverelState s,
        int owner,
        int winner,
        HandTier tier,
        int? greed)
    {
        FenverelConfig c = s.Config;
        int cred = c.ShofohCredit(tier);
        int[] count = new int[c.SeatCount];
        for (int p = 0; p < c.SeatCount; p++)
        {
            int pts;
            // Partners of both the winner and the owner are silenced here.
            if (Silent(s, p, winner, owner))
            {
                pts = 0;
            }
            else if (p == owner)
            {
                pts = -cred;
            }
            else if (p == winner)
            {
                // The winner's credit is twice the owner's, while descended bystanders pay
                // nothing.
                pts = -2 * cred;
            }
            else
            {
                pts = s.Descended[p] ? 0 : c.ShofohNeverDescendedPenalty(tier);
            }

            count[p] = s.Penalties[p] + (greed == p ? c.GreedBonus(tier) : 0) + pts;
        }

        return count;
    }

    /// <summary>The opponents a winner may send as the greed target
    /// immediately, in order.</summary>
    public static List<int> GreedTargets(FenverelState s, int winner, int? owner)
    {
        FenverelConfig c = s.Config;
        List<int> targets = new List<int>();
        // In team play each other team yields at most one target, and the owner's team is excluded
        // as well as the winner's.
        if (c.Teams)
        {
            for (int team = 0; team < c.TeamCount; team++)
            {
                if (c.TeamOf(winner) != team && (owner == null || c.TeamOf(owner.Value) != team))
                {
                    int probe = team;
                    int partner = c.PartnerOf(team)!.Value;
                    // With no owner, a team whose probe seat and partner have both descended
                    // yields no target. Otherwise the probe is sent, unless it has descended and
                    // its partner has not, in which case the partner is sent.
                    if (!(owner == null && s.Descended[probe] && s.Descended[partner]))
                    {
                        targets.Add(!s.Descended[probe] || s.Descended[partner]
                            ? probe : partner);
                    }
                }
            }
        }
        else
        {
            for (int p = 0; p < c.SeatCount; p++)
            {
                // Outside teams, a plain win may only target undescended opponents; with an owner,
                // anyone but the winner and the owner qualifies.
                if (p != winner && (owner == null ? !s.Descended[p] : p != owner.Value))
                {
                    targets.Add(p);
                }
            }
        }

        return targets;
    }

    /// <summary>The win chance against a little of everything: calling plain,
    /// and a greed play at anybody there could be to send.</summary>
    public static int HandChance(FenverelState s, int seat, HandTier tier)
    {
        // The plain call is the starting value, so the result is never below it, and a target
        // replaces it only when strictly better.
        List<int> targets = GreedTargets(s, seat, null);
        int chance = WinChance(s, seat, HandScores(s, seat, tier, null, seat));
        foreach (int target in targets)
        {
            int now = WinChance(s, seat, HandScores(s, seat, tier, target, seat));
            if (now > chance)
            {
                chance = now;
            }
        }

        return chance;
    }

    /// <summary>The seat's win chance summed over every opponent who could be
    /// the shofoh's winner, each at their best greed target, and how many
    /// opponents were counted.</summary>
    public static (int Chance, int Teams) ShofohChance(FenverelState s, int seat, HandTier tier)
    {
        FenverelConfig c = s.Config;
        int chance = 0;
        int teams = 0;
        // Each opponent seat counts once, so two partners are counted separately; teams holds this
        // seat count, and callers divide by it.
        for (int p = 0; p < c.SeatCount; p++)
        {
            if (p != seat && !s.SameTeam(p, seat))
            {
                List<int> targets = GreedTargets(s, p, seat);
                // Here seat is the shofoh's owner and p its winner; greed targets are taken from
                // p's side with seat as the owner.
                int now = WinChance(s, seat, ShofohScores(s, seat, p, tier, null));
                foreach (int target in targets)
                {
                    int next = WinChance(s, seat, ShofohScores(s, seat, p, tier, target));
                    if (next > now)
                    {
                        now = next;
                    }
                }

                chance += now;
                teams++;
            }
        }

        return (chance, teams);
    }

    /// <summary>The seat's lead over its opponents on a set of end-of-round
    /// scores. Every other team's margin is worth the same, so their sum
    /// stands in for an average.</summary>
    public static int Lead(FenverelState s, int seat, IReadOnlyList<int> scores)
    {
        int total = 0;
        for (int p = 0; p < s.Config.SeatCount; p++)
        {
            if (!s.SameTeam(p, seat))
            {
                // Scores are points owed, so a larger sum means the opponents owe more than this
                // seat.
                total += scores[p] - scores[seat];
            }
        }

        return total;
    }

    /// <summary>Whether a shofoh beats a plain kan on win chance, averaged
    /// over the opponents; on a tie, whether it leaves a larger lead.</summary>
    public static bool PrefersShofoh(FenverelState s, int seat, HandTier tier)
    {
        // own holds the plain kan's scores and is reused for the tie-break lead.
        int[] own = KanScores(s, seat, seat);
        int plain = WinChance(s, seat, own);
        var (boosted, teams) = ShofohChance(s, seat, tier);
        if (teams == 0)
        {
            // With no opponents there is nothing to average over, so the plain kan is kept.
            return false;
        }

        // Comparing the sum with plain times the count averages without integer division, so no
        // remainder is lost: a sum of 1501 over 3 against a plain 500 favours the shofoh.
        if (boosted != plain * teams)
        {
            return boosted > plain * teams;
        }

        // The tie-break uses only the no-greed shofoh scores and sums the lead across opponents,
        // which is matched by multiplying the kan lead by the count.
        int lost = 0;
        for (int p = 0; p < s.Config.SeatCount; p++)
        {
            if (p != seat && !s.SameTeam(p, seat))
            {
                lost += Lead(s, seat, ShofohScores(s, seat, p, tier, null));
            }
        }

        return lost > Lead(s, seat, own) * teams;
    }

    /// <summary>The better win chance of declaring kan and, where shofoh is
    /// allowed, the average chance of declaring a shofoh.</summary>
    public static int DeclareChance(FenverelState s, int seat, HandTier tier)
    {
        int kan = WinChance(s, seat, KanScores(s, seat, seat));
        if (!s.Config.ShofohAllowed)
        {
            return kan;
        }

        var (boosted, teams) = ShofohChance(s, seat, tier);
        // Here the average is truncated, so 1502 over 3 reads 500, ties a kan of 500 and keeps the
        // kan.
        return teams > 0 && boosted / teams > kan ? boosted / teams : kan;
    }

    /// <summary>The player's win chance should the likeliest opponent go out
    /// with a kan, in thousandths; 0 when there is no such opponent.</summary>
    public static int LoseChance(FenverelState s, int seat)
    {
        int other = LikeliestFinisher(s, seat);
        if (other == -1)
        {
            return 0;
        }

        // The ending is scored with this seat as viewer, so its own hand counts at full total and
        // every other hand at its card count times seven.
        return WinChance(s, seat, KanScores(s, other, seat));
    }

    /// <summary>The standard normal CDF Φ(i/10) in thousandths, from 0 to 3
    /// spreads.</summary>
    private static readonly int[] Phi =
    [
        500, 540, 579, 618, 655, 691, 726, 758,
        788, 816, 841, 864, 885, 903, 919, 933,
        945, 955, 964, 971, 977, 982, 986, 989,
        992, 994, 995, 997, 997, 998, 999
    ];
}
