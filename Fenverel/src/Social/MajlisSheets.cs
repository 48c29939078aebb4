/*
 * Builds the room's pop-up sheets and the small UI pieces they share. MajlisUi makes VIP-aware
 * name labels, fixed-size action buttons and role chips. MajlisSeatSheet reads the room's snapshot
 * once when built and chooses which actions to offer from the seat's state and the viewer's
 * rights. MajlisListenersSheet shows the room's cached listeners at once and then refreshes them
 * from the server, handing fresh results back to the room. Every tap that leads elsewhere closes
 * the sheet first and then calls back into MajlisRoomScreen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Store;

namespace Fenverel.Social
{
    /// <summary>اسم بعرض محدود، وللـVIP وسام ولون خاص.</summary>
    static class MajlisUi
    {
        public static VisualElement Name(SocialPerson p, float width, float size = 13f)
        {
            var wrap = KkUi.Row(0f, Align.Center);
            // The name hugs the reading-start edge, which is the right side in RTL.
            wrap.style.justifyContent = Loc.IsRtl ? Justify.FlexEnd : Justify.FlexStart;
            wrap.style.width = width;
            if (p.Vip) { wrap.Add(VipLook.Badge(12f)); wrap.Add(KkUi.Gap(5f, 0f)); }
            var tx = Kk.Text(SocialUi.PlayerName(p.Name), size, align: TextAnchor.MiddleRight);
            // For a VIP the text gives up 40 units so the badge and its gap still fit. For
            // example, a width of 220 leaves the text at most 180.
            tx.style.maxWidth = width - (p.Vip ? 40 : 0);
            tx.style.height = size + 6f;
            Kk.Fit(tx);
            VipLook.Name(tx, p.Vip);
            wrap.Add(tx);
            return wrap;
        }

        public static VisualElement Action(string label, string icon, Action tap, Color? tint = null, float width = 112f)
        {
            var b = Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke);
            KkUi.FigmaRow(b);
            b.style.width = width;
            b.style.height = 40f;
            b.style.alignItems = Align.Center;
            b.style.justifyContent = Justify.Center;
            b.style.marginLeft = 4f; b.style.marginRight = 4f;
            var tx = Kk.Text(label, 12f, color: tint ?? KkColors.TextPrimary, align: TextAnchor.MiddleCenter);
            // Leaves room beside the label for the optional gap and 16-unit icon. The default
            // width of 112 gives a label width of 78.
            tx.style.maxWidth = width - 34f;
            Kk.Fit(tx);
            b.Add(tx);
            if (icon != null) { b.Add(KkUi.Gap(5f, 0f)); b.Add(KkUi.Icon(icon, 16f)); }
            Kk.Tap(b, tap);
            return b;
        }

        public static VisualElement RoleChip(MajlisRole role)
        {
            var text = role switch
            {
                MajlisRole.Host => Loc.Tr("majlis2.role.owner"),
                MajlisRole.Moderator => Loc.Tr("majlis2.role.moderator"),
                MajlisRole.Speaker => Loc.Tr("majlis2.role.speaker"),
                _ => Loc.Tr("majlis2.role.listener"),
            };
            // Host gets gold with inverse text, Listener a faint fill, and Moderator and Speaker a
            // translucent coral.
            var color = role switch
            {
                MajlisRole.Host => KkColors.Gold500,
                MajlisRole.Listener => KkColors.Faint(0.10f),
                _ => KkColors.WithAlpha(KkColors.Coral, 0.30f),
            };
            var chip = Kk.Solid(color, 9f);
            chip.style.height = 18f;
            chip.style.paddingLeft = 8f;
            chip.style.paddingRight = 8f;
            chip.style.justifyContent = Justify.Center;
            chip.style.flexShrink = 0;
            chip.Add(Kk.Text(text, 10f, color: role == MajlisRole.Host ? KkColors.TextInverse : KkColors.TextPrimary));
            return chip;
        }
    }

    /// <summary>قائمة المقعد: الكتم والطرد لمن له صلاحية الإشراف، والقفل والدعوة للمالك.</summary>
    public sealed class MajlisSeatSheet : SocialSheet
    {
        readonly MajlisRoomScreen _room;
        readonly MicSeat _seat;
        public MajlisSeatSheet(MajlisRoomScreen room, MicSeat seat) { _room = room; _seat = seat; }

        protected override void Build()
        {
            var snap = _room.Snapshot;
            // With no snapshot the viewer counts as neither owner nor moderator, so only the gift,
            // profile and self mic actions can appear.
            var owner = snap != null && snap.IAmOwner;
            var mod = snap != null && snap.CanModerate;
            const float w = 420f;
            // An occupied seat needs a taller card for its avatar and name. The action row sits 60
            // units above the bottom edge in both heights.
            var h = _seat.Taken ? 214f : 178f;
            MakeCard(w, h);
            var close = new KkIconButton("close", 14f, () => Close(), 32f, 11f);
            KkUi.Place(close, 14f, 12f, 32f, 32f, w);
            Card.Add(close);

            var actions = KkUi.Row(0f, Align.Center);
            actions.style.justifyContent = Justify.Center;
            Kk.Abs(actions, 20f, h - 60f, w - 40f, 44f);

            if (_seat.Taken)
            {
                var p = _seat.Person;
                var av = MajlisRoomScreen.Framed(p, 68f, _seat.Role == MajlisRole.Host);
                // Centres the 68-unit avatar by offsetting half its size from the card's middle.
                Kk.Abs(av, w / 2 - 34f, 18f, 68f, 68f);
                Card.Add(av);
                var name = MajlisUi.Name(p, w - 80f, 16f);
                name.style.justifyContent = Justify.Center;
                Kk.Abs(name, 40f, 92f, w - 80f, 24f);
                Card.Add(name);
                // The seat index is zero-based, so it is shown plus one. The muted note is
                // appended only when the seat is muted.
                var sub = Kk.Text(Loc.Tr("majlis2.seat.number", _seat.Index + 1) + (_seat.Muted ? " · " + Loc.Tr("majlis2.seat.muted") : ""), 11f, color: KkColors.TextSecondary);
                Kk.Abs(sub, 40f, 118f, w - 80f, 18f);
                Card.Add(sub);

                if (!p.IsMe)
                {
                    actions.Add(MajlisUi.Action(Loc.Tr("majlis2.seat.gift"), "gift", () => { Close(); _room.OpenGifts(p); }, KkColors.Gold300, 96f));
                    actions.Add(MajlisUi.Action(Loc.Tr("majlis2.seat.profile"), "user", () => { Close(); _room.OpenProfile(p); }, width: 96f));
                }
                // Moderators cannot mute or kick themselves or the host.
                if (mod && !p.IsMe && _seat.Role != MajlisRole.Host)
                {
                    actions.Add(MajlisUi.Action(Loc.Tr(_seat.Muted ? "majlis2.seat.unmute" : "majlis2.seat.mute"), _seat.Muted ? "mic" : "mic_off", () => Do(_seat.Muted ? "unmute" : "mute"), width: 96f));
                    actions.Add(MajlisUi.Action(Loc.Tr("majlis2.seat.kick"), null, () => Do("kick"), KkColors.StateWarning, 96f));
                }
                // The viewer's own seat offers the mic toggle and stepping down instead of gift or
                // profile actions.
                if (p.IsMe)
                {
                    var on = _room.MicOn;
                    actions.Add(MajlisUi.Action(Loc.Tr(on ? "majlis2.mic.close" : "majlis2.mic.open"), on ? "mic_off" : "mic", () => { Close(); _room.ToggleMic(); }, width: 150f));
                    actions.Add(MajlisUi.Action(Loc.Tr("majlis2.mic.step_down"), null, () => { Close(); _room.StepDown(); }, KkColors.StateWarning, 150f));
                }
            }
            else
            {
                Title(Loc.Tr("majlis2.seat.number", _seat.Index + 1), 18f, 22f);
                var sub = Kk.Text(Loc.Tr(_seat.Locked ? "majlis2.seat.is_locked" : "majlis2.seat.is_free"), 12f, color: KkColors.TextSecondary);
                Kk.Abs(sub, 20f, 54f, w - 40f, 20f);
                Card.Add(sub);
                var glyph = KkUi.Icon(_seat.Locked ? "lock" : "mic", 32f);
                Kk.Abs(glyph, w / 2 - 16f, 78f, 32f, 32f);
                Card.Add(glyph);
                if (owner)
                {
                    // Only the owner locks or unlocks, and inviting is offered only while the seat
                    // is unlocked.
                    actions.Add(MajlisUi.Action(Loc.Tr(_seat.Locked ? "majlis2.seat.unlock" : "majlis2.seat.lock"), "lock", () => Do(_seat.Locked ? "unlock" : "lock"), width: 150f));
                    if (!_seat.Locked)
                        actions.Add(MajlisUi.Action(Loc.Tr("majlis2.seat.invite"), "plus", () => { Close(); _room.OpenInvitePicker(); }, KkColors.Gold300, 150f));
                }
                else
                {
                    actions.Add(Kk.Text(Loc.Tr("majlis2.seat.owner_only"), 11f, color: KkColors.TextSecondary));
                }
            }
            Card.Add(actions);
        }

        /// <summary>
        /// Closes the sheet and then passes the action word to the room, which acts on this seat.
        /// </summary>
        void Do(string action) { Close(); _room.Moderate(_seat, action); }
    }

    /// <summary>قائمة المستمعين بأدوارهم، أو اختيار مستمع لدعوته إلى المايك.</summary>
    public sealed class MajlisListenersSheet : SocialSheet
    {
        readonly MajlisRoomScreen _room;
        /// <summary>
        /// When true the sheet picks a listener to invite to the mic; otherwise it lists everyone
        /// with their role.
        /// </summary>
        readonly bool _picker;
        ScrollView _list;

        public MajlisListenersSheet(MajlisRoomScreen room, bool picker) { _room = room; _picker = picker; }

        protected override void Build()
        {
            MakeCard(460f, 320f);
            Title(Loc.Tr(_picker ? "majlis2.listeners.invite_title" : "majlis2.listeners.title"), 14f, 22f);
            var close = new KkIconButton("close", 14f, () => Close(), 32f, 11f);
            KkUi.Place(close, 14f, 12f, 32f, 32f, 460f);
            Card.Add(close);
            _list = SocialUi.List(16f, 56f, 428f, 250f, 460f);
            Card.Add(_list);
            var cached = _room.CachedListeners;
            // Cached rows are shown immediately, and a loading status stands in when there are
            // none.
            if (cached != null) Fill(cached);
            else _list.Add(SocialUi.Status(Loc.Tr("social.rooms_loading"), 428f, 80f));
            // The list is fetched only when the room reports IsServer; otherwise the sheet keeps
            // whatever it showed first.
            if (_room.IsServer) Load();
        }

        async void Load()
        {
            try
            {
                var res = await MajlisApi.Listeners(_room.MajlisId);
                // The sheet may have been closed while the request was pending, so its list is no
                // longer touched.
                if (!Open) return;
                // A failed fetch replaces the list only when there is no cache, so cached rows
                // stay visible. NOT_IMPLEMENTED shows the unsupported message, and any other
                // failure shows the unreachable message.
                if (!res.Ok) { if (_room.CachedListeners == null) { _list.Clear(); _list.Add(SocialUi.Status(Loc.Tr(res.Key == "NOT_IMPLEMENTED" ? "majlis2.unsupported" : "social.unreachable"), CardWidth - 32f, 80f)); } return; }
                // The room keeps the fresh rows, so the next sheet it opens starts from them.
                _room.ListenersLoaded(res.Value);
                Fill(res.Value);
            }
            catch (Exception e) { Debug.LogWarning("[Listeners] " + e.Message); }
        }

        void Fill(List<MajlisListener> rows)
        {
            _list.Clear();
            var some = false;
            foreach (var r in rows)
            {
                // في وضع الدعوة يظهر المستمعون العاديّون فقط؛ وإلا تُعرض صفة كلٍّ منهم.
                bool actionable = !_picker || (r.Role == MajlisRole.Listener && !r.Person.IsMe);
                // Skipped rows do not count toward "some", so a picker with only hosts, speakers
                // or the viewer shows the none-to-invite status.
                if (!actionable) continue;
                some = true;
                var line = SocialUi.Row(46f);
                var p = r.Person;
                if (_picker) line.Add(SocialUi.Pill(Loc.Tr("majlis2.seat.invite"), () => { Close(); _room.InviteToMic(p); }));
                else line.Add(MajlisUi.RoleChip(r.Role));
                line.Add(SocialUi.Spacer());
                line.Add(MajlisUi.Name(p, 220f));
                line.Add(KkUi.Gap(8f, 0f));
                line.Add(MajlisRoomScreen.Framed(p, 34f, r.Role == MajlisRole.Host));
                // Only the plain list opens profiles, and never for the viewer's own row.
                if (!_picker && !p.IsMe) Kk.Tap(line, () => { Close(); _room.OpenProfile(p); });
                _list.Add(line);
            }
            if (!some) _list.Add(SocialUi.Status(Loc.Tr(_picker ? "majlis2.listeners.none_to_invite" : "majlis2.listeners.empty"), CardWidth - 32f, 80f));
            int i = 0;
            // Rows rise in turn, each delayed 0.03 s after the one before, and a status row is
            // animated too. With five rows the last starts after 0.12 s.
            foreach (var row in _list.contentContainer.Children()) KkMotion.Rise(row, 0.03f * i++, 10f);
        }
    }
}
