/*
 * Collects (text, pixel size, font face) triples and then adds one label per triple to a hidden
 * wrapping row under the given parent. The triples cover seat names, seat-keyed feed and notice
 * lines, general hint keys, result and ledger keys, call banners, and a digit-and-symbol line for
 * each face. Seat lines are filled with sample numbers and a run of card names, so the finished
 * text looks like what play produces. A delayed tween detaches the row, so one call to Run with a
 * state whose Config.SeatCount is set is all a caller needs.
 */
namespace Fenverel.Table;

using System.Collections.Generic;
using System.Text;
using Fenverel.Domain;

/// <summary>Pre-warms the table's dynamic text at its final sizes and weights, so the glyphs are
/// built before play. It runs once, in a nearly transparent row that removes itself after a short
/// delay. Every seat-named string goes through for every present seat, with that seat's gendered
/// keys.</summary>
public static class HudWarmup
{
	public static void Run(UnityEngine.UIElements.VisualElement parent, Fenverel.Domain.FenverelState g)
	{
		var warm = new UnityEngine.UIElements.VisualElement
		{
			name = "warmup", pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
		};
		warm.style.position = UnityEngine.UIElements.Position.Absolute;
		// Absolute placement at the top-left keeps the row out of the parent's flow. The 844
		// width, together with row direction and wrapping, breaks the labels into lines of that
		// width instead of one endless row.
		warm.style.left = 0; warm.style.top = 0; warm.style.width = 844f;
		warm.style.opacity = 0.004f;              // 4/1000: non-zero so it still renders, invisible
		warm.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
		warm.style.flexWrap = UnityEngine.UIElements.Wrap.Wrap;
		parent.Add(warm);
		SeatProfile[] seats = SeatCast.Seats(g.Config.SeatCount);
		var strs = new System.Collections.Generic.List<(string, float, Fenverel.Core.UI.KkFont)>();
		var cards = new System.Text.StringBuilder();
		for (int r = 1; r <= 13; r++)
		{
			cards.Append(H.CardName(Fenverel.Domain.Kc.Make(Fenverel.Domain.Suit.Spade, r))).Append(' ');
		}
		foreach (Fenverel.Domain.Suit suit in System.Enum.GetValues(typeof(Fenverel.Domain.Suit)))
		{
			cards.Append(H.CardName(Fenverel.Domain.Kc.Make(suit, 1))).Append(' ');
		}
		foreach (SeatProfile seat in seats)
		{
			// gd is appended to each key prefix, so every seat loads its own variant of each
			// seat-keyed string.
			string name = seat.DisplayName, gd = seat.G;
			strs.Add((name, 11f, Fenverel.Core.UI.KkFont.BodyBold));
			strs.Add((name, 13f, Fenverel.Core.UI.KkFont.BodyBold));
			foreach (string key in new[] { "feed_draw_", "feed_take_", "feed_discard_", "feed_lay_" })
			{
				strs.Add((H.T("game." + key + gd, name), 12f, Fenverel.Core.UI.KkFont.BodyBold));
			}
			strs.Add((H.T("game.feed_descend_" + gd, name, 97), 12f, Fenverel.Core.UI.KkFont.BodyBold));
			strs.Add((H.T("game.notice_take_" + gd, name, cards.ToString()), 14f, Fenverel.Core.UI.KkFont.BodyMedium));
			strs.Add((H.T("game.notice_descent_" + gd, name, 105), 14f, Fenverel.Core.UI.KkFont.BodyMedium));
			strs.Add((H.T("game.notice_settle_" + gd, name), 14f, Fenverel.Core.UI.KkFont.BodyMedium));
			// Several keys are joined with spaces into one label, which builds fewer elements
			// while still covering the same text.
			strs.Add((
				H.T("game.notice_two_left_" + gd, name) + " " + H.T("game.notice_one_left_" + gd, name)
				+ " " + H.T("game.notice_hand_descent_" + gd, name), 14f, Fenverel.Core.UI.KkFont.BodyMedium));
			strs.Add((
				H.T("game.from_seat", name) + " " + H.T("game.hint_wait", name) + " "
				+ H.T("game.descent_of", name) + " " + H.T("game.hand_of", name), 10f, Fenverel.Core.UI.KkFont.BodyLight));
			strs.Add((H.T("game.hint_draw_from", name), 12f, Fenverel.Core.UI.KkFont.BodyLight));
		}
		foreach (string key in new[]
		{
			"hint_draw", "hint_act", "hint_act_drawn", "hint_settle", "hint_draw_settled", "thinking",
			"feed_reshuffle", "settle_tag", "auto_on", "auto_pending", "auto_resume",
			"selection_total", "groups_total", "bar_label", "my_score", "round",
		})
		{
			strs.Add((H.T("game." + key), 12f, Fenverel.Core.UI.KkFont.BodyLight));
		}
		foreach (string key in new[]
		{
			"round_result", "col_player", "col_status", "col_cards", "col_multiplier", "col_penalties",
			"col_sharra", "col_total", "status_hand", "status_hand_lon", "status_hand_zat", "status_kan", "status_shofoh",
			"status_not_descended", "status_descended", "status_descended_m", "continue", "ledger", "next_in",
			"ledger_title", "ledger_live", "ledger_round", "ledger_total", "ledger_player", "ledger_rank",
			"greed_title", "greed_waive", "greed_ledger", "call_owner", "call_others", "finish_title",
			"finish_kan", "finish_shofoh", "finish_you", "finish_others", "dealer_tag", "descend",
			"hand_btn", "draw_btn", "take_btn",
		})
		{
			// Every key in this list gets the same two arguments, 1 and the first seat's name,
			// whether or not that key's text uses them.
			strs.Add((H.T("game." + key, 1, seats[0].DisplayName), 13f, Fenverel.Core.UI.KkFont.BodyBold));
		}
		foreach (string key in new[] { "call_kan", "call_hand", "call_hand_lon", "call_hand_zat", "call_shofoh" })
		{
			strs.Add((H.T("game." + key), 30f, Fenverel.Core.UI.KkFont.Title));
		}
		strs.Add(((H.T("game.round_result", 1) + " " + H.T("game.ledger_title") + " "
			+ H.T("game.greed_title")), 26f, Fenverel.Core.UI.KkFont.Title));
		foreach (Fenverel.Core.UI.KkFont face in new[]
		{
			Fenverel.Core.UI.KkFont.Body, Fenverel.Core.UI.KkFont.BodyLight, Fenverel.Core.UI.KkFont.BodyBold,
			Fenverel.Core.UI.KkFont.BodyMedium, Fenverel.Core.UI.KkFont.Body, Fenverel.Core.UI.KkFont.BodyBold,
			Fenverel.Core.UI.KkFont.Body, Fenverel.Core.UI.KkFont.Body, Fenverel.Core.UI.KkFont.Number,
			Fenverel.Core.UI.KkFont.Title,
		})
		{
			// One identical line is added for each listed face. It includes the typographic minus
			// and × next to the ASCII hyphen.
			strs.Add(("0123456789 +−-·/#×=. 10 11 12 13 14 15 85 97 105", 12f, face));
		}
		foreach ((string txt, float px, Fenverel.Core.UI.KkFont face) in strs)
		{
			UnityEngine.UIElements.Label w = Fenverel.Core.UI.Kk.Text(txt, px, face,
				UnityEngine.Color.white, UnityEngine.TextAnchor.MiddleLeft, false);
			H.Direction(w, txt);
			warm.Add(w);
		}
		// The tween targets warm and passes it back as h, so the callback captures nothing. After
		// 1.2 seconds the whole row and all its labels leave the hierarchy.
		PrimeTween.Tween.Delay(warm, 1.2f).OnComplete(warm, (h) => h.RemoveFromHierarchy());
	}
}
