/*
 * Builds the invite page from two panels: a ladder card and a code panel. The ladder card compares
 * the number of friends who joined against a target and has one row per milestone. The code panel
 * has copy buttons, share targets and a gift preview. Build seeds the fields from the cached
 * invite when signed in remotely, builds both panels and paints the ladder. OnEnter animates them
 * in and calls Load, which fetches the latest summary and repaints only when the code or joined
 * count changed. All widgets read the shared fields _codeText, _linkText, _joined and _target,
 * which Adopt overwrites.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;
using Align = UnityEngine.UIElements.Align;

namespace Fenverel.Store
{
    /// <summary>
    /// Pantalla de invitar: código y enlace para compartir, y la escalera de
    /// recompensas según los amigos que se han unido.
    /// </summary>
    public sealed class InviteScreen : StorePage
    {
        // placeholders hasta la primera respuesta del servicio
        string _codeText = "KNKN-7Q4";
        string _linkText = "fenverel://invite/KNKN-7Q4";
        /// <summary>
        /// Joined count used for the header text, the bar width and each milestone's state.
        /// </summary>
        int _joined = 3;

        // meta de invitados; 10 hasta que responda el servicio
        int _target = 10;

        /// <summary>
        /// Kept by reference so they can be animated and repainted later; _code lets Load change
        /// the code text without rebuilding the panel.
        /// </summary>
        VisualElement _ladder;
        VisualElement _codePanel;
        Label _code;
        Label _copyLabel;
        Label _linkLabel;
        /// <summary>
        /// Pending label reset from the latest copy, kept so the next copy can pause it.
        /// </summary>
        IVisualElementScheduledItem _reset;

        public override void Build()
        {
            // Without a remote account the placeholder fields above stay as they are, and Load
            // fetches nothing.
            if (Session.SignedInRemote)
            {
                // Con cuenta remota se parte de la invitación en caché; si aún no
                // la hay, cero invitados y el campo vacío.
                var invite = StoreService.CachedInvite;
                // A null link marks that there is no invite yet: Load uses it to decide whether to
                // show a toast, and Copy refuses the dash code.
                if (invite != null) Adopt(invite);
                else { _codeText = "—"; _linkText = null; _joined = 0; }
            }
            _ladder = Kk.Box("ladder");
            KkUi.Place(_ladder, 44, 60, 372, 318, 844);
            Root.Add(_ladder);

            // Must run before OnEnter, Load and StartAmbient, which use _code and _codePanel.
            BuildCodePanel();
            PaintLadder(false);
            StoreHeader("store.invite.title", true);
        }

        public override void OnEnter()
        {
            EnterStoreHeader();
            KkMotion.Rise(_ladder, 0.08f, 20, 0.34f);
            KkMotion.Rise(_codePanel, 0.14f, 20, 0.34f);
            KkMotion.Pop(_code, 0.35f, 0.6f, 0.6f);
            // Load starts after the entrance animations, so a quick response repaints over them.
            Load();
        }

        void Adopt(InviteSummary s)
        {
            _codeText = s.Code;
            _linkText = string.IsNullOrEmpty(s.Link) ? "fenverel://invite/" + s.Code : s.Link;
            _joined = s.Joined;
            _target = s.Target > 0 ? s.Target : 10;
        }

        async void Load()
        {
            if (!Session.SignedInRemote) return;  // sin cuenta remota no hay nada que pedir

            InviteSummary s = null;
            try { s = await StoreService.Invite(); }
            catch (System.Exception e) { Debug.LogWarning("[Invite] " + e.Message); }
            // The await can outlast the page, so Alive stops writes to a closed screen.
            if (!Alive) return;

            // A failed fetch keeps whatever is shown; a toast appears only when no cached invite
            // exists.
            if (s == null)
            {
                // Sin red no se fabrica un código falso: la pantalla explica.
                if (_linkText == null) Toast(Loc.Tr("subscriptions.unreachable"));
                return;
            }

            // Compared before Adopt, which overwrites the fields; a change to the link or target
            // alone is adopted but not repainted.
            bool moved = s.Code != _codeText || s.Joined != _joined;
            Adopt(s);
            if (!moved) return;

            // Solo si algo cambió de verdad se repinta la escalera.
            _code.text = _codeText;
            KkMotion.Pop(_code, 0, 0.7f, 0.5f);
            PaintLadder(true);
        }

        void PaintLadder(bool animate)
        {
            // Tweens on the old rows are stopped before Clear removes them, so none keep running
            // on removed rows.
            KkMotion.StopTree(_ladder);
            _ladder.Clear();
            var card = Kk.Solid(StoreUi.DarkTint, 18, KkColors.GlassStroke);
            Kk.Fill(card);
            StoreUi.Pad(card, 14, 14);
            card.style.alignItems = KkUi.End;
            _ladder.Add(card);

            var head = StoreUi.ReadingRow(28);
            head.style.alignSelf = Align.Stretch;
            head.style.justifyContent = Justify.SpaceBetween;
            head.Add(Kk.Text(Loc.Tr("store.invite.joined", _joined, _target),
                20, KkFont.TitleBlack, null, TextAnchor.MiddleRight));

            var faces = Kk.Box("faces");
            faces.style.width = 68;
            faces.style.height = 28;
            // Three fixed avatars, each 28 wide, are placed at x 0, 20 and 40 so they overlap; the
            // last ends at 68, the box width.
            string[] useful = { "p_free_06", "p_free_03", "p_free_02" };
            for (int i = 0; i < useful.Length; i++)
            {
                var face = KkUi.Avatar(KkUi.Tex(useful[i]), 28);
                Kk.At(face, i * 20, 0);
                Kk.Border(face, KkColors.BgDeep, 1.5f);
                faces.Add(face);
            }
            head.Add(faces);
            card.Add(head);
            card.Add(KkUi.Gap(0, 7));

            // en RTL el relleno crece desde la derecha
            var bar = Kk.Solid(KkColors.Faint(0.100f), 4, null);
            bar.style.width = 342;
            bar.style.height = 8;
            bar.style.overflow = Overflow.Hidden;
            var fill = Kk.Solid(KkColors.Gold500, 4, null);
            fill.style.position = Position.Absolute;
            fill.style.top = 0;
            fill.style.bottom = 0;
            if (Loc.IsRtl) fill.style.right = 0; else fill.style.left = 0;
            bar.Add(fill);
            card.Add(bar);

            // The fill is a share of the 342 track: 3 of 10 joined gives 102.6. A joined count
            // above the target clamps to 342, and Max keeps the divisor at least 1.
            float w = 342f * Mathf.Clamp01(_joined / (float)Mathf.Max(1, _target));
            // The last argument is 0.1 on a repaint and 0.4 on the first build.
            KkMotion.Fill(fill, 0, w, 1f, animate ? 0.1f : 0.4f);

            card.Add(KkUi.Gap(0, 7));
            for (int i = 0; i < InviteLadder.Milestones.Length; i++)
            {
                var row = Step(i);
                card.Add(row);
                // Rows are offset 0.06 apart, plus 0.3 on the first build, so row 2 gets 0.42 the
                // first time and 0.12 on a repaint.
                KkMotion.Rise(row, (animate ? 0 : 0.3f) + 0.06f * i, 12, 0.34f);
            }
        }

        VisualElement Step(int index)
        {
            var (threshold, labelKey, icon) = InviteLadder.Milestones[index];
            // 0 = recogido, 1 = en curso
            int state = InviteLadder.StateOf(index, _joined);
            // Any state other than 0 or 1 is drawn as locked below.
            bool current = state == 1;

            var row = Kk.Solid(
                current ? KkColors.WithAlpha(KkColors.Gold500, 0.14f) : StoreUi.DarkTint, 12,
                current ? KkColors.Gold500 : KkColors.GlassStroke);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignSelf = Align.Stretch;
            row.style.minHeight = 44;
            row.style.marginBottom = 7;
            StoreUi.Pad(row, 10, 4);

            var info = StoreUi.ReadingRow(0);
            info.style.flexShrink = 1;
            var pill = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.2f), 8, null);
            pill.style.height = 22;
            pill.style.justifyContent = Justify.Center;
            StoreUi.Pad(pill, 7, 0);
            pill.Add(StoreUi.Ltr(threshold.ToString(), 14, KkFont.TitleBlack, KkColors.Gold300));
            info.Add(pill);
            info.Add(KkUi.Gap(8, 0));
            info.Add(KkUi.Icon(icon, 26));
            info.Add(KkUi.Gap(8, 0));
            info.Add(StoreUi.Paragraph(Loc.Tr(labelKey, InviteRewards.InviterGems), 13, 170,
                KkFont.TitleBlack, KkColors.TextPrimary, TextAnchor.UpperRight));
            row.Add(info);

            var status = Kk.Solid(StoreUi.DarkTint, 999, null);
            status.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            status.style.alignItems = Align.Center;
            status.style.height = 22;
            status.style.flexShrink = 0;
            StoreUi.Pad(status, 9, 0);
            string text;
            Color tone;
            string glyph = null;
            if (state == 0)
            {
                text = Loc.Tr("store.invite.claimed");
                tone = KkColors.StateSuccess;
                glyph = "check_small";
            }
            else if (state == 1)
            {
                // The text uses its own keys for 2 and 1 remaining and passes the count otherwise,
                // e.g. 5 left uses left_n with 5.
                int left = InviteLadder.Remaining(index, _joined);
                text = left == 2 ? Loc.Tr("store.invite.left_two")
                    : left == 1 ? Loc.Tr("store.invite.left_one")
                    : Loc.Tr("store.invite.left_n", left);
                tone = KkColors.Gold300;
            }
            else { text = Loc.Tr("store.invite.locked"); tone = KkColors.TextSecondary; glyph = "lock"; }
            status.Add(Kk.Text(text, 11, KkFont.BodySemiBold, tone, TextAnchor.MiddleRight));
            if (glyph != null) { status.Add(KkUi.Gap(5, 0)); status.Add(KkUi.Icon(glyph, 14)); }
            row.Add(status);

            // The glow starts 900 ms later, and only if the row is still attached to a panel,
            // since a repaint or leaving the page may have removed it.
            if (current)
                row.schedule.Execute(() =>
                {
                    if (row.panel != null) Loop(KkMotion.Glow(status, 0.75f, 1f, 0.04f, 1.8f));
                }).StartingIn(900);
            return row;
        }

        void BuildCodePanel()
        {
            var panel = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.08f), 18, KkColors.Gold500);
            KkUi.Place(panel, 428, 60, 372, 318, 844);
            StoreUi.Pad(panel, 16, 14);
            panel.style.alignItems = KkUi.End;
            panel.style.justifyContent = Justify.SpaceBetween;
            panel.Add(Kk.Text(Loc.Tr("store.invite.code_label"), 12, KkFont.BodyBold, KkColors.TextSecondary,
                TextAnchor.MiddleRight));

            var codeRow = StoreUi.ReadingRow(44);
            codeRow.style.alignSelf = Align.Stretch;
            codeRow.style.justifyContent = Justify.SpaceBetween;

            // Kept in _code so Load can swap the text in place.
            _code = StoreUi.Ltr(_codeText, 30, KkFont.Title, KkColors.Gold300);
            _code.style.letterSpacing = 2;
            codeRow.Add(_code);

            var copy = Kk.Solid(StoreUi.DarkTint, 999, KkColors.GlassStroke);
            copy.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            copy.style.alignItems = Align.Center;
            copy.style.height = 30;
            StoreUi.Pad(copy, 12, 0);
            copy.Add(KkUi.Icon("copy", 14));
            copy.Add(KkUi.Gap(5, 0));
            _copyLabel = Kk.Text(Loc.Tr("store.invite.copy"), 13, KkFont.TitleBlack, null, TextAnchor.MiddleRight);
            copy.Add(_copyLabel);
            // The lambda reads _codeText at tap time, so a code fetched by Load is copied without
            // rebuilding.
            Kk.Tap(copy, () => Copy(_codeText, _copyLabel, "store.invite.copy"), Cue.Confirm);
            codeRow.Add(copy);
            panel.Add(codeRow);

            var targets = StoreUi.ReadingRow(38);
            targets.style.alignSelf = Align.Stretch;
            // The out label lets Copy change this button's text and lets the reset restore it.
            var link = Target(Loc.Tr("store.invite.copy_link"), StoreUi.DarkTint, KkColors.TextPrimary,
                true, out _linkLabel);
            Kk.Tap(link, () => Copy(_linkText, _linkLabel, "store.invite.copy_link"), Cue.Confirm);
            targets.Add(link);
            targets.Add(KkUi.Gap(6, 0));
            var snap = Target(Loc.Tr("store.invite.snap"), KkColors.Hex(0xFFFA33), KkColors.BgDeep,
                false, out _);
            // Dimmed to half opacity, like the next target.
            snap.style.opacity = 0.5f;
            targets.Add(snap);
            targets.Add(KkUi.Gap(6, 0));
            var whatsapp = Target(Loc.Tr("store.invite.whatsapp"), KkColors.Hex(0x26D466), KkColors.BgDeep,
                false, out _);
            whatsapp.style.opacity = 0.5f;
            targets.Add(whatsapp);
            panel.Add(targets);

            var gift = Kk.Solid(StoreUi.DarkTint, 14, KkColors.GlassStroke);
            gift.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            gift.style.alignItems = Align.Center;
            gift.style.alignSelf = Align.Stretch;
            StoreUi.Pad(gift, 12, 8);
            var textCol = KkUi.Column(Align.FlexEnd);
            textCol.style.flexGrow = 1;
            textCol.style.flexShrink = 1;
            textCol.Add(StoreUi.Paragraph(Loc.Tr("store.invite.gift_title",
                Loc.Tr("players.me")), 13, 270,
                KkFont.TitleBlack, KkColors.TextPrimary, TextAnchor.UpperRight));
            textCol.Add(StoreUi.Paragraph(
                Loc.Tr("store.invite.gift_body", StoreFormat.Amount(InviteRewards.InvitedCoins),
                    InviteRewards.InvitedGems), 12, 270,
                KkFont.BodyBold, null, TextAnchor.UpperRight));
            gift.Add(textCol);
            gift.Add(KkUi.Gap(10, 0));
            var envelope = KkUi.Icon("envelope", 40);
            // Named so StartAmbient can find it with Q.
            envelope.name = "envelope";
            gift.Add(envelope);
            panel.Add(gift);

            panel.Add(StoreUi.Paragraph(Loc.Tr("store.invite.rule"), 10, 340, KkFont.TitleBlack,
                null, TextAnchor.UpperRight));
            _codePanel = panel;
            Root.Add(panel);
        }

        protected override void StartAmbient()
        {
            var envelope = _codePanel.Q("envelope");
            // Needs Build to have set _codePanel first.
            if (envelope != null) Loop(ShellArt.Float(envelope, 0.4f, 3, 4, 3));
        }

        static VisualElement Target(string label, Color fill, Color text, bool border, out Label l)
        {
            var b = border ? Kk.Solid(fill, 12, KkColors.GlassStroke) : Kk.Solid(fill, 12, null);
            b.style.flexGrow = 1;
            // A grow of 1 with a basis of 0 splits the row equally among the three targets,
            // whatever the label length.
            b.style.flexBasis = 0;
            b.style.height = 38;
            b.style.justifyContent = Justify.Center;
            l = Kk.Text(label, 13, KkFont.TitleBlack, text, TextAnchor.MiddleCenter);
            Kk.Fit(l, 8);
            b.Add(l);
            return b;
        }

        void Copy(string text, Label label, string idleKey)
        {
            // Refuses null or empty text and the dash shown when no invite exists, and plays the
            // decline cue instead.
            if (string.IsNullOrEmpty(text) || text == "—")
            { Feedback.Play(Cue.UiBack); return; }

            GUIUtility.systemCopyBuffer = text;
            Feedback.Play(Cue.Confirm);
            label.text = Loc.Tr("store.invite.copied");
            KkMotion.Pop(label.parent, 0, 0.85f, 0.26f);
            // Only one reset is tracked, so the earlier timer is paused before it can revert the
            // new label early. The new callback restores both labels, so a label copied earlier is
            // not left showing the copied text.
            _reset?.Pause();
            // Scheduled on the tapped label; both texts are restored 2000 ms after the latest
            // copy.
            _reset = label.schedule.Execute(() =>
            {
                _copyLabel.text = Loc.Tr("store.invite.copy");
                _linkLabel.text = Loc.Tr("store.invite.copy_link");
            }).StartingIn(2000);
        }
    }
}
