/*
 * Builds two in-match table sheets: a quick-chat sheet and a seated player's card. The quick-chat
 * sheet reads remote flags once in its constructor to decide which features exist and which tab
 * opens first. Build creates the panel and calls Paint, which rebuilds the whole body from
 * scratch. Refresh repaints only when S.ChatLocked() no longer matches the state that was last
 * painted. The player card lays out an absolutely positioned card with dash placeholders, then an
 * async Load fills in the stats and the friend label if the card is still open.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Social.Emotes;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.TableSocial
{
    /// <summary>
    /// Quick Chat & Reactions: emotes, quick phrases, the subscriber Majlis voice pack and emoji
    /// reactions, plus a shortcut to chat. Everything is dimmed while chat is locked.
    /// </summary>
    public sealed class TableQuickChatSheet : TableSheet
    {
        private readonly Action<QuickMessage> _say;
        private readonly Action<Reaction> _react;
        private readonly Action _openChat;
        private readonly Action<EmoteDef> _emote;
        private readonly EmoteGame _game;
        private readonly Action _editEmotes;
        /// <summary>
        /// Gates both the Quick and the Pack tabs, because Paint passes it as the enabled flag for
        /// both.
        /// </summary>
        private readonly bool _quickOn;
        private Tab _tab;
        private VisualElement _panel;
        private VisualElement _body;
        /// <summary>
        /// The lock state the current body was painted with; Refresh compares the live state
        /// against it to decide whether to repaint.
        /// </summary>
        private bool _shownLocked;

        public TableQuickChatSheet(TableSocialController social, Func<bool> alive,
            Action<QuickMessage> say, Action<Reaction> react, Action openChat = null,
            Action<EmoteDef> emote = null, EmoteGame game = EmoteGame.Fenverel, Action editEmotes = null)
            : base(social, alive)
        {
            _say = say; _react = react; _openChat = openChat;
            // Flags are read once per sheet. When "emotes" is off, the emote and edit callbacks
            // are dropped to null, which disables the Emotes tab and hides the edit button.
            var emotesOn = Fenverel.Core.Content.RemoteContent.Flag("emotes", true);
            _quickOn = Fenverel.Core.Content.RemoteContent.Flag("quickChat", true);
            _emote = emotesOn ? emote : null;
            _game = game;
            _editEmotes = emotesOn ? editEmotes : null;
            // Opening tab falls through Emotes, then Quick, then Reactions. For example, with the
            // emotes flag off and quickChat on, the sheet opens on Quick; with both off it opens
            // on Reactions, whose tab is always enabled.
            _tab = _emote != null ? Tab.Emotes : _quickOn ? Tab.Quick : Tab.Reactions;
        }

        protected override void Build()
        {
            _panel = Surface(528, 0, 316, 390, 24, 0, 0, 24);
            _body = Kk.Box("body");
            Kk.Abs(_body, 16, 16, 282, 358);
            _body.style.flexDirection = FlexDirection.Column;
            _body.style.alignItems = Align.FlexEnd;
            _panel.Add(_body);
            // The first paint is not animated; only tab switches from the bar pass animate: true.
            Paint(animate: false);
        }

        protected override void OnEnter()
        {
            Reveal(_panel, new UnityEngine.Vector2(24, 0), 1.0f);
        }

        protected override void Refresh()
        {
            // Repaints only on a change in either direction, so an unchanged lock state keeps the
            // existing elements untouched between refreshes.
            if (S.ChatLocked() != _shownLocked) Paint(animate: false);
        }

        private void Paint(bool animate)
        {
            // Everything under _body is discarded, so each paint rebuilds the pill, tab bar and
            // content anew.
            _body.Clear();
            Follow();
            var locked = S.ChatLocked();
            // Recorded before building so the next Refresh compares against exactly what this
            // paint showed.
            _shownLocked = locked;
            // While locked, a danger-tinted pill with a lock icon is placed above the tab bar.
            if (locked)
            {
                var pill = Kk.Solid(KkColors.WithAlpha(KkColors.StateDanger, 0.16f),
                    12, KkColors.StateDanger);
                pill.name = "chat-locked";
                pill.style.flexDirection = FlexDirection.Row;
                pill.style.alignItems = Align.Center;
                pill.style.alignSelf = Align.Stretch;
                pill.style.justifyContent = Justify.FlexEnd;
                pill.style.height = 34;
                pill.style.paddingLeft = 10;
                pill.style.paddingRight = 10;
                pill.style.marginBottom = 8;
                var hintText = Kk.Text(T("host.chat_blocked_input"), 12,
                    KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
                hintText.style.flexShrink = 1;
                Kk.Fit(hintText, 8);
                pill.Add(hintText);
                pill.Add(Gap(8, 0));
                pill.Add(KkUi.Icon("lock", 16));
                _body.Add(pill);
            }

            // Labels and the enabled array are both ordered like the Tab enum, so a tapped index i
            // maps straight to (Tab)i.
            var bar = Tabs(new[] { T("emotes.tab"), T("social.tab_reactions"),
                T("social.tab_quick"), T("social.tab_pack"), T("social.tab_chat") }, (int)_tab,
                new[] { _emote != null, true, _quickOn, _quickOn, _openChat != null }, i =>
                {
                    // Chat is not a content tab: it closes the sheet and invokes the chat
                    // callback, leaving _tab unchanged.
                    if (i == (int)Tab.Chat) { if (_openChat == null) return; Close(true); _openChat(); return; }
                    // Any other tab becomes current and the body is repainted with the entry
                    // animation.
                    _tab = (Tab)i; Paint(animate: true);
                }, 12, 282, 11);
            _body.Add(bar);
            _body.Add(Gap(0, 10));

            var content = Kk.Box("content");
            content.style.flexDirection = FlexDirection.Column;
            content.style.alignItems = Align.FlexEnd;
            // The Emotes tab returns early, so it is the only tab without the reactions row
            // beneath it.
            if (_tab == Tab.Emotes)
            {
                content.Add(EmoteGrid());
                // While locked, the emote content is faded to 0.4 opacity and disabled.
                if (locked)
                {
                    content.style.opacity = 0.4f;
                    content.SetEnabled(false);
                }
                _body.Add(content);
                if (animate) KkMotion.Enter(content, 0, 6, 0.14f);
                return;
            }
            // The Quick tab shows the basic phrases, never dimmed.
            if (_tab == Tab.Quick) { content.Add(Messages(QuickMessage.Basic, false)); content.Add(Gap(0, 10)); }
            else if (_tab == Tab.Pack)
            {
                // For subscribers the label shows the pack title; otherwise it shows the locked
                // text and becomes tappable.
                var sub = S.Subscriber();
                var lockLabel = Kk.Text(T(sub ? "social.pack_title" : "social.pack_locked"),
                    11, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleRight);
                lockLabel.style.height = 18;
                if (!sub)
                {
                    lockLabel.pickingMode = PickingMode.Position;
                    // Router is read into a local before the sheet closes, then passed to
                    // Vip.Upsell with the "voice_packs" source.
                    Kk.Tap(lockLabel, () => { var router = Router; Close(immediate: false); Vip.Upsell(router, "voice_packs"); }, Cue.UiTap);
                }
                content.Add(lockLabel);
                content.Add(Gap(0, 6));
                // Non-subscribers see the Majlis phrases at 0.45 opacity; Messages only changes
                // opacity and still attaches the _say taps.
                content.Add(Messages(QuickMessage.Of(VoicePack.Majlis), !sub));
                content.Add(Gap(0, 10));
            }
            // Reactions, Quick and Pack all end with the reactions row.
            content.Add(ReactionsRow());
            // The lock dims and disables the whole content block, including phrases and reactions.
            if (locked)
            {
                content.style.opacity = 0.4f;
                content.SetEnabled(false);
            }
            _body.Add(content);
            if (animate) KkMotion.Enter(content, 0, 6, 0.14f);
        }

        /// <summary>Emote stickers, three per row, plus the edit entry when available.</summary>
        private VisualElement EmoteGrid()
        {
            var grid = Kk.Box("emotes");
            grid.style.flexDirection = FlexDirection.Column;
            grid.style.alignItems = Align.FlexEnd;
            var defs = EmoteStore.ForTable(_game);
            // One row per three emotes; an empty list produces no rows.
            for (var r = 0; r * 3 < defs.Count; r++)
            {
                if (r > 0) grid.Add(Gap(0, 8));
                var row = Row(Justify.FlexStart);
                // Within a row, tiles are added from the highest index down. For example, with 7
                // emotes: row 0 adds 2,1,0; row 1 adds 5,4,3; row 2 gets c = min(2, 0) = 0 and
                // adds only 6.
                for (var c = Math.Min(2, defs.Count - 1 - r * 3); c >= 0; c--)
                {
                    row.Add(EmoteTile(defs[r * 3 + c]));
                    if (c > 0) row.Add(Gap(8, 0));
                }
                grid.Add(row);
            }
            // The edit entry appears only when the emotes flag kept the callback; tapping it
            // closes the sheet before invoking the callback.
            if (_editEmotes != null)
            {
                grid.Add(Gap(0, 10));
                var editButton = new KkButton(T("emotes.edit"), () =>
                {
                    Close(immediate: false);
                    _editEmotes();
                }, ButtonStyle.Secondary, 282, 34f, 12, fontSize: 12, font: KkFont.BodyBold);
                editButton.name = "emotes-edit";
                grid.Add(editButton);
            }
            return grid;
        }

        private VisualElement EmoteTile(EmoteDef e)
        {
            var tile = Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke);
            tile.name = "emote-" + e.Id;
            tile.style.width = 88;
            tile.style.height = 98;
            tile.style.alignItems = Align.Center;
            tile.style.paddingTop = 6;
            var bubble = EmoteBubble.Still(e, 58f);
            tile.Add(bubble);
            var label = Kk.Text(T(e.LabelKey), 10, KkFont.BodyBold,
                KkColors.TextPrimary, TextAnchor.MiddleCenter);
            label.style.width = 82;
            label.style.height = 26;
            label.style.whiteSpace = WhiteSpace.Normal;
            Kk.Fit(label, 7);
            tile.Add(label);
            // _emote is non-null whenever the Emotes tab can be opened, since both the initial tab
            // and the enabled flag depend on it.
            Kk.Tap(tile, () => _emote(e), Cue.UiTap);
            return tile;
        }

        private VisualElement Messages(IReadOnlyList<QuickMessage> m, bool locked)
        {
            var grid = Kk.Box("messages");
            grid.style.flexDirection = FlexDirection.Column;
            grid.style.opacity = locked ? 0.45f : 1f;
            // Messages are shown in pairs and the count is integer-divided, so an odd trailing
            // message is not shown. For example, 5 messages give rows (1,0) and (3,2), and m[4] is
            // skipped.
            for (var r = 0; r < m.Count / 2; r++)
            {
                if (r > 0) grid.Add(Gap(0, 8));
                var row = Row();
                // The odd index is added before the even one, mirroring the reversed order used by
                // the emote rows.
                row.Add(MessageButton(m[r * 2 + 1]));
                row.Add(Gap(8, 0));
                row.Add(MessageButton(m[r * 2]));
                grid.Add(row);
            }
            return grid;
        }

        private VisualElement MessageButton(QuickMessage m)
        {
            // The button equal to S.Last gets the stronger fill and a 1.5 coral border; it is only
            // re-evaluated when the body is repainted.
            var last = S.Last == m;
            var button = Kk.Solid(last ? KkColors.GlassFillStrong : KkColors.GlassFill,
                14, last ? KkColors.Coral : KkColors.GlassStroke, last ? 1.5f : 1);
            button.name = "quick-" + m.Name;
            button.style.width = 132;
            button.style.height = 34;
            button.style.justifyContent = Justify.Center;
            button.style.paddingLeft = 10;
            button.style.paddingRight = 10;
            var label = Kk.Text(m.Label, 13, KkFont.BodyBold,
                KkColors.TextPrimary, TextAnchor.MiddleCenter);
            label.style.height = 32;
            Kk.Fit(label, 8);
            button.Add(label);
            Kk.Tap(button, () => _say(m), Cue.UiTap);
            return button;
        }

        private VisualElement ReactionsRow()
        {
            var row = Row();
            // Every Reaction value gets a button, in the enum's declaration order.
            var all = (Reaction[])Enum.GetValues(typeof(Reaction));
            for (var i = 0; i < all.Length; i++)
            {
                if (i > 0) row.Add(Gap(8, 0));
                var r = all[i];
                // The background is the reaction's tint at 0.20 alpha; the element name uses the
                // Reactions.Wire form.
                var button = Kk.Solid(KkColors.Hex(Reactions.Tint(r), 0.20f), 12);
                button.name = "reaction-" + Reactions.Wire(r);
                button.style.width = 46;
                button.style.height = 40;
                button.style.alignItems = Align.Center;
                button.style.justifyContent = Justify.Center;
                button.Add(KkUi.Icon(Reactions.Art(r), 20f));
                // r is declared inside the loop body, so each closure captures its own reaction
                // rather than the last one.
                Kk.Tap(button, () => _react(r), Cue.UiTap);
                row.Add(button);
            }
            return row;
        }

        /// <summary>
        /// The order must stay aligned with the label and enabled arrays in Paint, because tab
        /// indices are cast to and from this enum.
        /// </summary>
        private enum Tab { Emotes, Reactions, Quick, Pack, Chat }
    }

    /// <summary>
    /// Full player card: identity, live stats pulled from the portal, Add Friend when the table
    /// identity is provably a real FenverelApp account, plus report / block / mute / gift.
    /// </summary>
    public sealed class TablePlayerCard : TableSheet
    {
        /// <summary>
        /// The seat index is the argument for all four action callbacks.
        /// </summary>
        private readonly int _seat;
        private readonly Action<int> _gift, _mute, _block, _report;
        /// <summary>
        /// When false, Build never calls Load and the stats keep their dashes.
        /// </summary>
        private readonly bool _load;
        private VisualElement _panel;

        // Stats show a dash until the portal answers.
        private Label _matches, _rate;
        /// <summary>
        /// Stays null unless the seat is remote and not the local player; Load checks the text
        /// field for null before touching it.
        /// </summary>
        private VisualElement _relation;
        private Label _relationText;
        private KkButton _muteButton;

        public TablePlayerCard(TableSocialController social, Func<bool> alive, int seat,
            Action<int> gift, Action<int> mute, Action<int> block, Action<int> report, bool load = true)
            : base(social, alive)
        {
            _seat = seat; _gift = gift; _mute = mute; _block = block; _report = report; _load = load;
        }

        /// <summary>
        /// The scrim behind this card is drawn at 0.35 alpha.
        /// </summary>
        protected override float ScrimAlpha
        {
            get { return 0.35f; }
        }

        protected override void Build()
        {
            // The seat's person is read once; later state changes are not reflected until the card
            // is rebuilt.
            var me = S.PersonAt(_seat);
            // Card shadow behind the panel.
            Panel.Add(Kk.Shadow(147, 62.5f, 550, 265, 24, 10, 0.5f));
            _panel = Surface(147, 62.5f, 550, 265, 24, 24, 24, 24);
            var close = new KkIconButton("close", 16f, () => Close(), 32f, 10f);
            Kk.At(close, 22, 22);
            _panel.Add(close);

            // The relation pill only appears for remote seats other than the local player.
            if (me.IsRemote && !me.IsMe)
            {
                _relation = Kk.Solid(KkColors.GlassFill, 999,
                    KkColors.GlassStroke);
                _relation.style.flexDirection = FlexDirection.Row;
                _relation.style.alignItems = Align.Center;
                _relation.style.paddingLeft = 12;
                _relation.style.paddingRight = 12;
                Kk.At(_relation, 64, 24);
                _relation.style.height = 28;
                _relationText = Kk.Text(T("progress.friends.add_friend"), 12,
                    KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                _relation.Add(_relationText);
                // Tapping the pill closes this card and opens the full player sheet for the seat's
                // user id; if Show returns false, the deny cue plays instead.
                Kk.Tap(_relation, () =>
                {
                    var router = Router;
                    Close();
                    if (!PlayerCardSheet.Show(router, me.UserId))
                        Feedback.Play(Cue.Blocked);
                }, Cue.UiTap);
                _panel.Add(_relation);
            }

            var name = Kk.Text(SocialUi.PlayerName(me.Name), 34, KkFont.Title,
                KkColors.TextPrimary, TextAnchor.MiddleRight);
            // With the pill present, the name starts at x 200 and is 240 wide, otherwise at x 64
            // and 376 wide, so it ends at 440 either way.
            Kk.Abs(name, _relation != null ? 200 : 64, 30, _relation != null ? 240 : 376, 48);
            Kk.Fit(name, 14);
            _panel.Add(name);

            // Avatar pedestal.
            var pedestal = new KkBox(KkColors.Hex(0xF2F2F2), KkColors.Hex(0x8E8E9A), 37,
                143, false);
            Kk.Abs(pedestal, 454, 18, 74, 74);
            var portrait = KkUi.Avatar(Fenverel.Shell.Data.AvatarCatalog.Texture(me.AvatarId), 64);
            Kk.Abs(portrait, 5, 5, 64, 64);
            pedestal.Add(portrait);
            _panel.Add(pedestal);

            // The best-round value label is discarded, so Load never updates it and it keeps the
            // dash.
            _panel.Add(Stat(152, T("social.best_round"), KkColors.TextPrimary, out var _));
            _panel.Add(Stat(280, T("social.win_rate"), KkColors.Gold300, out _rate));
            _panel.Add(Stat(408, T("social.matches"), KkColors.TextPrimary, out _matches));
            // Report, Block, Mute and, where enabled, Send Gift.
            var actions = Row(Justify.FlexStart);
            // The action row sits at y 205 (52 + 153), below the stat boxes that start at y 104.
            Kk.Abs(actions, 24, 52 + 153, 504, 40);
            actions.Add(new KkButton(T("social.report"), () => _report(_seat), ButtonStyle.Ghost,
                120, 40, 14, 13, font: KkFont.BodyBold));
            actions.Add(Gap(8, 0));
            actions.Add(new KkButton(T("social.block"), () => _block(_seat), ButtonStyle.Secondary,
                120, 40, 14, 13, font: KkFont.BodyBold));
            actions.Add(Gap(8, 0));
            // The mute label reflects the seat's current mute state.
            _muteButton = new KkButton(T(S.Muted.Contains(_seat) ? "social.unmute" : "social.mute"),
                () => _mute(_seat), ButtonStyle.Secondary,
                120, 40, 14, 13, font: KkFont.BodyBold);
            actions.Add(_muteButton);
            // Send Gift only when table gifts are enabled; otherwise the row is centered.
            if (Fenverel.Core.Content.RemoteContent.Flag("tableGifts", true))
            {
                actions.Add(Gap(8, 0));
                actions.Add(new KkButton(T("social.send_gift"), () => _gift(_seat),
                    ButtonStyle.Primary, 120, 40, 14, 13, font: KkFont.BodyBold));
            }
            else actions.style.justifyContent = Justify.Center;
            _panel.Add(actions);

            // Stats load only when loading is allowed, the seat is a remote other player and the
            // social API is available.
            if (_load && me.IsRemote && !me.IsMe && SocialApi.Available) Load(me.UserId);
        }

        protected override void OnEnter()
        {
            // The panel rises 10 units from 0.96 scale, then its children enter staggered 0.04
            // apart.
            Reveal(_panel, new UnityEngine.Vector2(0, 10), 0.96f);
            KkMotion.StaggerChildren(_panel, startDelay: 0.04f, rise: 6);
        }

        /// <summary>
        /// Each box starts with a dash; the out parameter hands back the value label so Load can
        /// replace the text later.
        /// </summary>
        private static VisualElement Stat(float x, string label, UnityEngine.Color color, out Label value)
        {
            var box = Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke);
            Kk.Abs(box, x, 104, 120, 60);
            var l = Kk.Text(label, 10, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.UpperRight);
            Kk.Abs(l, 12, 8, 96, 16);
            Kk.Fit(l, 7);
            box.Add(l);
            value = Kk.Text("—", 22, KkFont.Title, color, TextAnchor.MiddleRight);
            value.languageDirection = UnityEngine.UIElements.LanguageDirection.LTR; // numbers stay LTR
            Kk.Abs(value, 12, 24, 96, 30);
            Kk.Fit(value, 10);
            box.Add(value);
            return box;
        }

        /// <summary>
        /// async void: nothing awaits this method, so every exception is caught below and logged as
        /// a warning.
        /// </summary>
        private async void Load(string userId)
        {
            try
            {
                var res = await SocialApi.Card(userId);
                // The card may have closed during the await; in that case, on a failed result or
                // on a null value, the method returns and the dashes stay.
                if (!IsOpen || !res.Ok || res.Value == null) return;
                var c = res.Value;
                _matches.text = Loc.Number(c.MatchesPlayed);
                // For example, a WinRatePercent of 57 is shown as "57%".
                _rate.text = c.WinRatePercent.HasValue ? c.WinRatePercent.Value + "%" : "—"; // null = no rate yet
                // The stats were blank while they loaded; settle them in softly.
                KkMotion.Pop(_matches, 0.0f, 0.8f, 0.26f);
                KkMotion.Pop(_rate, 0.05f, 0.8f, 0.26f);
                // The friend label is updated only when the relation pill exists.
                if (_relationText != null)
                    switch (c.Relation)
                    {
                        // Requested offers to cancel, Incoming offers to accept, Friend shows the
                        // status, and any other relation falls back to add friend.
                        case Relation.Requested: _relationText.text = T("progress.friends.cancel_request"); break;
                        case Relation.Incoming: _relationText.text = T("progress.friends.accept"); break;
                        case Relation.Friend: _relationText.text = T("progress.friends.status_friend"); break;
                        default: _relationText.text = T("progress.friends.add_friend"); break;
                    }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[TableCard] " + e.Message); }
        }
    }
}
