/*
 * Gives the host two sheets for acting on one person in the room. HostPlayerSheet reads the guest
 * from RoomRights and builds a card with mic and chat switches and a kick row. The switches send
 * changes through RoomRights.SetRights, and the kick row opens KickConfirmSheet. While the sheet
 * is open it listens to RoomRights.Changed, so the switches follow the room's state, and it closes
 * if the guest disappears. KickConfirmSheet kicks through RoomSpectators or RoomRights, then
 * closes and runs its callback. Both sheets treat a null result as success and any string as a
 * reason for HostMenu.Failure.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Online;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Host
{
    /// <summary>
    /// The host's sheet for one guest: a title that names them, switches for
    /// what this person may say here, and a kick that asks before it acts.
    /// </summary>
    public sealed class HostPlayerSheet : SocialSheet
    {
        private readonly string _userId;

        /// <summary>
        /// Kept as fields so Sync can move the switches to the room's values after Build.
        /// </summary>
        private KkSwitch _mic;
        private KkSwitch _chat;
        /// <summary>
        /// True while a SetRights call is awaited, so that only one request is in flight at a time.
        /// </summary>
        private bool _busy;

        public HostPlayerSheet(string userId) { _userId = userId; }

        protected override void Build()
        {
            // The guest may be null: the name falls back through PlayerName, both switches start
            // off and the avatar gets a null id.
            RoomGuest guest = RoomRights.Find(_userId);
            MakeCard(440f, 330f);

            string name = SocialUi.PlayerName(guest != null ? guest.Name : null);
            Title(T("host.player_title", name), 12f);

            // At x 394 with width 28 the button ends at 422, which leaves 18 px inside the
            // 440-wide card.
            Card.Add(new KkIconButton("close", 14f, () => Close(immediate: false), 28f, 9f, Cue.PanelClose)
                .Abs(394f, 14f, 28f, 28f));

            VisualElement head = KkUi.Row(0f, Align.Center);
            // The row spans x 20 to 420 and is right-aligned, so the name column, gap and avatar
            // sit against the right edge, with the avatar last.
            head.Abs(20f, 48f, 400f, 56f);
            head.style.justifyContent = Justify.FlexEnd;

            VisualElement who = Kk.Box();
            who.style.flexDirection = FlexDirection.Column;
            who.style.alignItems = Align.FlexEnd;
            who.style.flexShrink = 1f;
            Label title = Kk.Text(name, 16, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
            Kk.Fit(title, 10f);
            who.Add(title);

            VisualElement tag = KkUi.Row(0f, Align.Center);
            tag.style.marginTop = 4f;
            Label note = Kk.Text(T("host.only_you"), 10, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            note.style.flexShrink = 1f;
            Kk.Fit(note, 7f);
            tag.Add(note);
            tag.Add(KkUi.Gap(6f));
            tag.Add(HostMenu.Badge(10f));
            who.Add(tag);
            head.Add(who);

            head.Add(KkUi.Gap(12f));
            head.Add(SocialUi.Avatar(guest != null ? guest.AvatarId : null, 52f));
            Card.Add(head);

            // Each switch passes only its own value and null for the other, so Set changes one
            // right and leaves the other as it is.
            _mic = new KkSwitch(guest != null && guest.MicBlocked, v => Set(v, null));
            _chat = new KkSwitch(guest != null && guest.ChatBlocked, v => Set(null, v));

            // The rows land at y 116, 178 and 240 and are each 54 high, leaving 8 px gaps; the
            // kick row ends at 294 inside the 330-high card.
            const float top = 116f;
            const float step = 62f;
            Card.Add(Option(top, "mic_off", T("host.block_mic"), T("host.block_mic_sub"), _mic));
            Card.Add(Option(top + step, "chat", T("host.block_chat"), T("host.block_chat_sub"), _chat));
            // With no trailing control, Option adds a chevron to this row and makes the whole row
            // tap through to AskKick.
            VisualElement kick = Option(top + step * 2, "logout",
                T("host.kick"), T("host.kick_sub"), null, AskKick, danger: true);
            kick.name = "host-kick";
            Card.Add(kick);

            // Rights changed elsewhere after this opened — follow them.
            RoomRights.Changed += Sync;
        }

        protected override void OnClose()
        {
            // Unsubscribing keeps a closed sheet from receiving Changed events; Sync also returns
            // early once the sheet is not Open.
            RoomRights.Changed -= Sync;
            base.OnClose();
        }

        /// <summary>
        /// Children are added left to right: the trailing control or chevron, a gap, the
        /// right-aligned text column, a gap, then the icon. The card's width minus 40 leaves a 20
        /// px margin on each side.
        /// </summary>
        private VisualElement Option(float y, string icon, string label, string sub,
            VisualElement trailing, Action tap = null, bool danger = false)
        {
            VisualElement o = Kk.Solid(danger ? KkColors.WithAlpha(KkColors.StateDanger, 0.1f)
                                              : KkColors.GlassFill,
                14f, danger ? KkColors.StateDanger : KkColors.GlassStroke, 1f);
            o.Abs(20f, y, CardWidth - 40f, 54f);
            o.style.flexDirection = FlexDirection.Row;
            o.style.alignItems = Align.Center;
            o.style.paddingLeft = 12f;
            o.style.paddingRight = 12f;

            if (trailing != null) o.Add(trailing);
            else
            {
                VisualElement chev = KkUi.Icon("forward", 16f);
                if (danger) chev.style.unityBackgroundImageTintColor = KkColors.StateDanger;
                o.Add(chev);
            }
            o.Add(KkUi.Gap(12f));

            VisualElement spine = Kk.Box();
            spine.style.flexDirection = FlexDirection.Column;
            spine.style.alignItems = Align.FlexEnd;
            // Grows to fill the space between the trailing control and the icon, and may shrink
            // when the text is long.
            spine.style.flexGrow = 1f;
            spine.style.flexShrink = 1f;

            Label title = Kk.Text(label, 14, KkFont.BodySemiBold,
                danger ? KkColors.StateDanger : KkColors.TextPrimary, TextAnchor.MiddleRight);
            Kk.Fit(title, 9f);
            spine.Add(title);

            Label note = Kk.Text(sub, 10, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            Kk.Fit(note, 7f);
            spine.Add(note);
            o.Add(spine);

            o.Add(KkUi.Gap(12f));
            VisualElement glyph = KkUi.Icon(icon, 20f);
            if (danger) glyph.style.unityBackgroundImageTintColor = KkColors.StateDanger;
            o.Add(glyph);

            // Only rows given a tap action respond to taps; the switch rows rely on the switch
            // itself.
            if (tap != null) o.Tap(tap);
            return o;
        }

        /// <summary>What the room decides — so a change made elsewhere shows up
        /// here as what it is, and a refused change is put back.</summary>
        private void Sync()
        {
            if (!Open) return;

            RoomGuest guest = RoomRights.Find(_userId);
            // If the guest has left the room there is nothing to edit, so the sheet closes.
            if (guest == null)
            {
                Close(immediate: false);
                return;
            }
            // Only a switch that differs from the room's value is applied.
            if (_mic.Value != guest.MicBlocked) _mic.Apply(guest.MicBlocked, animate: true);
            if (_chat.Value != guest.ChatBlocked) _chat.Apply(guest.ChatBlocked, animate: true);
        }

        /// <summary>Changes one right; the one left null stays as it is.</summary>
        private async void Set(bool? mic, bool? chat)
        {
            // A toggle made while another request is pending is not sent; Sync puts the switch
            // back to what RoomRights reports.
            if (_busy) { Sync(); return; }
            _busy = true;
            try
            {
                string failed = await RoomRights.SetRights(_userId, mic, chat);
                // The sheet may have closed during the await; if so nothing more is shown, though
                // finally still clears _busy.
                if (!Open) return;

                if (failed == null)
                {
                    Feedback.Play(Cue.Confirm);
                    return;
                }
                Feedback.Play(Cue.InvalidInput);
                Toast(HostMenu.Failure(failed));
                // After a refusal, Sync realigns the switches with what RoomRights reports.
                Sync();
            }
            catch (Exception e)
            {
                // Exceptions are only logged; no Sync runs here, so the switch keeps its position
                // until the next Changed event.
                Debug.LogWarning("[Host] rights: " + e.Message);
            }
            finally { _busy = false; }
        }

        private void AskKick()
        {
            // The guest is read again at tap time, and a tap does nothing if they have already
            // left. The callback closes this sheet after a successful kick.
            RoomGuest guest = RoomRights.Find(_userId);
            if (guest == null) return;
            Router.Open(new KickConfirmSheet(guest.UserId, SocialUi.PlayerName(guest.Name),
                () => Close(immediate: false)));
        }
    }

    /// <summary>Asked before a guest or a spectator is kicked, so it is never
    /// a single tap away.</summary>
    public sealed class KickConfirmSheet : SocialSheet
    {
        private readonly string _userId;
        private readonly string _name;
        private readonly Action _done;
        /// <summary>
        /// Chooses the text keys and which service performs the kick; the three-argument
        /// constructor leaves it false.
        /// </summary>
        private readonly bool _spectator;

        private KkButton _kick;
        private bool _busy;

        public KickConfirmSheet(string userId, string name, Action done)
        {
            _userId = userId;
            _name = name;
            _done = done;
        }

        public KickConfirmSheet(string userId, string name, Action done, bool spectator)
            : this(userId, name, done)
        {
            _spectator = spectator;
        }

        protected override void Build()
        {
            MakeCard(380f, 196f);
            Title(T(_spectator ? "spectate.kick_confirm_title" : "host.kick_confirm_title", _name), 20f);

            Label body = Kk.Text(T(_spectator ? "spectate.kick_confirm_body" : "host.kick_confirm_body", _name),
                12, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
            body.Abs(24f, 58f, 332f, 54f);
            Card.Add(body);

            // Cancel spans x 30 to 180 and kick spans 200 to 350 in the 380-wide card: 30 px
            // margins and a 20 px gap.
            Card.Add(new KkButton(T("host.cancel"), () => Close(immediate: false), ButtonStyle.Secondary, 150f, 42f,
                radius: 14f, fontSize: 14f)
                .Abs(30f, 130f, 150f, 42f));

            _kick = new KkButton(T("host.kick_confirm"), Kick, ButtonStyle.Danger, 150f, 42f,
                radius: 14f, fontSize: 14f);
            _kick.name = "host-kick-confirm";
            _kick.Abs(200f, 130f, 150f, 42f);
            Card.Add(_kick);
        }

        private async void Kick()
        {
            if (_busy) return;
            _busy = true;
            // The button is disabled for the user, while _busy guards against a second call.
            _kick.Enabled = false;
            try
            {
                string failed = _spectator
                    ? await RoomSpectators.Kick(_userId)
                    : await RoomRights.Kick(_userId);
                // If the sheet closed during the await, the method returns and the button stays
                // disabled.
                if (!Open) return;

                if (failed != null)
                {
                    Feedback.Play(Cue.InvalidInput);
                    Toast(HostMenu.Failure(failed));
                    // Only the refusal path re-enables the button, which allows a retry.
                    _kick.Enabled = true;
                    return;
                }

                Feedback.Play(Cue.Confirm);
                string name = _name;
                // This sheet closes first, then _done may close the sheet that opened it, so
                // Router.Top is whatever screen is left beneath both.
                Close(immediate: false);
                _done?.Invoke();

                // This sheet has closed by now — say it on the screen that is left.
                Fenverel.Core.UI.KkScreen left = Router.Top;
                // With no screen left the toast is skipped.
                if (left != null)
                    KkToast.Show(left.Root, T(_spectator ? "spectate.kicked_done" : "host.kicked_done", name), 330f);
            }
            catch (Exception e)
            {
                // Exceptions are only logged; the button stays disabled because only the refusal
                // path turns it back on.
                Debug.LogWarning("[Host] kick: " + e.Message);
            }
            finally { _busy = false; }
        }
    }
}
