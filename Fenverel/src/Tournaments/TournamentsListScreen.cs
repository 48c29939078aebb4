/*
 * Shows a scrolling list of tournaments for one of three scopes, with a code box for joining by
 * invite code and a header pill that opens the create page. Build lays out the tabs, code box and
 * list once, and OnEnter loads the list and looks up any code the screen was opened with. Each
 * list load bumps a shared counter, so a reply that comes back after a newer load has started, or
 * after the screen is gone, is dropped. Tiles and code lookups both push the detail route with the
 * same gateway, and a finished create calls back into ShowMine.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The Tournaments section. Tournaments and leagues are ONE competition
    /// engine with two formats, so this is the same browser as <c>LeaguesListScreen</c>
    /// pointed at a different wire: an "Official" scope that does not exist here (tournaments
    /// have no global pool the way leagues do), the same join-by-invite-code affordance, and a
    /// create flow that produces a tournament. Everything else - cards, codes, fees, prizes -
    /// is shared and stated the same way, because a player comparing the two should find the
    /// same words in the same place. Tapping a card pushes the tournament's detail route.
    /// </summary>
    public sealed class TournamentsListScreen : ShellScreen
    {
        /// <summary>
        /// Gateway for every fetch. It may be null: the list then shows the unreachable message,
        /// and code lookups are refused without a request.
        /// </summary>
        private readonly ICompetitionsGateway _g;
        /// <summary>
        /// Prefills the code box and is looked up once on OnEnter.
        /// </summary>
        private readonly string _initialCode;
        /// <summary>
        /// Must be one of Order, because the tab index comes from Array.IndexOf(Order, _scope), and
        /// a value outside Order gives -1.
        /// </summary>
        private TournamentScope _scope;
        private KkSegmented _tabs;
        private CompUi.CodeBox _code;
        private KkScroll _list;
        private VisualElement _create;
        /// <summary>
        /// Load generation. Each Load takes ++_load as its token, and only the call whose token
        /// still equals _load may fill the list. Example: a tab tap starts load 4 and a resume
        /// starts load 5; when load 4's reply arrives, 4 != 5, so it is discarded.
        /// </summary>
        private int _load;
        /// <summary>
        /// Set only after the first OnEnter, so reconnect and resume reloads never run before the
        /// first full load.
        /// </summary>
        private bool _entered;

        public TournamentsListScreen(ICompetitionsGateway gateway, string initialCode = null, TournamentScope scope = TournamentScope.Open)
        {
            _g = gateway;
            _initialCode = initialCode;
            _scope = scope;
        }

        public override void Build()
        {
            var header = Header("tournaments.title");

            // §3.2 - "Create" stops being a modal in the same screen and becomes
            // its own page, reachable from here: Tournaments has exactly one action that
            // is not about an existing competition, so it lives in the header, where
            // every other screen's primary action lives.
            _create = CompUi.Pill(T("tournaments.create_title"), "plus", true, OpenCreate, 34f, 140f, 13f);
            header.Trailing.Add(_create);

            // One label per Order entry, keyed by the scope's wire name, so tab index i always
            // means Order[i].
            var tabs = new string[Order.Length];
            for (var i = 0; i < Order.Length; i++) tabs[i] = T("tournaments.scope_" + Wire.Name(Order[i]));
            _tabs = new KkSegmented(tabs, System.Array.IndexOf(Order, _scope), 360f, 28f,
                i =>
                {
                    SetScope(Order[i]);
                });
            KkUi.Place(_tabs, 440f, 62f, 360f, 34f, 844f);
            Root.Add(_tabs);

            // The join box sits beside the tabs on the same seam - one row of "ways to get in".
            _code = new CompUi.CodeBox(_initialCode ?? "", "tournaments.code_hint", "tournaments.code_go",
                "tournaments.code_missing", OpenCode);
            KkUi.Place(_code, 44f, 62f, 280f, 52f, 844f);
            Root.Add(_code);

            _list = new KkScroll();
            KkUi.Place(_list, 44f, 108f, 756f, 262f, 844f);
            Root.Add(_list);
        }

        /// <summary>
        /// A quiet reload keeps the current tiles on screen until the reply arrives and skips the
        /// skeleton and the rise animation.
        /// </summary>
        public override void OnReconnected() { if (_entered) Load(quiet: true); }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Rise(_tabs, 0.08f);
            KkMotion.Rise(_code, 0.12f);
            Load(false);
            // Runs after the list load has started; the two awaits are independent, and either may
            // finish first.
            if (!string.IsNullOrEmpty(_initialCode)) OpenCode(_initialCode);
            _entered = true;
        }

        // A bounty claimed or a match reported from the detail changes the cards.
        public override void OnResume() { if (_entered) Load(quiet: true); }

        private void SetScope(TournamentScope scope)
        {
            // A repeat tap on the current tab does not reload.
            if (scope == _scope) return;
            _scope = scope;
            Load(false);
        }

        // A create that names this player as an organiser lands them on Mine, so the list they
        // just saw makes sense - their competition is on screen, not a scope away.
        private void ShowMine()
        {
            _scope = TournamentScope.Mine;
            // notify: false keeps the tab callback, and so SetScope, from running; no fetch
            // happens here, so the next Load shows the Mine list.
            _tabs.Select(System.Array.IndexOf(Order, _scope), notify: false);
        }

        // ------------------------------------------------------------------ the list

        private async void Load(bool quiet)
        {
            var token = ++_load;
            // A null gateway shows the message with no create button. The token is still taken, so
            // an older load that is in flight is dropped.
            if (_g == null) { ShowMessage(T("tournaments.unreachable"), null); return; }
            if (!quiet) ShowSkeleton();

            Res<List<TournamentCard>> r;
            // An exception becomes a failed result, so the failure path below handles both cases.
            try { r = await _g.List(_scope); }
            catch (System.Exception ex) { Debug.LogWarning("[Tournaments] " + ex.Message); r = new Res<List<TournamentCard>>("FAILED"); }
            // Stop if the screen is no longer Alive or if a newer Load has begun since this one
            // started.
            if (!Alive || token != _load) return;

            if (!r.Ok) { ShowMessage(T("tournaments.unreachable"), null); return; }
            // The empty message is keyed by scope. Joined offers no create button; Open and Mine
            // offer one.
            if (r.Value.Count == 0)
            {
                ShowMessage(T("tournaments.empty_" + Wire.Name(_scope)),
                    _scope == TournamentScope.Joined ? null : (System.Action)OpenCreate);
                return;
            }

            // Clearing here, after the await, replaces the skeleton or the old tiles only once the
            // new cards are ready.
            _list.Clear();
            var i = 0;
            foreach (var card in r.Value)
            {
                var tile = Tile(card);
                _list.Add(tile);
                // Stagger delay 0.02 + 0.05 * min(i, 6): the first tile waits 0.02s, and the
                // seventh and every later tile wait 0.32s, so long lists do not keep rising.
                if (!quiet) KkMotion.Rise(tile, 0.02f + 0.05f * Mathf.Min(i, 6), rise: 16);
                i++;
            }
        }

        /// <summary>
        /// Three placeholders with the same height and gap as real tiles (56 and 8), breathing
        /// 0.18s apart.
        /// </summary>
        private void ShowSkeleton()
        {
            _list.Clear();
            for (var i = 0; i < 3; i++)
            {
                var s = KkUi.Glass(16);
                s.style.height = 56;
                s.style.marginBottom = 8;
                s.style.flexShrink = 0;
                _list.Add(s);
                CompUi.Breath(s, i * 0.18f);
            }
        }

        /// <summary>
        /// Replaces the list content with one centred message. A null create means no button.
        /// </summary>
        private void ShowMessage(string text, System.Action create)
        {
            _list.Clear();
            var box = Kk.Box("empty");
            box.style.height = 230;
            box.style.alignItems = Align.Center;
            box.style.justifyContent = Justify.Center;
            var label = CompUi.Message(text);
            label.style.maxWidth = 520;
            box.Add(label);
            if (create != null)
            {
                var btn = CompUi.Pill(T("tournaments.create_title"), "plus", true, create, 38f, 180f, 13f);
                btn.style.marginTop = 12;
                box.Add(btn);
            }
            _list.Add(box);
            KkMotion.Rise(box, 0.04f);
        }

        /// <summary>
        /// One tournament as a tile: a dot and the phase, then what it is, who it is for,
        /// and - only where there is one - the prize. "Tap a tournament card" is one of the
        /// browse rules: everything needed to decide is on screen before the tap.
        /// </summary>
        private VisualElement Tile(TournamentCard c)
        {
            var tile = KkUi.Glass(16);
            tile.style.height = 56;
            tile.style.width = 756;
            tile.style.marginBottom = 8;
            tile.style.flexShrink = 0;
            KkUi.FigmaRow(tile);
            tile.style.alignItems = Align.Center;
            tile.style.paddingLeft = 12;
            tile.style.paddingRight = 12;

            var tint = CompUi.StatusColor(c.Status);
            var dot = Kk.Solid(tint, 4);
            dot.style.width = 8;
            dot.style.height = 8;
            dot.style.flexShrink = 0;
            tile.Add(dot);
            tile.Add(KkUi.Gap(8));
            tile.Add(Kk.Text(CompetitionLabels.Status(c.Status), 10, KkFont.Cairo, tint));
            tile.Add(KkUi.Gap(14));

            // A known shape shows its mode badge followed by a second format badge; otherwise a
            // single badge shows the competition format.
            tile.Add(CompUi.Badge(c.Shape.Known ? CompLabels.Mode(c.Shape) : CompetitionLabels.Format(c.Format), KkColors.Gold300));
            if (c.Shape.Known)
            {
                tile.Add(KkUi.Gap(6));
                tile.Add(CompUi.Badge(CompLabels.Format(c.Format), KkColors.TextPrimary));
            }
            if (c.Official)
            {
                tile.Add(KkUi.Gap(6));
                tile.Add(CompUi.Badge(T("leagues.badge_official"), KkColors.Gold300));
            }
            tile.Add(KkUi.Gap(14));

            var joined = Kk.Text(T("tournaments.players_of", c.Joined, c.Capacity), 12, KkFont.Cairo, KkColors.TextPrimary);
            // Forced left-to-right so the joined and capacity numbers keep their order in a
            // right-to-left UI.
            joined.languageDirection = LanguageDirection.LTR;
            tile.Add(joined);
            tile.Add(KkUi.Gap(14));

            var words = Kk.Box(null);
            words.style.flexGrow = 1;
            words.style.flexShrink = 1;
            words.Add(CompUi.Line(c.Name, 13, KkFont.Cairo, KkColors.TextPrimary, 20, TextAnchor.MiddleRight, 7));
            // A known shape uses CardLine. Otherwise a no-stakes economy shows the match line, and
            // any other economy shows the prize line.
            words.Add(CompUi.Line(c.Shape.Known ? CardLine(c) : NoStakes ? CompetitionLabels.MatchLine(c) : CompetitionLabels.PrizeLine(c),
                10, KkFont.Cairo, KkColors.TextSecondary, 16, TextAnchor.MiddleRight, 7));
            tile.Add(words);

            // The lock appears only on open tournaments whose eligibility says the title is too
            // low; null eligibility shows no lock.
            if (c.Status == TournamentStatus.Open && c.Eligibility != null && c.Eligibility.TitleTooLow)
            {
                tile.Add(KkUi.Gap(6));
                tile.Add(KkUi.Icon("lock", 14f));
            }

            // The closure captures only the id, not the card.
            var id = c.Id;
            Kk.Tap(tile, () => Router.Push(TournamentsRoutes.Detail(id, _g)), Cue.UiTap);
            return tile;
        }

        /// <summary>
        /// The card's line under the current store economy.
        /// </summary>
        private static string CardLine(TournamentCard c) => CardLine(c, NoStakes);

        /// <summary>The shape's counts, then the prize, then what the entry costs. In a
        /// promotion build (no stakes) there is no entry fee and no prize - the line says
        /// so through the extras instead.</summary>
        public static string CardLine(TournamentCard c, bool noStakes)
        {
            // No stakes: an organiser prefix when official, then the counts and the no-stakes
            // extras, with no prize and no fee.
            if (noStakes)
                return (c.Official ? T("leagues.organiser_app") + " · " : "") +
                       CompLabels.Counts(c.Shape) + PrizeLine.Then(PrizeLine.NoStakes(c.Extras));
            // Official with stakes: organiser, counts, official prize and fee, joined with " · ".
            if (c.Official)
                // The whole sentence, verbatim, instead of just the colour: an
                // app prize with no mention that it is the app's is a misleading list line.
                return T("leagues.organiser_app") + " · " + CompLabels.Counts(c.Shape) +
                       " · " + PrizeLine.Official(c.PrizeEnabled, c.PrizeHostAmount, c.Extras) +
                       " · " + T("r22comp.card.fee", CompLabels.Fee(c.EntryFee));
            // Prize choice: a disabled prize shows no_prize; otherwise the shape's chosen prize,
            // else the pot maximum if it is above zero, else the host amount. Example: PrizeChosen
            // null, PrizePotMax 0 and PrizeHostAmount 500 give Prize(500).
            var prize = !c.PrizeEnabled ? T("r22comp.no_prize")
                : CompLabels.Prize(c.Shape.PrizeChosen ?? (c.PrizePotMax > 0 ? c.PrizePotMax : c.PrizeHostAmount));
            return CompLabels.Counts(c.Shape) + " · " + prize + PrizeLine.Extras(c.Extras) +
                   " · " + T("r22comp.card.fee", CompLabels.Fee(c.EntryFee));
        }

        // ------------------------------------------------------------------ create / join

        static bool NoStakes => StoreEconomy.NoStakes;

        private void OpenCreate()
        {
            // ShowMine is handed to the create flow as its callback, to switch this list to Mine.
            Router.Push(TournamentsRoutes.Create(null, _g, ShowMine));
        }

        /// <summary>
        /// Look up FIRST, then go: a wrong code is refused on the box instead of opening
        /// a lobby that does not exist.
        /// </summary>
        private async void OpenCode(string code)
        {
            // Normalises the code: null becomes empty, then it is trimmed and upper-cased. For
            // example, " ab12 " becomes "AB12".
            var trimmed = (code ?? "").Trim().ToUpperInvariant();
            // Refused without a request, with a lock cue. The box shakes only for an empty code; a
            // null gateway alone gives just the cue.
            if (_g == null || trimmed.Length == 0)
            {
                Feedback.Play(Cue.Blocked);
                if (trimmed.Length == 0) KkMotion.Shake(_code);
                return;
            }
            Res<TournamentDetail> r;
            try { r = await _g.ByCode(trimmed); }
            catch (System.Exception ex) { Debug.LogWarning("[Tournaments] " + ex.Message); r = new Res<TournamentDetail>("FAILED"); }
            if (!Alive) return;
            // A failed lookup marks the box as missing. On success the flag is cleared and the
            // detail opens with the id of the returned card.
            if (!r.Ok) { _code.ShowMissing(true); Feedback.Play(Cue.MatchLose); return; }
            _code.ShowMissing(false);
            Router.Push(TournamentsRoutes.Detail(r.Value.Card.Id, _g));
        }

        /// <summary>
        /// Tab order and scope lookup table; the tab at index i is Order[i].
        /// </summary>
        private static readonly TournamentScope[] Order =
            { TournamentScope.Open, TournamentScope.Joined, TournamentScope.Mine };
    }
}
