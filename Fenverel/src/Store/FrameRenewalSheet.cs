/*
 * Shows a one-time modal when a timed frame's reminder is due, offering a permanent upgrade, a
 * thirty-day extension, or letting it lapse. It passes the chosen purchase to FramesStore and
 * reacts to the outcome. FrameRenewal.MaybeShow picks the due reminder, looks up its definition,
 * and opens at most one sheet at a time through the router. Build reads prices and the expiry
 * once, and an option with no price is dimmed and cannot be tapped. Run lets only one purchase
 * attempt run at a time through _busy, which also blocks dismissal. Two development screens seed
 * fixtures and open sheets after a short delay.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>A timed frame has run out: one reminder offering to make it
    /// permanent at the upgrade price or to extend it by another 30 days.
    /// </summary>
    public sealed class FrameRenewalSheet : Sheet
    {
        // 460 x 307 on the 844-wide design.
        const float X = 192f, Y = 42f, W = 460f, H = 307f;

        readonly OwnedFrame _owned;
        readonly FrameDef _def;
        /// <summary>
        /// True while a purchase awaits its outcome; it rejects further taps and makes the sheet
        /// non-dismissible.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Set only on the insufficient-gems path, so OnClose skips LetExpire when the user is sent
        /// to recharge.
        /// </summary>
        bool _keepReminder;

        public FrameRenewalSheet(OwnedFrame owned, FrameDef def)
        {
            _owned = owned;
            _def = def;
        }

        protected override float ScrimAlpha => 0.66f;

        public override bool Dismissible => !_busy;

        protected override void Build()
        {
            string name = Loc.Tr(_def.NameKey);
            FrameFlow flow = FramesStore.Flow;
            // A null upgrade price leaves the permanent option dimmed with no tap handler.
            int? respect = FramesStore.UpgradePrice(_def.Id);
            OfferPrice extend = FramesStore.ExtendOffer(_def.Id);
            // A charged amount of zero or less maps to null, which dims the extend option. For
            // example, Charged 0 gives top == null, so no Extend handler is attached.
            int? top = extend.Charged > 0 ? extend.Charged : null;
            // The extension runs 30 days past the current expiry.
            DateTime extendedTo = DateTimeOffset
                .FromUnixTimeMilliseconds((_owned.ExpiresAtMillis ?? flow.NowMillis()) + 30L * 24 * 60 * 60 * 1000)
                .LocalDateTime;

            float x = Kk.Dx(X, W, 844f);
            var shadow = Kk.Shadow(x, Y, W, H, 20f, 12f, 0.55f, 0f);
            var dialog = Kk.Abs(Kk.Solid(KkColors.Hex(0x170912), 22f,
                KkColors.Gold500), x, Y, W, H);
            dialog.name = "renewal-modal";
            // Makes the dialog panel itself a pointer target.
            dialog.pickingMode = PickingMode.Position;
            Panel.Add(shadow);
            Panel.Add(dialog);

            // The title block.
            var col = KkUi.Column();
            KkUi.Place(col, 14f, 28f, 326f, 70f, W); // 326 at 14
            var title = Kk.Text(Loc.Tr("store.frames.renewal_title", name), 26f, KkFont.Title,
                null, TextAnchor.MiddleRight);
            title.style.height = 32f;
            title.style.width = 326f;
            Kk.Fit(title, 12f);
            col.Add(title);
            // Spacer of 418 minus 416, a 2pt gap between title and body.
            col.Add(KkUi.Gap(0f, 418f - 416f));
            col.Add(StoreUi.Paragraph(Loc.Tr("store.frames.renewal_body"),
                14f, 326f, KkFont.Body, null, TextAnchor.UpperRight));
            dialog.Add(col);

            // The 76pt frame preview at the top edge.
            var preview = new AvatarFrameView(_def, 76f, false);
            KkUi.Place(preview, 370f, 17f, 76f, 76f, W);
            dialog.Add(preview);

            dialog.Add(Option(103f, true, respect == null ? null : OfferPrice.Full(respect.Value),
                Loc.Tr("store.frames.make_permanent"),
                Loc.Tr("store.frames.credit_paid", StoreFormat.Amount(_owned.PaidGems)),
                respect == null ? null : MakePermanent));
            dialog.Add(Option(165f, false, top == null ? null : extend,
                Loc.Tr("store.frames.extend_30"),
                Loc.Tr("store.frames.expires_on", extendedTo.Day + " " + Loc.Tr("store.frames.month." + extendedTo.Month)),
                top == null ? null : Extend));

            // Let go only closes the sheet; OnClose then reports LetExpire because _keepReminder
            // is still false.
            var letGo = new KkButton(Loc.Tr("store.frames.let_expire"), LetExpire,
                kind: ButtonStyle.Ghost, width: 426f, height: 40f);
            letGo.name = "renewal-let-expire";
            KkUi.Place(letGo, 17f, 227f, 426f, 40f, W);
            dialog.Add(letGo);
            var note = Kk.Text(Loc.Tr("store.frames.one_reminder"), 10f, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleCenter);
            KkUi.Place(note, 17f, 277f, 426f, 16f, W);
            Kk.Fit(note, 7f);
            dialog.Add(note);
        }

        VisualElement Option(float top, bool highlighted, OfferPrice? price,
            string title, string note, Action onTap)
        {
            // One row per option: the price ahead of the text column.
            var row = Kk.Solid(highlighted
                ? KkColors.WithAlpha(KkColors.Gold500, 0.12f)
                : KkColors.GlassDark,
                14f, highlighted ? KkColors.Gold500 : KkColors.GlassStroke);
            row.name = highlighted ? "renewal-permanent" : "renewal-extend";
            KkUi.Place(row, 17f, top, 426f, 52f, W);
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            StoreUi.Pad(row, 14f, 6f);
            // A missing price still draws an amount, as Full(0), while the missing handler below
            // dims the row.
            var val = OfferPriceUi.Amount(price ?? OfferPrice.Full(0), 18f, 22f, KkColors.Gold300, gap: 4f);
            val.name = highlighted ? "renewal-permanent-price" : "renewal-extend-price";
            row.Add(val);
            // The column-reverse stack centres its texts.
            var column = KkUi.Column();
            column.style.flexGrow = 1f;
            column.style.justifyContent = Justify.Center;
            var titleLabel = Kk.Text(title, 13f, KkFont.BodyBold, null, TextAnchor.MiddleRight);
            titleLabel.style.height = 18f;
            column.Add(titleLabel);
            column.Add(KkUi.Gap(0f, 4f));
            var noteLabel = Kk.Text(note, 10f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
            noteLabel.style.height = 14f;
            column.Add(noteLabel);
            row.Add(column);
            // Rows without an action get no tap handler and half opacity, so disabled options stay
            // visible but inert.
            if (onTap != null)
                Kk.Tap(row, onTap, Cue.Coins);
            else
                row.style.opacity = 0.5f;
            return row;
        }

        async void Run(Func<Awaitable<FrameOutcome>> action)
        {
            // Guards against a second tap while a purchase is awaiting its result.
            if (_busy)
                return;
            _busy = true;
            FrameOutcome outcome;
            try { outcome = await action(); }
            catch (Exception e) { Debug.LogWarning("[Frames] renewal: " + e.Message); outcome = FrameOutcome.Refused; }
            // Cleared before the outcome is handled, so the sheet is dismissible and retryable on
            // the branches that keep it open.
            _busy = false;
            if (outcome == FrameOutcome.InsufficientGems)
            {
                // Preserves the reminder across this close, so OnClose does not report it as let
                // go before the recharge screen is pushed.
                _keepReminder = true;
                Close(immediate: true);
                Router.Push(StoreRoutes.Recharge());
            }
            else if (outcome == FrameOutcome.Offline || outcome == FrameOutcome.Refused)
            {
                // Offline and refused outcomes keep the sheet open with a toast, so the user can
                // retry.
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(Panel, Loc.Tr(outcome == FrameOutcome.Offline
                    ? "subscriptions.unreachable" : "subscriptions.failed"), 330f);
            }
            // Owned already: say so rather than failing in silence.
            else if (outcome == FrameOutcome.AlreadyOwned)
            {
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(Panel, Loc.Tr("r28offer.frame_already_owned"), 330f);
            }
            else
            {
                // Every remaining outcome closes the sheet; only Bought plays the reveal cue.
                if (outcome == FrameOutcome.Bought)
                    Feedback.Play(Cue.BintReveal);
                Close(immediate: true);
            }
        }

        protected override void OnClose()
        {
            // Every close except the recharge hand-off reports LetExpire for this frame.
            if (!_keepReminder)
                FramesStore.LetExpire(_def.Id);
        }

        void MakePermanent() => Run(() => FramesStore.MakePermanent(_def.Id));

        void Extend() => Run(() => FramesStore.Extend(_def.Id));

        void LetExpire() => Close(immediate: true);
    }

    /// <summary>Shell bridge: opens the renewal reminder over whatever
    /// screen just mounted, once per reminder.
    /// </summary>
    public static class FrameRenewal
    {
        /// <summary>
        /// Static so only one renewal sheet is open across all screens; the sheet's Closed event
        /// clears it.
        /// </summary>
        static bool _open;

        public static void MaybeShow(Router router)
        {
            if (_open || router == null)
                return;
            OwnedFrame due = FramesStore.DueReminder;
            // A reminder whose id is missing from the catalog yields a null def and nothing is
            // shown.
            FrameDef def = due == null ? null : FramesStore.Flow.Catalog.ById(due.Id);
            if (due == null || def == null)
                return;
            _open = true;
            var sheet = new FrameRenewalSheet(due, def);
            sheet.Closed += () => _open = false;
            router.Open(sheet);
        }
    }

    /// <summary>Development capture seam: seeds a due reminder, then opens
    /// the renewal sheet over the majlis backdrop.</summary>
    public sealed class FrameRenewalDevScreen : Shell.ShellScreen
    {
        public override void Build()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Seeds one seven-day frame expiring two days minus one minute from now, so
            // DueReminder has an entry to show.
            FramesStore.DevSet(new List<OwnedFrame>
            {
                new OwnedFrame("falcon", FrameTerm.SevenDays, now + 2L * 24 * 60 * 60 * 1000 - 60_000L, 250, false),
            }, null);
            Root.Add(Kk.Fill(Kk.Image(KkUi.Tex("majlis"), ScaleMode.ScaleAndCrop)));
        }

        public override void OnEnter() =>
            Root.schedule.Execute(() => FrameRenewal.MaybeShow(Router)).StartingIn(300);
    }

    /// <summary>Development capture seam: opens the room presets sheet.</summary>
    public sealed class PresetsDevScreen : Shell.ShellScreen
    {
        readonly bool _canSave;

        public PresetsDevScreen(bool canSave) => _canSave = canSave;

        public override void Build() => Header("rooms.create_title");

        public override void OnEnter() =>
            Root.schedule.Execute(() => Router.Open(new PresetsSheet(PresetKind.Room,
                () => new System.Collections.Generic.Dictionary<string, object> { ["seats"] = 4 },
                _ => { }, PresetsSheet.DevFixture(_canSave)))).StartingIn(300);
    }
}
