/*
 * Builds the end-of-match overlay as one UI Toolkit tree under Root, with a dimmer and glow, a
 * headline, a podium of seats or team cards, compact rows for fourth place onward, a reward
 * explanation line, an XP row and the button row. Every RewardPill created by Place, TeamPlace and
 * Rest is collected in one list. A local Apply repaints those pills, the explanation line and the
 * XP chip from the MatchRewards object. Apply runs once during construction and again on every
 * Changed event until the panel is detached. RewardPill remembers the last value it showed, so
 * repeated paints with the same figure leave it alone.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Table.H;

namespace Fenverel.Table
{
	/// <summary>
	/// The match-finished stage: a dimmed table with a warm glow behind it, a
	/// headline above, the podium of the top three (or the team cards in a team
	/// match), compact rows for every further place, the reward explanation, the
	/// XP row and the button row. Reward pills repaint whenever the match rewards
	/// change, so a late server ruling settles in place.
	///
	/// The reveal is place by place: third and second come in first, and first
	/// place lands last with an overshoot. First place wears a rocking crown.
	/// </summary>
	public sealed class MatchResultPanel
	{
		/// <summary>
		/// The element callers insert into their hierarchy; everything the constructor builds hangs
		/// beneath it.
		/// </summary>
		public readonly VisualElement Root;

		/// <summary>
		/// Vertical offsets for each band of the stage, fed to Abs or CenterAt; a team podium sits
		/// 22 lower than PodiumTop.
		/// </summary>
		const float HeadTop = 4f;
		const float PodiumTop = 24f;
		const float RestTop = 252f;
		const float WhyTop = 291f;
		const float VipTop = 309f;
		const float ButtonsTop = 342f;

		/// <summary>
		/// Filled as the cards are built, before Apply first runs, so Apply reaches every pill on
		/// the stage.
		/// </summary>
		readonly List<RewardPill> _pills = new();

		public MatchResultPanel(FenverelState g, Action onAgain, Action onLobby,
			TeamLayout teams = null, MatchRewards rewards = null, Action onLedger = null)
		{
			Root = Kk.Box("match-result").Fill();

			// A dimmer with a little weight so the celebration reads against
			// the table it sits over, rather than floating loose on it.
			VisualElement dim = Kk.Box(null).Fill();
			// The dimmer overhangs Root by 400 on each side and 300 above and below, so it still
			// covers the table when Root is smaller than the view.
			dim.style.left = -400f;
			dim.style.right = -400f;
			dim.style.top = -300f;
			dim.style.bottom = -300f;
			dim.style.backgroundColor = KkColors.BgDeep;
			// With Position picking, the dimmer can be the target of pointer events, so presses
			// over it land on it rather than on the table behind.
			dim.pickingMode = PickingMode.Position;
			Root.Add(dim);
			KkMotion.Opacity(dim, 0f, 1f, 0.36f, 0f, Ease.OutCubic);

			// Warmth behind the whole stage.
			VisualElement glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.35f));
			glow.Abs(212, 14, 420, 260);
			Root.Add(glow);
			KkMotion.Opacity(glow, 0f, 1f, 0.36f, 0f, Ease.OutCubic);

			// Seat-indexed display names, used only by the team cards' members line.
			int seats = g.Config.SeatCount;
			string[] names = new string[seats];
			for (int i = 0; i < seats; i++) names[i] = SeatCast.At(seats, i).DisplayName;

			// The match headline above the podium.
			Label headline = Kk.Text(MatchSummary.Headline(g, teams), 12f, KkFont.Body,
				KkColors.TextSecondary, TextAnchor.MiddleCenter, false);
			headline.name = "match-headline";
			headline.Abs(72, HeadTop, 700, 18);
			headline.Fit();
			Root.Add(headline);
			KkMotion.Opacity(headline, 0f, 1f, 0.36f, 0.20f, Ease.OutCubic);

			// Seat indices in finishing order, so ranking[0] is first place; the solo branch reads
			// ranking[2], so it expects at least three entries.
			IReadOnlyList<int> ranking = MatchSummary.Order(g, teams);
			// Solo matches show the top three seats; a team match shows each
			// team's card. Either way the runners-up flank first place.
			VisualElement podium = Row(Align.FlexEnd);
			Root.Add(CenterAt(teams != null ? (PodiumTop + 22f) : PodiumTop, podium));

			if (teams != null)
			{
				// Team indices best first; order[1] is read unconditionally, so at least two teams
				// are expected, and a third card exists only when there are more.
				int[] order = TeamScoring.Ranking(teams, g.Totals);
				VisualElement first = TeamPlace(g, teams, order[0], 1, names, _pills);
				VisualElement second = TeamPlace(g, teams, order[1], 2, names, _pills);
				VisualElement third = order.Length > 2 ? TeamPlace(g, teams, order[2], 3, names, _pills) : null;
				// Children go in as third, first, second, so first sits in the middle; with only
				// two teams first is on the left and second on the right.
				if (third != null) { podium.Add(third); podium.Add(Gap(28)); }
				podium.Add(first);
				podium.Add(Gap(28));
				podium.Add(second);
				// Reveal index, not place, sets the timing: third starts at 0.25s, second at 0.34s
				// and first at 0.43s.
				if (third != null) Reveal(third, 0);
				Reveal(second, 1);
				Reveal(first, 2);     // first place lands last, with the crown
			}
			else
			{
				// First place stands tallest in the middle with second and third
				// either side.
				VisualElement third = Place(g, ranking[2], 3, _pills);
				VisualElement first = Place(g, ranking[0], 1, _pills);
				VisualElement second = Place(g, ranking[1], 2, _pills);
				podium.Add(third);
				podium.Add(Gap(34));
				podium.Add(first);     // first place stands centre stage between them
				podium.Add(Gap(34));
				podium.Add(second);
				Reveal(third, 0);
				Reveal(second, 1);
				Reveal(first, 2);     // first place lands last, with the crown

				// Places from fourth on sit in compact rows under the podium.
				if (ranking.Count > 3)
				{
					VisualElement rest = Row(Align.Center);
					rest.name = "match-rest";
					// Places read right to left in right-to-left languages.
					rest.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
					// With more than five seats the rows close up a little so
					// they all still fit.
					bool wide = ranking.Count > 5;
					// Index i is place i+1. Each row rises 0.08s after the one before, so fourth
					// starts at 0.70s, fifth at 0.78s and sixth at 0.86s.
					for (int i = 3; i < ranking.Count; i++)
					{
						if (i > 3) rest.Add(Gap(wide ? 8 : 10));
						VisualElement row = Rest(g, ranking[i], i + 1, wide, _pills);
						rest.Add(row);
						KkMotion.Rise(row, 0.70f + 0.08f * (i - 3), 10f, 0.4f);
					}
					Root.Add(CenterAt(RestTop, rest));
				}
			}

			// The button row at the bottom; the ledger button only appears when
			// there is a ledger to open, and the other buttons widen without it.
			VisualElement row2 = Row(Align.Center);
			// Buttons run ledger (when present), lobby, share, again; without a ledger the other
			// three grow from 110 to 120 wide.
			if (onLedger != null)
			{
				row2.Add(new KkButton(T("kkend.ledger"), onLedger, ButtonStyle.Ghost, 110, 40, 14, 14,
					KkFont.BodyMedium, Fenverel.Core.Audio.Cue.UiTap));
				row2.Add(Gap(10));
			}
			int btnW = onLedger != null ? 110 : 120;
			row2.Add(new KkButton(T("game.match_lobby"), onLobby, ButtonStyle.Ghost, btnW, 40, 14, 14,
				KkFont.BodyMedium, Fenverel.Core.Audio.Cue.UiTap));
			row2.Add(Gap(10));
			// Declared before assignment so the click handler can pass the share button itself to
			// TextOrCopy.
			KkButton share = null;
			share = new KkButton(T("game.match_share"), () =>
			{
				// Shares the local player's place and total, or copies the text
				// where sharing is unavailable.
				int place = 0;
				// Finds seat 0's place; if seat 0 is not in the ranking, place stays 0.
				for (int i = 0; i < ranking.Count; i++) if (ranking[i] == 0) place = i + 1;
				Fenverel.Core.Platform.NativeShare.TextOrCopy(teams != null
					? T("pairs.share_text", TeamScoring.Places(teams, g.Totals)[teams.TeamOf(0)],
						TeamScoring.Totals(teams, g.Totals)[teams.TeamOf(0)])
					: T("game.match_share_text", place, g.Totals[0]),
					share, Root, T("game.match_share"), 330f);
			}, ButtonStyle.Secondary, btnW, 40, 14, 14, KkFont.BodyMedium, Fenverel.Core.Audio.Cue.UiTap);
			row2.Add(share);
			row2.Add(Gap(10));
			row2.Add(new KkButton(T("game.match_again"), onAgain, ButtonStyle.Primary, btnW, 40, 14, 14,
				KkFont.BodyMedium, Fenverel.Core.Audio.Cue.Confirm));
			// The reward explanation line, above the XP row.
			Label why = Kk.Text("", 11f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, false);
			// Starts empty; Apply sets its text and hides it whenever WhyLine returns null.
			why.Abs(122, WhyTop, 600, 16);
			why.Fit(7f);
			Root.Add(why);

			// The XP chip with the VIP XP line beside it.
			VisualElement pillRow = Row(Align.Center);
			XpChip xpChip = new XpChip();
			VisualElement xpBand = xpChip.Root;
			pillRow.Add(xpBand);
			// This spacer is shown only when there is XP to show, so the row does not carry a
			// stray gap.
			VisualElement xpGap = Gap(8);
			pillRow.Add(xpGap);
			// The router is fetched through a callback each time the line needs it, rather than
			// read once here.
			pillRow.Add(new Fenverel.Store.VipXpLine(() => Fenverel.App.FenverelApp.Instance.Router));
			Root.Add(CenterAt(VipTop, pillRow));

			// At most the top three seats; WhyLine gets these to explain the podium's rewards.
			List<int> podiumSeats = new List<int>();
			for (int i = 0; i < Math.Min(3, ranking.Count); i++) podiumSeats.Add(ranking[i]);

			// A local function, so it can reach why, xpChip and xpGap after construction; with
			// null rewards every pill computes 0 and hides, and the chip gets -1.
			void Apply()
			{
				foreach (RewardPill pill in _pills) pill.Paint(rewards);
				string line = MatchRewards.WhyLine(rewards, podiumSeats);
				why.text = line ?? "";
				H.Display(why, line != null);
				int xp = rewards != null ? rewards.MyXp : -1;
				xpChip.Set(xp);
				H.Display(xpGap, xp > 0);
			}

			// Runs before any event, so the first frame already reflects whatever the rewards
			// hold.
			Apply();
			if (rewards != null)
			{
				Action changed = () => Apply();
				rewards.Changed += changed;
				// Dropping the handler on detach keeps the rewards object from calling into a
				// panel that is no longer shown.
				Root.RegisterCallback<DetachFromPanelEvent>(_ => rewards.Changed -= changed);
			}

			VisualElement buttons = CenterAt(ButtonsTop, row2);
			Root.Add(buttons);
			KkMotion.Enter(buttons, 0.87f, 10f, 0.24f);
		}

		/// <summary>
		/// A place card's entrance: it fades, rises and scales into place after a
		/// short delay; first place lands last with an overshoot.
		/// </summary>
		static void Reveal(VisualElement place, int order)
		{
			// order 0 lands first, 2 (first place) lands last
			float delay = 0.03f * order * 3f + 0.25f;
			// All three tweens share one start delay and run together over 0.36s; only first place
			// uses OutBack, the overshoot, for both its rise and its scale.
			var tween = Sequence.Create()
				.Group(KkMotion.Opacity(place, 0f, 1f, 0.36f, delay, Ease.OutCubic))
				.Group(KkMotion.Translate(place, new Vector2(0f, 22f), Vector2.zero, 0.36f, delay,
					order == 2 ? Ease.OutBack : Ease.OutQuint))
				.Group(KkMotion.ScaleTo(place, 0.94f, 1f, 0.36f, delay, order == 2 ? Ease.OutBack : Ease.OutCubic));
			// Hands the sequence to TableTweens rather than leaving it untracked.
			TableTweens.Track(tween);
		}

		/// <summary>
		/// A whole team's place card: the team's faces above a banner carrying
		/// the place and team name, the members, the team's combined score and
		/// gap, and a reward pill. First place wears the crown.
		/// </summary>
		static VisualElement TeamPlace(FenverelState g, TeamLayout teams, int team, int place,
			string[] names, List<RewardPill> pills)
		{
			bool winner = place == 1;
			int seats = g.Config.SeatCount;
			VisualElement card = Column(Align.Center);
			card.name = "match-team-" + place;

			if (winner)
			{
				VisualElement crown = Fenverel.Core.UI.KkUi.Icon("crown", 26);
				card.Add(crown);
				card.Add(Gap(0, 4));
				// Rocks between -4 and 4 degrees over 1.4s, reversing each cycle, with -1 cycles
				// so it never stops on its own.
				Loop(crown, Tween.Custom(crown, -4f, 4f, 1.4f,
					(e, v) => e.style.rotate = new StyleRotate(new Rotate(new Angle(v, AngleUnit.Degree))),
					Ease.InOutSine, -1, CycleMode.Yoyo));
			}

			// The team's faces above its banner.
			card.Add(TeamLook.Faces(teams, team, seats, winner ? 60f : 44f));
			card.Add(Gap(0, 6));

			VisualElement banner = Capsule(TeamLook.Color(team), null, 1f);
			banner.style.flexDirection = FlexDirection.Row;
			H.Pad(banner, 8, 1f, 8, 2f);
			banner.Add(Text(place + " · " + TeamLook.Name(team), 11f, KkFont.BodyBold, KkColors.BgDeep));
			card.Add(banner);
			card.Add(Gap(0, 5));

			Label who = Text(MatchSummary.MembersLine(teams, team, g.Totals, names),
				winner ? 15f : 12f, KkFont.BodyMedium, KkColors.TextPrimary);
			who.style.maxWidth = winner ? 240 : 200;
			who.Fit();
			card.Add(who);
			card.Add(Gap(0, 4));
			card.Add(Text(MatchSummary.PointsLine(TeamScoring.Totals(teams, g.Totals)[team],
					MatchSummary.TeamGap(teams, g.Totals, team)),
				12f, KkFont.Body, KkColors.TextSecondary));
			card.Add(Gap(0, 6));

			List<int> members = new List<int>();
			// Members are every seat whose team matches, in seat order.
			for (int seat = 0; seat < seats; seat++) if (teams.TeamOf(seat) == team) members.Add(seat);
			RewardPill reward = new RewardPill(r =>
			{
				// The card shows the best member's coins: members earning 30 and 50 give 50. Any
				// negative member value returns -1 at once, which Paint treats as pending, and
				// seats past the coins array count as 0.
				if (r == null) return 0;
				int best = 0;
				foreach (int seat in members)
				{
					int coins = seat < r.Coins.Length ? r.Coins[seat] : 0;
					if (coins < 0) return -1;
					best = Math.Max(best, coins);
				}
				return best;
			}, true, 14f, r =>
			{
				if (r == null) return null;
				// The suffix appears only when every member earned more than zero and the team has
				// more than one member.
				foreach (int seat in members) if (seat >= r.Coins.Length || r.Coins[seat] <= 0) return null;
				// When every member earned, the amount is shown once per member.
				return members.Count > 1 ? T("pairs.each") : null;
			});
			pills.Add(reward);
			card.Add(reward.Root);
			return card;
		}

		static VisualElement Place(FenverelState g, int seat, int place, List<RewardPill> pills)
		{
			SeatProfile seatOf = SeatCast.At(g.Config.SeatCount, seat);
			bool winner = place == 1;
			// Avatar frames shrink by place: 80 for first, 64 for second, 58 for third.
			float size = winner ? 80f : (place == 2 ? 64f : 58f);

			VisualElement card = Column(Align.Center);
			card.name = "match-place-" + place;

			if (winner)
			{
				VisualElement crown = Fenverel.Core.UI.KkUi.Icon("crown", 26);
				card.Add(crown);
				card.Add(Gap(0, 4));
				// rocks gently back and forth for as long as the card is shown
				Loop(crown, Tween.Custom(crown, -4f, 4f, 1.4f,
					(e, v) => e.style.rotate = new StyleRotate(new Rotate(new Angle(v, AngleUnit.Degree))),
					Ease.InOutSine, -1, CycleMode.Yoyo));
			}

			VisualElement frame = winner
				? new KkBox(new Color32(255, 241, 199, 255), new Color32(217, 164, 65, 255), size / 2f, 90f, false)
				: Kk.Solid(KkColors.GlassFillStrong, size / 2f,
					seat == 0 ? KkColors.WithAlpha(KkColors.Gold300, 0.6f) : (Color?)null, 1.5f);
			frame.style.width = size;
			frame.style.height = size;
			frame.style.alignItems = Align.Center;
			frame.style.justifyContent = Justify.Center;
			// The avatar is 10 smaller than its frame, leaving a 5-pixel ring on each side.
			frame.Add(Avatar(seatOf.Avatar, size - 10));
			card.Add(frame);
			card.Add(Gap(0, 5));

			// The place is set in a small capsule so it reads against anything.
			VisualElement banner = Capsule(
				winner ? new Color(0, 0, 0, 0) : KkColors.GlassFillStrong, null, 1f);
			banner.style.flexDirection = FlexDirection.Row;
			if (winner)
			{
				// The winner's banner gets a gold fill beneath the dark numeral.
				KkBox goldBanner = new KkBox(new Color32(255, 241, 199, 255), new Color32(217, 164, 65, 255), 999f, 90f, false);
				// Added before the numeral, so the numeral draws on top of the gold fill.
				goldBanner.Fill();
				banner.Add(goldBanner);
			}
			H.Pad(banner, 8, 1f, 8, 2f);
			banner.Add(Text(place.ToString(), 11f, KkFont.BodyBold,
				winner ? KkColors.TextInverse : KkColors.TextPrimary));
			card.Add(banner);
			card.Add(Gap(0, 4));

			Label name = Text(seatOf.DisplayName, winner ? 18 : 13, KkFont.BodyMedium, KkColors.TextPrimary);
			name.style.maxWidth = winner ? 170 : 140;
			name.Fit();
			card.Add(name);
			card.Add(Gap(0, 2));
			Label points = Text(MatchSummary.PointsLine(g.Totals[seat], MatchSummary.Gap(g.Totals, seat)), 12,
				KkFont.Body, KkColors.TextSecondary);
			card.Add(points);
			card.Add(Gap(0, 5));

			RewardPill reward = new RewardPill(RewardPill.Seat(seat), true);
			pills.Add(reward);
			card.Add(reward.Root);
			return card;
		}

		static VisualElement Rest(FenverelState g, int seat, int place, bool compact, List<RewardPill> pills)
		{
			SeatProfile seatOf = SeatCast.At(g.Config.SeatCount, seat);
			// Seat 0's row is edged in gold, the others in the plain glass stroke.
			VisualElement row = Kk.Solid(RowFill, 17f, seat == 0 ? KkColors.WithAlpha(KkColors.Gold300, 0.5f) : KkColors.GlassStroke, 1f);
			row.name = "match-place-" + place;
			row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
			row.style.alignItems = Align.Center;
			row.style.height = 34;
			// Keeps every row at full size instead of letting a crowded line squeeze it.
			row.style.flexShrink = 0f;
			H.Pad(row, 6, 0, 10, 0);

			VisualElement badge = Capsule(KkColors.GlassFillStrong, null, 1f);
			H.Pad(badge, 7, 1f, 7, 2f);
			badge.Add(Text(place.ToString(), 11f, KkFont.BodyBold, KkColors.TextPrimary));
			row.Add(badge);
			row.Add(Gap(6, 0));

			row.Add(Avatar(seatOf.Avatar, 26));
			row.Add(Gap(6, 0));
			Label name = Text(seatOf.DisplayName, 13f, KkFont.BodyMedium, KkColors.TextPrimary);
			name.style.maxWidth = compact ? 84 : 110;
			name.Fit();
			row.Add(name);
			row.Add(Gap(8, 0));

			VisualElement stats = Column(Loc.IsRtl ? Align.FlexEnd : Align.FlexStart);
			stats.Add(Text(T("game.match_points", MatchSummary.Num(g.Totals[seat])), 12f, KkFont.BodyMedium, KkColors.TextSecondary));
			int gap = MatchSummary.Gap(g.Totals, seat);
			// The gap line shows only for a positive gap, so a row with no gap keeps a single
			// line.
			if (gap > 0) stats.Add(Text(MatchSummary.GapLine(gap), 10f, KkFont.Body,
				KkColors.WithAlpha(KkColors.StateDanger, 0.85f)));
			row.Add(stats);

			RewardPill reward = new RewardPill(RewardPill.Seat(seat), false, 12f);
			pills.Add(reward);
			// The spacer goes in before the pill so both can be hidden together when nothing was
			// earned.
			row.Add(reward.Gap);
			row.Add(reward.Root);
			return row;
		}
	}

	/// <summary>
	/// A match-finished reward pill — a coin mark and the amount. The server's
	/// ruling may arrive late, so while it is pending the pill pulses with an
	/// ellipsis, and it settles with a count-up once the real figure is in;
	/// painting again with the same value does nothing. A pill that keeps its
	/// room only hides itself, so the card beneath it holds still whether or not
	/// the seat earned anything.
	/// </summary>
	public sealed class RewardPill
	{
		public readonly VisualElement Root;
		public readonly VisualElement Gap;

		readonly Label _amount;
		readonly Label _suffix;
		readonly System.Func<MatchRewards, int> _valueOf;
		readonly System.Func<MatchRewards, string> _suffixOf;
		readonly bool _keepsRoom;
		Tween _pulse;
		/// <summary>
		/// Painted values are -1 for pending and 0 or more otherwise, so -2 makes the first Paint
		/// always draw.
		/// </summary>
		int _shown = -2;  // never the same as any painted value

		public RewardPill(System.Func<MatchRewards, int> valueOf, bool keepsRoom, float size = 14f,
			System.Func<MatchRewards, string> suffixOf = null)
		{
			_valueOf = valueOf;
			_suffixOf = suffixOf;
			_keepsRoom = keepsRoom;
			Root = Glass(999f, RowFill);
			Root.name = "reward-pill";
			// Pills at size 14 or larger get 10 of side padding, smaller ones 8.
			H.Pad(Root, size >= 14 ? 10 : 8, 3f, size >= 14 ? 10 : 8, 4f);
			_amount = Text("+0", size, KkFont.BodyMedium, KkColors.Gold300);
			// Keeps the plus sign before the digits in right-to-left layouts.
			_amount.languageDirection = LanguageDirection.LTR;
			Root.Add(_amount);
			Root.Add(H.Gap(4, 0));
			Root.Add(Fenverel.Core.UI.KkUi.Icon("gold", size + 2f));
			_suffix = Text("", 10f, KkFont.Body, KkColors.TextSecondary);
			if (suffixOf != null)
			{
				Root.Add(H.Gap(4, 0));
				Root.Add(_suffix);
			}
			Gap = H.Gap(8, 0);

			// Stops an endless pulse once the pill leaves the panel.
			Root.RegisterCallback<DetachFromPanelEvent>(_ => { if (_pulse.isAlive) _pulse.Stop(); });
		}

		/// <summary>What the pill reads for one seat's number.</summary>
		public static System.Func<MatchRewards, int> Seat(int seat) =>
			r => r == null || seat < 0 || seat >= r.Coins.Length ? 0 : r.Coins[seat];

		public void Paint(MatchRewards rewards)
		{
			int value = _valueOf(rewards);
			// Pending needs both the rewards' Pending flag and a negative value; a negative value
			// with Pending false clamps to 0 and hides the pill.
			bool pending = rewards != null && rewards.Pending && value < 0;
			int show = pending ? -1 : Math.Max(0, value);
			// An unchanged figure returns here, so a repeated Changed event does not restart the
			// count-up.
			if (show == _shown) return;
			_shown = show;

			if (_pulse.isAlive) _pulse.Stop();
			// A stopped pulse can leave opacity anywhere between 0.45 and 1, so it is reset before
			// any new state.
			Root.style.opacity = 1f;

			if (pending)
			{
				Show(true);
				_amount.text = "…";
				_suffix.text = "";
				// Pulses opacity from 1 down to 0.45 and back every 0.7s, reversing each cycle
				// with no end until stopped.
				_pulse = Tween.Custom(Root, 1f, 0.45f, 0.7f, (e, v) => e.style.opacity = v,
					Ease.InOutSine, -1, CycleMode.Yoyo);
				return;
			}
			if (show <= 0)
			{
				Show(false);   // nothing earned, nothing to say
				return;
			}
			Show(true);
			// The suffix label is added to Root only when suffixOf was given; without one its text
			// stays empty.
			_suffix.text = _suffixOf != null ? _suffixOf(rewards) ?? "" : "";
			H.Display(_suffix, _suffix.text.Length > 0);
			// Counts from 0 to the amount over 1.2s, for example +0 up to +50, with the number
			// formatted by Loc.Number.
			KkMotion.CountUp(_amount, 0, show, 1.2f, n => "+" + Fenverel.Core.Loc.Loc.Number(n));
		}

		void Show(bool on)
		{
			// A pill that keeps its room only toggles visibility, so its card keeps the same
			// layout either way.
			if (_keepsRoom) { Root.style.visibility = on ? Visibility.Visible : Visibility.Hidden; return; }
			// Otherwise the pill and its spacer are toggled together through Display, so the
			// spacer never lingers without the pill.
			H.Display(Root, on);
			H.Display(Gap, on);
		}
	}
}
