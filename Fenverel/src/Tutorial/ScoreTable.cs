/*
 * Renders a tutorial score table card from a game state in one of two layouts: a ledger with one
 * column per recorded round plus totals, or a single-round result with a status column and that
 * round's score. Build assembles the title, header row and one body row per seat. Row lays out
 * each row with proportional columns and right-to-left handling. State composes the status words,
 * and Signed formats every number cell.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tutorial {
  /// <summary>The score ledger / score table as a concept: rows per player, columns per round,
  /// total last.</summary>
  public static class ScoreTable {
    /// <summary>A signed points cell: "+42", "-30", "0".</summary>
    public static string Signed(int v) => v > 0 ? "+" + v : v < 0 ? "-" + (-v) : "0";

    public static VisualElement Build(FenverelState g, bool ledger) {
      var card = Kk.Solid(KkColors.Hex(1968662, 0.88f), 18f, KkColors.Hex(15318638, 0.5f), 1f);
      card.style.paddingLeft = 16f;
      card.style.paddingRight = 16f;
      card.style.paddingTop = 10f;
      card.style.paddingBottom = 10f;
      var title = Kk.Text(Loc.Tr(ledger ? "tutorial.lesson.ledger_title" : "tutorial.lesson.result_title"), 22,
        KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleCenter);
      title.style.height = 28f;
      card.Add(title);
      card.Add(KkUi.Gap(0, 6));
      var head = new List<string> { Loc.Tr("tutorial.lesson.col_player") };
      if (ledger) {
        // One header per RoundHistory entry, numbered from 1; the body rows read the same history,
        // so headers and cells line up.
        for (var r = 0; r < g.RoundHistory.Count; r++) head.Add(Loc.Tr("tutorial.lesson.col_round", r + 1));
        head.Add(Loc.Tr("tutorial.lesson.col_total"));
      } else {
        head.Add(Loc.Tr("tutorial.lesson.col_state"));
        head.Add(Loc.Tr("tutorial.lesson.col_score"));
      }
      // The last argument is the first column kept left-to-right in body rows: column 1 in the
      // ledger, where every column after the name is a number, and column 2 in the result view,
      // where column 1 holds status words.
      card.Add(Row(head, true, ledger ? 1 : 2));
      // Rows follow Config.SeatCount, so each RoundHistory round, Totals and RoundScores must hold
      // an entry per seat.
      for (var seat = 0; seat < g.Config.SeatCount; seat++) {
        var cells = new List<string> { TutorialUi.SeatName(seat) };
        if (ledger) {
          foreach (var round in g.RoundHistory) cells.Add(Signed(round[seat]));
          cells.Add(Signed(g.Totals[seat]));
        } else {
          cells.Add(State(g, seat));
          cells.Add(Signed(g.RoundScores[seat]));
        }
        var row = Row(cells, false, ledger ? 1 : 2);
        card.Add(row);
      }
      return card;
    }

    /// <summary>Status words for a score row: the round winner (by Kan or by hand), otherwise
    /// down / not down, plus the Greed tag.</summary>
    private static string State(FenverelState g, int seat) {
      var tags = new List<string>();
      // A winner gets only the winner tag, never the down or not-down tag.
      if (g.RoundWinner == seat)
        tags.Add(Loc.Tr(g.Ending == RoundEnding.Kan ? "tutorial.lesson.state_winner_kan"
          : "tutorial.lesson.state_winner_hand"));
      else
        tags.Add(Loc.Tr(g.Descended[seat] ? "tutorial.lesson.state_down"
          : "tutorial.lesson.state_not_down"));
      // The Greed tag needs both the matching target seat and a positive amount, so a zero charge
      // shows nothing.
      if (g.GreedTarget == seat && g.GreedAmount > 0) tags.Add(Loc.Tr("tutorial.lesson.greed_tag"));
      return string.Join(" ", tags);
    }

    /// <summary>One table row; in right-to-left languages the columns are reversed.
    /// In body rows, cells from index <paramref name="numeric"/> on keep left-to-right direction.</summary>
    private static VisualElement Row(List<string> cells, bool head, int numeric) {
      var row = KkUi.Row(0f, Align.Center);
      // In right-to-left languages the whole row reverses, so the player column appears on the
      // right.
      row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
      row.style.height = head ? 26f : 34f;
      row.style.borderBottomWidth = 1f;
      row.style.borderBottomColor = head ? KkColors.Hex(15318638, 0.5f) : KkColors.GlassStroke;
      for (var i = 0; i < cells.Count; i++) {
        var cell = Kk.Text(cells[i], head ? 11 : 14, head ? KkFont.BodySemiBold : KkFont.BodyMedium,
            head ? KkColors.TextSecondary : KkColors.TextPrimary, TextAnchor.MiddleCenter);
        // Number cells stay left-to-right so a sign such as the one in +42 keeps its place inside
        // reversed rows.
        if (i >= numeric && !head) cell.languageDirection = LanguageDirection.LTR;
        // With flexBasis 0, widths follow the grow ratios: a two-round ledger has weights 3, 2, 2,
        // 2, giving the name column a third of the row.
        cell.style.flexGrow = i == 0 ? 3f : 2f;
        cell.style.flexBasis = 0f;
        cell.style.height = head ? 26f : 34f;
        Kk.Fit(cell, 7f);
        row.Add(cell);
      }
      return row;
    }
  }
}
