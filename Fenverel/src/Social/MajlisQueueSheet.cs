/*
 * Five pop-up sheets for a voice-chat room, each building its card inside its Build override and
 * sending results back to the caller through Action delegates. The mic queue and the settings
 * sheet call the room API asynchronously, and the rankings sheet does the same when it has no
 * fixture. After each await they check Open, so a sheet closed during the wait never touches its
 * UI. A null majlis id means there is no backend. In that case the queue and settings sheets
 * change only the local objects, and the rankings sheet shows an unreachable message. The invite
 * and confirm sheets only close and then run their action.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Social
{
    /// <summary>
    /// The host's mic-request queue (spec §20.6): visitors who asked to come
    /// on, with a tick / cross on each. VIP requests are tinted gold.
    /// </summary>
    public sealed class MajlisQueueSheet : SocialSheet
    {
        /// <summary>
        /// Decide removes entries from this snapshot's MicRequests in sandbox mode and when the
        /// server reports the request as gone.
        /// </summary>
        private readonly MajlisSnapshot _snap;
        /// <summary>
        /// A null id selects the sandbox path in Decide, which makes no API call.
        /// </summary>
        private readonly string _id;
        /// <summary>
        /// Invoked after a decision takes effect, so the caller can refresh the room.
        /// </summary>
        private readonly Action _changed;
        /// <summary>
        /// Set while a DecideMic call is in flight, so a second tap on any row is ignored.
        /// </summary>
        private bool _busy;

        public MajlisQueueSheet(MajlisSnapshot snap, string majlisId, Action changed)
        { _snap = snap; _id = majlisId; _changed = changed; }

        protected override void Build()
        {
            MakeCard(460, 300);
            // The title takes the request count as a format argument, so it reflects the list at
            // build time.
            Title(Tr("majlis2.queue.title", _snap.MicRequests.Count), 14, 22);
            var close = new KkIconButton("close", 14, () => Close(), 32, 11, Cue.PanelClose);
            close.Place(14, 12, 32, 32, 460);
            Card.Add(close);

            var vipNote = Kk.Text(Tr("majlis2.queue.vip_first", System.Array.Empty<object>()), 10, KkFont.BodySemiBold, KkColors.Gold300);
            vipNote.Abs(20, 46, 420, 16);
            Card.Add(vipNote);

            var list = SocialUi.List(16, 68, 428, 220, 460);
            // With no requests, the list holds only a status line and the loop below adds nothing.
            if (_snap.MicRequests.Count == 0)
                list.Add(SocialUi.Status(Tr("social.mod.no_requests", System.Array.Empty<object>()), 428, 80));

            // Queue position counter; the pre-increment makes the first row read "#1" and the
            // third "#3".
            var n = 0;
            foreach (var req in _snap.MicRequests)
            {
                // Each row's two buttons capture this request, so a tap decides exactly the row it
                // sits on.
                var r = req;
                // VIP rows get a gold fill at 22% alpha and a gold border at 60%, while other rows
                // pass null for both.
                var row = SocialUi.Row(46, req.Vip ? KkColors.WithAlpha(KkColors.Gold700, 0.22f) : default(Color?),
                    req.Vip ? KkColors.WithAlpha(KkColors.Gold500, 0.6f) : default(Color?));

                // Reject at the far end, accept next to it, then the name,
                // avatar and queue position.
                row.Add(Small("✕", KkColors.GlassFillStrong, () => Decide(r, false)));
                row.Add(KkUi.Gap(6, 0));
                row.Add(Small("✓", KkColors.StateSuccess, () => Decide(r, true)));
                row.Add(SocialUi.Spacer());

                row.Add(MajlisUi.Name(req.Person, 220, 13));
                row.Add(KkUi.Gap(8, 0));
                // Built here but added after the avatar, so the position label ends up at the
                // row's far end.
                var pos = Kk.Text("#" + (++n), 11, KkFont.Number, KkColors.TextSecondary);
                pos.languageDirection = LanguageDirection.LTR;      // a digit-first label
                pos.style.width = 26;
                row.Add(MajlisRoomScreen.Framed(req.Person, 32, host: false));
                row.Add(KkUi.Gap(4, 0));
                row.Add(pos);
                list.Add(row);
            }
            Card.Add(list);
        }

        /// <summary>
        /// A 32x32 rounded square holding one glyph, with the tap action attached.
        /// </summary>
        private static VisualElement Small(string glyph, Color fill, Action tap)
        {
            var b = Kk.Solid(fill, 10, KkColors.GlassStroke, 1f);
            b.style.width = 32; b.style.height = 32; b.style.justifyContent = Justify.Center;
            b.Add(Kk.Text(glyph, 14, KkFont.BodyBold, KkColors.TextPrimary));
            Kk.Tap(b, tap);
            return b;
        }

        /// <summary>
        /// Approves or rejects one request, and on success notifies the caller and closes the
        /// sheet.
        /// </summary>
        private async void Decide(MicRequest r, bool approve)
        {
            // The sandbox branch finishes synchronously, so it never needs to set _busy.
            if (_busy) return;
            if (_id == null)
            {
                // Sandbox: no backend, so drop the request from the local copy.
                _snap.MicRequests.Remove(r);
                Close();
                return;
            }
            _busy = true;
            try
            {
                var res = await SocialApi.DecideMic(_id, r.Id, approve);
                // Cleared straight after the await, before the Open check, so the flag never stays
                // stuck.
                _busy = false;
                // The sheet was closed while waiting, so its UI is left alone.
                if (!Open) return;
                if (!res.Ok)
                {
                    Feedback.Play(Cue.InvalidInput);
                    // The toast key comes from MajlisErrors.For, falling back to "social.failed".
                    Toast(Tr(MajlisErrors.For(res, "social.failed")));
                    // The request is gone (someone decided it elsewhere):
                    // follow the room’s state rather than sitting on a list
                    // of one-tap errors.
                    if (res.Key == "MAJLIS_MIC_REQUEST_NOT_FOUND")
                    {
                        _snap.MicRequests.Remove(r);
                        _changed?.Invoke();
                        Close();
                    }
                    // Any other failure leaves the sheet open with the row in place so the host
                    // can tap again.
                    return;
                }
                _changed?.Invoke();
                Close();
            }
            catch (Exception ex)
            { _busy = false; Debug.LogWarning("[Queue] " + ex.Message); }
        }
    }

    /// <summary>
    /// The contribution / charm leaderboard button's sheet (spec §20.4):
    /// members of the room ranked by gems given or by charm, the top three
    /// in medal colours.
    /// </summary>
    public sealed class MajlisRankingsSheet : SocialSheet
    {
        private readonly string _id;
        private readonly SocialFixture _fixture;
        /// <summary>
        /// False for the contribution tab and true for charm; it chooses the API query and the
        /// amount icon.
        /// </summary>
        private bool _charm;
        private ScrollView _list;
        /// <summary>
        /// Request counter that lets Load drop answers which arrive after a newer Load has started.
        /// </summary>
        private int _ask;

        public MajlisRankingsSheet(string majlisId, SocialFixture fixture) { _id = majlisId; _fixture = fixture; }

        protected override void Build()
        {
            MakeCard(480, 336);
            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.35f));
            glow.Abs(90, -40, 300, 120); glow.pickingMode = PickingMode.Ignore;
            Card.Add(glow);
            var trophy = KkUi.Icon("trophy", 30);
            trophy.Abs(225, 8, 30, 30);
            Card.Add(trophy);
            var close = new KkIconButton("close", 14, () => Close(), 32, 11, Cue.PanelClose);
            close.Place(14, 12, 32, 32, 480);
            Card.Add(close);

            var tabs = new KkSegmented(new[] { Tr("majlis2.rankings.contribution", System.Array.Empty<object>()), Tr("majlis2.rankings.charm", System.Array.Empty<object>()) },
                0, 260, 28, i => { _charm = i == 1; Load(); }, 12, true);
            tabs.Abs(110, 42, 260, 34);
            Card.Add(tabs);

            var note = Kk.Text(Tr("majlis2.rankings.window", System.Array.Empty<object>()), 10, KkFont.BodySemiBold, KkColors.TextSecondary);
            note.Abs(20, 80, 440, 16);
            Card.Add(note);

            _list = SocialUi.List(16, 100, 448, 224, 480);
            Card.Add(_list);
            // The first load shows contribution, matching tab 0 being selected and _charm starting
            // false.
            Load();
        }

        private async void Load()
        {
            // Each call takes a new number. If contribution (1) and then charm (2) are requested
            // and 1 answers last, ask 1 ≠ _ask 2, so the stale rows are dropped.
            var ask = ++_ask;
            _list.Clear();
            // The fixture path fills the list synchronously and skips the network entirely.
            if (_fixture != null) { Fill(_fixture.RankingsFor(_charm)); return; }
            if (_id == null || !SocialApi.Available)
            {
                _list.Add(SocialUi.Status(Tr("social.unreachable", System.Array.Empty<object>()), CardWidth - 32, 80));
                return;
            }
            // A loading placeholder that the result or an error message replaces.
            _list.Add(SocialUi.Status(Tr("social.rooms_loading", System.Array.Empty<object>()), CardWidth - 32, 80));
            try
            {
                var res = await MajlisApi.Rankings(_id, _charm);
                if (!Open || ask != _ask) return;
                _list.Clear();
                // NOT_IMPLEMENTED shows the unsupported message; every other failure shows
                // unreachable.
                if (!res.Ok) { _list.Add(SocialUi.Status(Tr(res.Key == "NOT_IMPLEMENTED" ? "majlis2.unsupported" : "social.unreachable", System.Array.Empty<object>()), CardWidth - 32, 80)); return; }
                Fill(res.Value);
            }
            catch (Exception ex) { Debug.LogWarning("[Rankings] " + ex.Message); }
        }

        /// <summary>
        /// Rebuilds the list from rows in the order given, so list position is the rank.
        /// </summary>
        private void Fill(List<RankingRow> rows)
        {
            _list.Clear();
            if (rows.Count == 0) { _list.Add(SocialUi.Status(Tr("majlis2.rankings.empty", System.Array.Empty<object>()), CardWidth - 32, 80)); return; }
            // Medal colours for ranks 1 to 3; top (i < 3) keeps the index within this array.
            var medals = new Color[] { KkColors.Gold500, KkColors.Hex(0xDCE6F0, 1f), KkColors.Hex(0xF0B27A, 1f) };
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var top = i < 3;
                // The top three get a medal tint at 12% alpha and a border at 55%, while the rest
                // pass null.
                var r = SocialUi.Row(46, top ? KkColors.WithAlpha(medals[i], 0.12f) : default(Color?),
                    top ? KkColors.WithAlpha(medals[i], 0.55f) : default(Color?));
                // What they gave, with the icon tracking the leaderboard’s unit
                // (gems here, charm when the other tab is up). The amount is
                // plain digits, laid out left to right.
                var amount = KkUi.Row(0, Align.Center);
                // Both tabs read row.Gems.
                var gems = Kk.Text(Loc.Number(row.Gems), 13, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleRight);
                gems.languageDirection = LanguageDirection.LTR;
                amount.Add(gems);
                amount.Add(KkUi.Gap(4, 0));
                amount.Add(KkUi.Icon(_charm ? "star" : "gem", 14));
                r.Add(amount);
                r.Add(SocialUi.Spacer());
                r.Add(MajlisUi.Name(row.Person, 200, 13));
                r.Add(KkUi.Gap(8, 0));
                r.Add(MajlisRoomScreen.Framed(row.Person, 34, host: false));
                r.Add(KkUi.Gap(8, 0));
                // Rank is i + 1. Ranks 1 to 3 sit in a medal-coloured disc, and lower ranks are
                // plain secondary text.
                VisualElement rank;
                if (top)
                {
                    rank = Kk.Solid(medals[i], 12, KkColors.BgDeep, 1.5f);
                    rank.style.width = 24; rank.style.height = 24; rank.style.justifyContent = Justify.Center;
                    rank.Add(Kk.Text((i + 1).ToString(), 12, KkFont.NumberBold, KkColors.TextInverse));
                }
                else
                {
                    rank = Kk.Text((i + 1).ToString(), 12, KkFont.Number, KkColors.TextSecondary);
                    rank.style.width = 24;
                }
                r.Add(rank);
                _list.Add(r);
                // Rows rise in with a 0.03 s stagger, so row 10 starts 0.3 s after row 0.
                KkMotion.Rise(r, 0.03f * i, 12, 0.34f);
            }
        }
    }

    /// <summary>
    /// The host's settings sheet (spec §20.9): the topic and notice
    /// (up to 40 / 200 characters) and a row of the house wallpapers.
    /// </summary>
    public sealed class MajlisSettingsSheet : SocialSheet
    {
        /// <summary>
        /// Changed only at the end of Save, after the server accepts or when there is no backend.
        /// </summary>
        private readonly VoiceRoom _room;
        private readonly string _id;
        private readonly Action _changed;
        private readonly Action _delete;
        private KkTextInput _topic, _announcement;
        /// <summary>
        /// Selected wallpaper texture id, first taken from the room through
        /// MajlisBackgrounds.Texture; Save compares against the same conversion.
        /// </summary>
        private string _background;
        private VisualElement _bgRow;
        private KkButton _save;
        private bool _busy;

        public MajlisSettingsSheet(VoiceRoom room, string majlisId, Action changed, Action delete = null)
        { _room = room; _id = majlisId; _changed = changed; _delete = delete; _background = MajlisBackgrounds.Texture(room.Background); }

        protected override void Build()
        {
            MakeCard(560, 350, 20);
            Title(Tr("majlis2.settings.title", System.Array.Empty<object>()), 12, 22);
            var close = new KkIconButton("close", 14, () => Close(), 32, 11, Cue.PanelClose);
            close.Place(14, 12, 32, 32, 560);
            Card.Add(close);

            // The topic field sits in the right half of the card and the announcement in the left.
            _topic = new KkTextInput(Tr("majlis2.settings.topic", System.Array.Empty<object>()), "", Tr("majlis2.settings.topic_hint", System.Array.Empty<object>()),
                252, false, MajlisConfig.TopicMax);
            _topic.Value = _room.Topic ?? "";
            _topic.Place(284, 48, 252, 80, 560);
            Card.Add(_topic);

            _announcement = new KkTextInput(Tr("majlis2.settings.announcement", System.Array.Empty<object>()), Tr("majlis2.settings.announcement_help", System.Array.Empty<object>()),
                Tr("majlis2.settings.announcement_hint", System.Array.Empty<object>()), 252, false, MajlisConfig.AnnouncementMax);
            _announcement.Value = _room.Announcement ?? "";
            _announcement.Place(24, 48, 252, 80, 560);
            Card.Add(_announcement);

            var bgTitle = Kk.Text(Tr("majlis2.settings.background", System.Array.Empty<object>()), 12, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            bgTitle.Place(24, 140, 512, 18, 560);
            Card.Add(bgTitle);
            _bgRow = KkUi.Row(0, Align.Center);
            _bgRow.Place(24, 162, 512, 112, 560);
            _bgRow.style.justifyContent = Justify.FlexEnd;
            Card.Add(_bgRow);
            PaintBackgrounds();

            _save = new KkButton(Tr("majlis2.settings.save", System.Array.Empty<object>()), Save, ButtonStyle.Primary, 180, 42, 14, 14);
            _save.Abs(190, 290, 180, 42);
            Card.Add(_save);

            // Delete sits at the bottom edge of the sheet, beside Save.
            if (_delete != null)
            {
                // Closes this sheet first and then runs the caller's delete action.
                var del = new KkButton(Tr("majlis2.delete.action"), () => { Close(); _delete(); },
                    ButtonStyle.Danger, 132, 42, 14, 13, KkFont.BodySemiBold);
                del.Place(24, 290, 132, 42, 560);
                Card.Add(del);
            }
        }

        /// <summary>
        /// Rebuilds every tile on each call. A tap sets _background and repaints, moving the
        /// highlight, but nothing is sent until Save.
        /// </summary>
        private void PaintBackgrounds()
        {
            _bgRow.Clear();
            for (var i = MajlisBackgrounds.Ids.Length - 1; i >= 0; i--)   // RTL row, so Default lands where the eye starts
            {
                var id = MajlisBackgrounds.Ids[i];
                // Only the tile whose id equals _background gets the gold border, check disc and
                // gold label.
                var on = id == _background;
                var tile = Kk.Box("bg");
                tile.style.width = 66; tile.style.height = 104;
                tile.style.marginLeft = 3; tile.style.marginRight = 3;
                // The wallpapers fill the tile and are cropped at the edges
                // rather than squeezed.
                var img = Kk.Image(KkUi.Tex(id), ScaleMode.ScaleAndCrop);
                img.Abs(0, 0, 66, 84);
                Kk.Radius(img, 10);
                img.style.overflow = Overflow.Hidden;
                Kk.Border(img, on ? KkColors.Gold500 : KkColors.GlassStroke, on ? 2.5f : 1);
                tile.Add(img);
                if (on)
                {
                    var check = KkUi.Disc(20, true, KkUi.Icon("check", 12));
                    check.Abs(23, 32, 20, 20);
                    tile.Add(check);
                }
                var label = Kk.Text(Tr("majlis2.backgrounds." + id, System.Array.Empty<object>()), 9, KkFont.BodySemiBold,
                    on ? KkColors.Gold300 : KkColors.TextSecondary, TextAnchor.MiddleCenter);
                label.Abs(0, 86, 66, 16);
                Kk.Fit(label, 6);
                tile.Add(label);
                Kk.Tap(tile, () => { _background = id; PaintBackgrounds(); }, Cue.UiTap);
                _bgRow.Add(tile);
            }
        }

        /// <summary>
        /// Sends only the fields that differ from the room, then updates the local room and
        /// notifies the caller.
        /// </summary>
        private async void Save()
        {
            if (_busy) return;
            // Values are trimmed, so a notice of only spaces counts as empty.
            var topic = _topic.Value.Trim();
            var notice = _announcement.Value.Trim();
            // A null topic or notice on the room compares as "", so an empty field over a null
            // value is no change.
            var changedTopic = topic != (_room.Topic ?? "");
            var changedNotice = notice != (_room.Announcement ?? "");
            var changedBg = _background != MajlisBackgrounds.Texture(_room.Background);
            // With nothing changed, the sheet closes without any call and without invoking
            // _changed.
            if (!changedTopic && !changedNotice && !changedBg) { Close(); return; }

            if (_id != null)
            {
                _busy = true; _save.Enabled = false;
                try
                {
                    // Null arguments mean unchanged. Clearing the notice sends null plus a true
                    // flag: "Hi" emptied to "" becomes (null, true).
                    var res = await MajlisApi.Update(_id,
                        changedTopic ? topic : null,
                        changedNotice && notice.Length > 0 ? notice : null, changedNotice && notice.Length == 0,
                        changedBg ? _background : null);
                    _busy = false;
                    if (!Open) return;
                    // Re-enabled only while the sheet is still open.
                    _save.Enabled = true;
                    if (!res.Ok)
                    {
                        Feedback.Play(Cue.InvalidInput);
                        // On failure the button shakes and a toast shows, and the sheet stays open
                        // with the edits.
                        KkMotion.Shake(_save, 6, 3, 0.36f);
                        Toast(Tr(MajlisErrors.For(res, res.Key == "NOT_IMPLEMENTED" ? "majlis2.unsupported" : "social.failed")));
                        return;
                    }
                }
                catch (Exception ex) { _busy = false; Debug.LogWarning("[MajlisSettings] " + ex.Message); return; }
            }

            // Empty topic and notice are stored on the room as null.
            if (changedTopic) _room.Topic = topic.Length > 0 ? topic : null;
            if (changedNotice) _room.Announcement = notice.Length > 0 ? notice : null;
            if (changedBg) _room.Background = _background;
            Feedback.Play(Cue.PanelOpen);
            // Closes before notifying, so the caller's refresh runs with this sheet already
            // closed.
            Close();
            _changed?.Invoke();
        }
    }

    /// <summary>
    /// The mic invitation (spec §20.14, §15.5.9): someone invites you to a
    /// seat; accepting closes the sheet and runs the given action.
    /// </summary>
    public sealed class MicInviteSheet : SocialSheet
    {
        private readonly string _by;
        private readonly int _seat;
        private readonly Action _accept;

        /// <summary>
        /// byName is passed through SocialUi.PlayerName for the title, and seatIndex is zero-based.
        /// </summary>
        public MicInviteSheet(string byName, int seatIndex, Action accept) { _by = byName; _seat = seatIndex; _accept = accept; }

        protected override void Build()
        {
            MakeCard(360, 196);
            var icon = KkUi.Disc(52, true, KkUi.Icon("mic", 28));
            icon.Abs(154, 16, 52, 52);
            Card.Add(icon);
            KkMotion.Glow(icon, 0.8f, 1f, 0.06f, 1.4f);

            var q = Kk.Text(Tr("majlis2.invite.title", SocialUi.PlayerName(_by)), 15, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter, true);
            q.Abs(20, 76, 320, 44);
            Card.Add(q);

            // A negative seat index omits the seat line; otherwise it shows 1-based, so seat 0
            // reads 1.
            if (_seat >= 0)
            {
                var s = Kk.Text(Tr("majlis2.seat.number", _seat + 1), 11, KkFont.BodySemiBold, KkColors.TextSecondary, TextAnchor.MiddleCenter);
                s.Abs(20, 118, 320, 16);
                Card.Add(s);
            }

            var row = KkUi.Row(0, Align.Center);
            row.style.justifyContent = Justify.Center;
            row.Abs(20, 142, 320, 42);
            row.Add(new KkButton(Tr("majlis2.invite.later", System.Array.Empty<object>()), () => Close(), ButtonStyle.Secondary, 120, 40, 14, 13, KkFont.BodySemiBold, Cue.PanelClose));
            row.Add(KkUi.Gap(12, 0));
            // Closes first and then runs the accept action, while "later" only closes.
            row.Add(new KkButton(Tr("majlis2.invite.accept", System.Array.Empty<object>()), () => { Close(); _accept?.Invoke(); }, ButtonStyle.Primary, 150, 40, 14, 13));
            Card.Add(row);
        }
    }

    /// <summary>
    /// The native two-button confirmation, used for questions such as
    /// "Leave the group?" or "Delete this majlis?".
    /// </summary>
    public sealed class MajlisConfirmSheet : SocialSheet
    {
        private readonly string _title, _body, _confirm, _cancel;
        private readonly Action _yes;

        /// <summary>
        /// All four texts are shown exactly as given, and yes runs only on confirm.
        /// </summary>
        public MajlisConfirmSheet(string title, string body, string confirm, string cancel, Action yes)
        { _title = title; _body = body; _confirm = confirm; _cancel = cancel; _yes = yes; }

        protected override void Build()
        {
            MakeCard(380, 196);
            Title(_title, 18, 20);
            var q = Kk.Text(_body, 13, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            q.Abs(24, 56, 332, 60);
            Card.Add(q);

            var row = KkUi.Row(0, Align.Center);
            row.style.justifyContent = Justify.Center;
            row.Abs(20, 138, 340, 42);
            row.Add(new KkButton(_cancel, () => Close(), ButtonStyle.Secondary, 130, 40, 14, 13, KkFont.BodySemiBold, Cue.PanelClose));
            row.Add(KkUi.Gap(12, 0));
            // The confirm button uses the destructive style and closes the sheet before running
            // the action.
            row.Add(new KkButton(_confirm, () => { Close(); _yes?.Invoke(); }, ButtonStyle.Danger, 150, 40, 14, 13));
            Card.Add(row);
        }
    }
}
