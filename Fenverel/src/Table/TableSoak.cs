/*
 * Plays complete seeded sessions through TableController and reports which finished, stalled or
 * threw. Run walks every seat count, seed and half (throwing listeners, or a played seat 0), calls
 * PlayOut for each and folds the outcome into one Result. PlayOut ticks the controller in uneven
 * steps, counts moves, nudges it as a person would, and watches for a state that stops changing.
 * Perform and Lay turn a chosen FenverelMove into the controller's own tap and button calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Fenverel.Core.Audio;
using Fenverel.Domain;

namespace Fenverel.Table {
/// <summary>
/// Unattended table soak (TABLE.C15). Drives full sessions through the real
/// TableController — the same Tick/TurnNonce path the pilot uses — until the
/// match ends, with seeded jitter on which legal move is chosen, whether
/// declarations and Kasho are taken, and mid-turn re-sorts and drags.
/// </summary>
public static class TableSoak {
    /// <summary>
    /// Totals over all cases; Failures holds one line per case that did not end cleanly, and
    /// ToString appends these after the summary line.
    /// </summary>
    public sealed class Result {
        public int Matches;
        public int Finished;
        public int Stalled;
        public int Exceptions;
        public long Moves;
        public double Seconds;
        public readonly List<string> Failures = new List<string>();

        public override string ToString() {
            var sb = new StringBuilder();
            sb.Append("[TableSoak] matches=").Append(Matches)
                .Append(" finished=").Append(Finished)
                .Append(" stalled=").Append(Stalled)
                .Append(" exceptions=").Append(Exceptions)
                .Append(" moves=").Append(Moves)
                .Append(" seconds=").Append(Seconds.ToString("0.0"));
            foreach (var failure in Failures) {
                sb.Append("\n[TableSoak] FAIL ").Append(failure);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Play one session to MatchEnd. Returns null on a clean finish,
    /// otherwise a description of where it stopped. With `person` the soak
    /// also plays seat 0: prompts, moves, drags, sorts and style changes.
    /// </summary>
    public static string PlayOut(
        int seats, int seed, bool person, int rounds, out long moves) {
        // moves is an out parameter, so the caller's variable keeps the count reached so far even
        // when this method throws.
        moves = 0;
        // seed % 3 picks the bot level, so seed 7 casts 1.
        var table = new TableController(seed, new FenverelConfig(seats,
            rounds: rounds), (BotLevel)(seed % 3), null,
            dealerPick: true, animateDeal: true, turnClock: true);
        if (person) {
            // The soak routes cues nowhere.
            table.CuePlayer = _ => { };
        } else {
            // A cue player that throws proves audio failures never stop play.
            table.CuePlayer = _ => throw new InvalidOperationException("audio session");
            // A reporter that throws does the same for the round result path.
            table.RoundEnded += _ => throw new InvalidOperationException("reporter");
        }
        // Every draw below comes from this one generator in a fixed order; adding, removing or
        // reordering a draw changes every later choice for the same seed.
        var random = new Random(seed);
        var bot = new FenverelBot(BotLevel.Normal, random.Next(1000));
        var rules = FenverelRules.Instance;
        table.ConfirmDealer();
        // fingerprint and idle feed the stall detector, nonce holds a TurnNonce the soak chose to
        // sit out, and lastMove holds the MoveIndex already counted.
        var fingerprint = -1; var idle = 0; var nonce = -1;
        var lastMove = -1;
        for (var ticks = 0; ticks < 40000; ticks++) {
            // Uneven steps of 0.2–0.8 s.
            table.Tick(0.2f + random.Next(600) / 1000f);
            var s = table.Game;
            // Count each move once.
            if (s.MoveIndex != lastMove) {
                lastMove = s.MoveIndex;
                moves++;
            }
            // Checked after the move count, so the final move is counted before returning.
            if (s.Phase == TurnPhase.MatchOver) {
                return null;
            }
            // Dismiss the guide now and then, as a tap would.
            if (table.Guide != null && random.Next(2) == 0) {
                table.DismissGuide();
            }
            if (s.Phase == TurnPhase.RoundOver) {
                // Advances only when no announcement is showing, and then on one tick in four, so
                // scoring stays up for a random number of ticks.
                if (!table.Announcing.HasValue && random.Next(4) == 0) {
                    table.NextRound();
                }
            }
            if (person) {
                if (table.AutoPlay && random.Next(30) == 0) {
                    table.ResumeControl();
                }
                if (table.CanCallKasho && random.Next(4) == 0) {
                    table.CallKasho();
                }
                if (table.DeclareShown && random.Next(3) == 0) {
                    if (random.Next(2) == 0) {
                        table.DeclareKan();
                    } else {
                        table.DeclareShofoh();
                    }
                }
                if (table.PendingDiscard != null) {
                    if (random.Next(2) == 0) {
                        table.ConfirmPendingDiscard();
                    } else {
                        table.CancelPendingDiscard();
                    }
                }
            }
            // Seat 0 is driven only in the person half, and only while it is not on autoplay, not
            // frozen and not in round scoring.
            var myTurn = person && s.CurrentSeat == 0 && !table.AutoPlay
                && !table.Frozen && s.Phase != TurnPhase.RoundOver;
            // Once nonce equals the current TurnNonce, no move is tried for the rest of that turn;
            // each tick before then has a one-in-twelve chance of marking the turn this way.
            if (myTurn && nonce != table.TurnNonce) {
                // Now and then sit out a turn entirely.
                if (random.Next(12) == 0) {
                    nonce = table.TurnNonce;
                }
            }
            // Otherwise a move is tried on one tick in three until TurnNonce changes.
            if (myTurn && nonce != table.TurnNonce && random.Next(3) == 0) {
                var legal = rules.LegalMoves(s);
                FenverelMove move;
                try {
                    // One try in six plays a random legal move instead of the bot's choice, so
                    // moves other than the bot's are exercised.
                    move = random.Next(6) == 0 && legal.Count > 0
                        ? legal[random.Next(legal.Count)]
                        : bot.Choose(s, table.Groups, false);
                } catch (Exception) {
                    // If the bot throws, the first legal move is played; with no legal moves, move
                    // is null, Perform matches no case, and nothing happens.
                    move = legal.Count > 0 ? legal[0] : null;
                }
                Perform(table, move, random);
            }
            if (person) {
                // Mid-hand drags, re-sorts and style changes.
                if (random.Next(25) == 0 && s.Hands[0].Count > 1) {
                    var hand = s.Hands[0];
                    table.MoveCard(hand[random.Next(hand.Count)],
                        random.Next(hand.Count));
                }
                if (random.Next(40) == 0) {
                    table.ToggleSort();
                }
                if (random.Next(60) == 0) {
                    table.SetHandStyle((HandStyle)random.Next(3));
                }
            }
            // Stall detector: neither move nor phase changes for 90 ticks
            // outside round scoring.
            var fp = s.MoveIndex * 10 + (int)s.Phase;
            // Round scoring waits on NextRound, which this loop calls only on some ticks, so time
            // spent there is not counted as idle.
            if (fp == fingerprint && s.Phase != TurnPhase.RoundOver) {
                // Fails on the 91st unchanged tick in a row; Run counts a stall by the "stalled"
                // prefix of this text.
                if (++idle > 90) {
                    return "stalled: round " + s.Round + " seat " + s.CurrentSeat
                        + " " + s.Phase + " frozen " + table.Frozen
                        + " announcing " + table.Announcing
                        + " auto " + table.AutoPlay
                        + " pendingTake " + s.PendingTake;
                }
            } else {
                idle = 0;
                fingerprint = fp;
            }
        }
        // Reached only when 40000 ticks pass with neither MatchEnd nor a stall, such as a session
        // that keeps moving but never ends.
        return "did not finish in 40000 ticks (round " + table.Game.Round + ")";
    }

    /// <summary>
    /// Maps each move type to the controller call a player would make; a null or unlisted move
    /// falls through with no effect.
    /// </summary>
    static void Perform(TableController c, FenverelMove m, Random rnd) {
        switch (m) {
            case DrawStock _:
                c.DrawStock();
                return;
            case TakeDiscard _:
                c.TakeDiscard();
                return;
            case Descend d:
                Lay(c, d.Groups, rnd);
                return;
            case LayMelds l:
                Lay(c, l.Groups, rnd);
                return;
            case ExtendMeld e:
                c.DropOnMeld(e.Card, e.MeldId);
                return;
            case DiscardCard d:
                // One discard in five goes by double tap.
                if (rnd.Next(5) == 0) {
                    c.DoubleTapCard(d.Card);
                } else {
                    c.Discard(d.Card);
                }
                return;
            case DeclareKan _:
                c.DeclareKan();
                return;
            case DeclareShofoh _:
                c.DeclareShofoh();
                return;
            case ChargeGreed g:
                c.ChargeGreed(g.Target);
                return;
            case WaiveGreed _:
                c.WaiveGreed();
                return;
            case NextRound _:
                c.NextRound();
                return;
            case CallKasho _:
                c.CallKasho();
                return;
        }
    }

    /// <summary>
    /// Lay down by taps, the pilot's own path: half the time with the
    /// layout's cards selected, otherwise with nothing selected.
    /// </summary>
    static void Lay(TableController c, IReadOnlyList<IReadOnlyList<int>> groups,
                    Random rnd) {
        // Clear any prior selection by tapping it off.
        foreach (var prior in new List<int>(c.Selected)) {
            c.TapCard(prior);
        }
        if (rnd.Next(2) == 0) {
            foreach (var group in groups) {
                foreach (var card in group) {
                    c.TapCard(card);
                }
            }
        }
        // LayDown is called either way, so both the selected and the unselected lay-down paths are
        // exercised.
        c.LayDown();
    }

    /// <summary>
    /// Each seat count × seeds × {throwing, person} on the real controller.
    /// The throwing half installs a cue player and a RoundEnded listener that
    /// both throw; the person half also plays seat 0.
    /// </summary>
    public static Result Run(
        int[] seatCounts, int seeds, int rounds = 3, Action<string> log = null) {
        // Each case counts toward Matches before it runs, so a case that throws still counts
        // against Finished.
        var result = new Result();
        var clock = Stopwatch.StartNew();
        foreach (var seats in seatCounts) {
            for (var seed = 0; seed < seeds; seed++) {
                foreach (var person in new[] { false, true }) {
                    result.Matches++;
                    // The two halves of one case get different seeds.
                    var caseSeed = person ? 200 + seed : seed;
                    string failure;
                    long moves = 0;
                    try {
                        failure = PlayOut(seats, caseSeed, person, rounds, out moves);
                    } catch (Exception ex) {
                        failure = "exception " + ex.GetType().Name + ": " + ex.Message;
                        result.Exceptions++;
                    }
                    // Added even after an exception, since moves holds whatever PlayOut reached.
                    result.Moves += moves;
                    if (failure == null) {
                        result.Finished++;
                    } else {
                        if (failure.StartsWith("stalled")) {
                            result.Stalled++;
                        }
                        result.Failures.Add(seats + " seats · seed " + caseSeed + (person ? " · person" : " · throwing") + ": " + failure);
                    }
                    // A successful case is logged with C15 in place of a failure.
                    log?.Invoke("[TableSoak] " + seats + " seats seed " + caseSeed
                        + (person ? " person" : " throwing") + " → " + (failure ?? "C15") + " (" + moves + " moves)");
                }
            }
        }
        result.Seconds = clock.Elapsed.TotalSeconds;
        return result;
    }
}
}
