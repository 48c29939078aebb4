/*
 * Supplies the hub's shared visual language (palette, outlined cards, count badges, tappable
 * pills, presence dots, status and time labels, empty-state blocks) plus a sheet for inviting one
 * friend to play. The sheet shows a row for the player's current room when one is known, and a row
 * for creating a private room. It repaints whenever _room or _busy changes, so its buttons follow
 * the in-flight state. Both invite paths stop on _busy, report success at once in fixture mode,
 * and either go through Done or close the sheet and open the new room's waiting screen.
 */
namespace Fenverel.Social.Hub {
   using System; using System.Globalization; using Fenverel.Core.Audio; using Fenverel.Core.Loc; using Fenverel.Core.UI;
   using Fenverel.Social;
   using UnityEngine; using UnityEngine.UIElements;

   /// <summary>Colourful Hub language.</summary>
   public static class HubLook {
      /// <summary>
      /// Shared palette. Emerald and Online also tint the invite sheet's primary option, and Mint
      /// colours that option's subtitle.
      /// </summary>
      public static readonly Color Emerald = KkColors.Hex(0x2A9C78);
      public static readonly Color EmeraldDeep = KkColors.Hex(0x0E3B32);
      public static readonly Color Mint = KkColors.Hex(0x9DF5CF);
      public static readonly Color Online = KkColors.Hex(0x4BE3A6);

      /// <summary>
      /// Rounded card with an Online outline at 45% alpha; the angle defaults to 70.
      /// </summary>
      public static KkBox Card(float radius, float angle = 70)
         => new KkBox(KkColors.Hex(0x2B8F70), EmeraldDeep, radius, angle)
            .Stroke(KkColors.WithAlpha(Online, .45f), 1.2f);

      /// <summary>
      /// Counts above 99 read "99+", and the font is 60% of size. A radius of size/2 makes the
      /// badge round at its minimum width, so the default 18 gives a radius of 9. The label is
      /// still built for zero, with count &gt; 0 handed to Kk.Show. onCoral switches to a white
      /// fill with dark coral text.
      /// </summary>
      public static Label Badge(int count, float size = 18, bool onCoral = false) {
         var label = Kk.Text(count > 99 ? "99+" : count.ToString(), size * 0.6f, KkFont.Number, KkColors.TextPrimary, TextAnchor.MiddleCenter);
         // Forces left-to-right so the digits and "99+" keep their order inside right-to-left
         // layouts.
         label.languageDirection = LanguageDirection.LTR;
         label.style.minWidth = size; label.style.height = size; label.style.paddingLeft = 4; label.style.paddingRight = 4;
         label.style.backgroundColor = onCoral ? Color.white : KkColors.Coral;
         if (onCoral) label.style.color = KkColors.CoralDark;
         Kk.Radius(label, size / 2);
         Kk.Border(label, KkColors.BgDeep, 1.5f);
         label.style.flexShrink = 0;
         Kk.Show(label, count > 0);
         return label;
      }

      /// <summary>
      /// Filled pills use the coral style. Others use a dark glass fill with the given border, or
      /// the default stroke when none is given. A radius of height/2 rounds both ends fully.
      /// Children are laid out as badge, then label, then icon.
      /// </summary>
      public static VisualElement Pill(string label, string icon, Action onTap, bool filled = false,
                                       int count = 0, float height = 30, float fontSize = 12,
                                       Color? border = null) {
         var pill = filled ? KkUi.Coral(height / 2)
                           : Kk.Solid(KkColors.GlassDark, height / 2, border ?? KkColors.GlassStroke);
         KkUi.FigmaRow(pill);
         pill.style.alignItems = Align.Center;
         pill.style.justifyContent = Justify.Center;
         pill.style.height = height;
         pill.style.flexShrink = 0;
         pill.style.paddingLeft = 10; pill.style.paddingRight = 10;
         // A filled pill draws its badge in the onCoral style, so the badge stays visible against
         // the coral. A count of zero adds neither the badge nor its gap.
         if (count > 0) { pill.Add(Badge(count, 16f, filled)); pill.Add(KkUi.Gap(5)); }
         var text = Kk.Text(label, fontSize, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter);
         Kk.Fit(text, 7);
         pill.Add(text);
         if (icon != null) { pill.Add(KkUi.Gap(5)); pill.Add(KkUi.Icon(icon, 14)); }
         // A null onTap leaves the pill with no tap handler.
         if (onTap != null) Kk.Tap(pill, onTap);
         return pill;
      }

      public static VisualElement Dot(float size = 8) {
         var dot = Kk.Solid(Online, size / 2);
         dot.style.width = size; dot.style.height = size; dot.style.flexShrink = 0;
         return dot;
      }

      /// <summary>
      /// For an online friend, FriendPlaying's row key wins first. An InRoom friend shows a
      /// seats-free line only when RoomSeatsFree has a value above zero; a null or zero value falls
      /// back to the plain in-room text. Anyone else online gets the generic online text.
      /// </summary>
      public static string Status(FriendEntry f) {
         if (f.Online) {
            string key = FriendPlaying.RowKey(f);
            if (key != null) return Loc.Tr(key);
            return f.Presence == Presence.InRoom
                ? (f.RoomSeatsFree is > 0 ? Loc.Tr(FriendPlaying.InRoomKey(f.Game, true), f.RoomSeatsFree.Value)
                                          : Loc.Tr(FriendPlaying.InRoomKey(f.Game, false)))
                : Loc.Tr("friends_hub.status.online");
         }
         // An offline friend shows the last-seen line measured against now, or the long-absence
         // text when that line is null.
         return f.LastSeenLine(DateTime.Now) ?? Loc.Tr("friends_hub.status.long");
      }

      /// <summary>
      /// A timestamp from today shows 24-hour time and one from yesterday shows the localised word.
      /// Anything else, including future dates, shows day/month without padding, so 3 March becomes
      /// "3/3". The invariant culture keeps this format the same in every locale.
      /// </summary>
      public static string When(DateTime at) {
         var today = DateTime.Now.Date;
         if (at.Date == today) return at.ToString("HH:mm", CultureInfo.InvariantCulture);
         if (at.Date == today.AddDays(-1)) return Loc.Tr("friends_hub.dm.yesterday");
         return at.ToString("d/M", CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Centred empty state: a 60×60 disc (radius 30) holding the icon, a title as wide as the
      /// block, and a wrapping body capped at 420 wide.
      /// </summary>
      public static VisualElement Empty(string icon, string title, string body, string cta, Action onCta, float width) {
         var col = KkUi.Column(Align.Center);
         col.style.alignItems = Align.Center; col.style.width = width;
         var disc = Kk.Solid(KkColors.WithAlpha(Emerald, .18f), 30, KkColors.WithAlpha(Online, .40f), 1.2f);
         disc.style.width = 60; disc.style.height = 60; disc.style.alignItems = Align.Center; disc.style.justifyContent = Justify.Center;
         disc.Add(KkUi.Icon(icon, 28));
         disc.name = "disc";
         col.Add(disc);
         col.Add(KkUi.Gap(0, 10));
         var headline = Kk.Text(title, 18, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter);
         headline.style.width = width;
         headline.style.height = 26;
         Kk.Fit(headline, 10);
         col.Add(headline);
         var sub = Kk.Text(body, 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
         sub.style.width = Mathf.Min(width, 420);
         col.Add(sub);
         // The call-to-action button appears only when both its text and its handler are given.
         if (cta != null && onCta != null) {
            col.Add(KkUi.Gap(0, 14));
            col.Add(new KkButton(cta, onCta, ButtonStyle.Primary, 170, 40, 14, 14));
         }
         return col;
      }
   }

   /// <summary>Single-select room invitation picker.</summary>
   public sealed class InvitePlaySheet : SocialSheet {
      /// <summary>
      /// _room is the room offered in the first row, and Refresh can replace it. _busy blocks
      /// repeated taps while a request is in flight and disables the option buttons on repaint.
      /// </summary>
      readonly string _friendId, _name, _avatar;
      readonly bool _fixture;
      HubRoom _room;
      bool _busy;
      VisualElement _body;
      /// <summary>
      /// Card width. The title bar and both option rows are 420 wide and start at x 20, which
      /// leaves 20 on each side.
      /// </summary>
      const float W = 460;

      public InvitePlaySheet(string friendId, string name, string avatarId, HubRoom fixtureRoom = null,
                             bool fixture = false) {
         _friendId = friendId; _name = name; _avatar = avatarId; _fixture = fixture;
         // A fixture sheet uses only the room passed in. A live sheet starts from the cached
         // summary's room, which may be null, and Build then fetches a fresh one.
         _room = fixture ? fixtureRoom : (FriendsLive.Summary != null ? FriendsLive.Summary.Room : null);
      }

      protected override void Build() {
         // The card is 286 tall: a 68-high header area above a 218-high body that Paint rebuilds.
         MakeCard(W, 286);
         var top = KkUi.Row(align: Align.Center);
         Kk.Abs(top, 20, 16, 420, 44);
         top.style.justifyContent = Justify.Center;
         var title = Kk.Text(T("friends_hub.invite.title", SocialUi.PlayerName(_name)), 20, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter);
         title.style.maxWidth = 350;
         Kk.Fit(title, 11);
         top.Add(title);
         top.Add(KkUi.Gap(10));
         top.Add(SocialUi.Avatar(_avatar, 40));
         Card.Add(top);

         _body = Kk.Box("body");
         Kk.Abs(_body, 0, 68, W, 218);
         Card.Add(_body);
         // Painting first with the known room shows the sheet at once; the refresh then repaints
         // when its reply arrives.
         Paint();
         if (!_fixture && SocialApi.Available) Refresh();
      }

      /// <summary>
      /// Results that arrive after the sheet has closed are dropped, and a failed reply keeps the
      /// current room. A successful reply with no room removes the room row.
      /// </summary>
      async void Refresh() {
         try {
            var r = await HubApi.Summary();
            if (!Open || !r.Ok) return;
            _room = r.Value.Room; Paint();
         } catch (Exception e) { Debug.LogWarning("[Invite] " + e.Message); }
      }

      /// <summary>
      /// Rebuilds the whole body. With a room, its row sits at y 0, the new-room row at 78 and the
      /// close button at 158. Without a room, the new-room row moves to 0 and becomes primary, and
      /// close sits at 80.
      /// </summary>
      void Paint() {
         _body.Clear();
         float y = 0;
         if (_room != null) {
            string sub;
            bool enabled = true;
            // The match check comes first, so a room in a match stays invitable even when it has
            // no free seats. Only a full room that is not in a match disables sending.
            if (_room.InMatch) sub = T("friends_hub.invite.room_match");
            else if (_room.SeatsFree <= 0) { sub = T("friends_hub.invite.room_full"); enabled = false; }
            else sub = T("friends_hub.invite.room_sub", Loc.Number(_room.SeatsFree));
            _body.Add(Option(y, "cards", T("friends_hub.invite.room", _room.Name), sub, T("friends_hub.invite.send"),
               enabled: enabled, primary: true, tap: () => InviteInto(_room.Id)));
            y += 78;
         }
         // The subtitle's 4 matches the Seats value that CreateAndInvite requests.
         _body.Add(Option(y, "plus", T("friends_hub.invite.new"), T("friends_hub.invite.new_sub", 4),
            T("friends_hub.invite.create_send"), enabled: true, primary: _room == null, tap: CreateAndInvite));
         y += 78;
         var close = new KkButton(T("friends_hub.invite.close"), () => Close(), ButtonStyle.Ghost, 120, 34, 12, 13, KkFont.Body, Cue.UiBack);
         Kk.Abs(close, 170, y + 2, 120, 34);
         _body.Add(close);
      }

      /// <summary>
      /// Builds one 420×68 row at the given y: the action button, then a right-aligned title and
      /// subtitle, then the icon disc. A primary row gets the emerald tint and the Online border.
      /// </summary>
      VisualElement Option(float y, string icon, string title, string sub, string action, bool enabled, bool primary,
                           Action tap) {
         var row = Kk.Solid(primary ? KkColors.WithAlpha(HubLook.Emerald, .16f) : KkColors.GlassFill,
            16, primary ? KkColors.WithAlpha(HubLook.Online, .45f) : KkColors.GlassStroke);
         Kk.Abs(row, 20, y, 420, 68);
         KkUi.FigmaRow(row);
         row.style.alignItems = Align.Center;
         row.style.paddingLeft = 10; row.style.paddingRight = 12;
         var button = new KkButton(action, tap, primary ? ButtonStyle.Primary : ButtonStyle.Secondary, 126, 40, 14, 13, cue: Cue.UiTap);
         // Buttons are rebuilt on every Paint, so setting _busy and then repainting is what
         // disables them during a request.
         button.Enabled = enabled && !_busy; row.Add(button);
         row.Add(KkUi.Gap(10));
         var text = KkUi.Column(Align.FlexEnd);
         text.style.flexGrow = 1;
         text.style.flexShrink = 1;
         var name = Kk.Text(title, 14, KkFont.BodySemiBold, null, TextAnchor.MiddleRight);
         name.style.height = 21;
         Kk.Fit(name, 9);
         text.Add(name);
         var detail = Kk.Text(sub, 11, KkFont.Body, primary ? HubLook.Mint : KkColors.TextSecondary, TextAnchor.MiddleRight);
         detail.style.height = 17;
         Kk.Fit(detail, 7);
         text.Add(detail);
         row.Add(text);
         row.Add(KkUi.Gap(10));
         row.Add(KkUi.Disc(38, primary, child: KkUi.Icon(icon, 18)));
         return row;
      }

      /// <summary>
      /// Invites the friend into an existing room. In fixture mode it reports success without any
      /// network call.
      /// </summary>
      async void InviteInto(string roomId) {
         if (_busy) return;
         if (_fixture) { Done(true); return; }
         _busy = true; Paint();
         try {
            var r = await SocialApi.Invite(_friendId, roomId);
            if (!Open) return;
            _busy = false;
            // An invite that was already sent gets its own message; every other failure uses the
            // generic one.
            Done(r.Ok, r.Ok ? null : r.Key == "INVITE_ALREADY_SENT" ? "friends_hub.invite.already" : "friends_hub.invite.failed");
         } catch (Exception e) { _busy = false; Debug.LogWarning("[Invite] " + e.Message); }
      }

      /// <summary>Creates a private room and invites the friend into it.</summary>
      async void CreateAndInvite() {
         // Swaps the body for a "creating" status and creates a free, private, four-seat room
         // named from the player's display name. It then invites the friend into that room.
         if (_busy) return;
         if (_fixture) { Done(true); return; }
         _busy = true;
         _body.Clear();
         var status = SocialUi.Status(T("friends_hub.invite.creating"), 420, h: 60);
         Kk.Abs(status, 20, 70, 420, 60);
         _body.Add(status);
         try {
            string name = T("friends_hub.invite.room_name", Fenverel.Shell.Data.ProfileStore.DisplayName ?? "");
            // Names longer than 24 characters are cut to their first 24.
            if (name.Length > 24) name = name[..24];
            var (room, error) = await Fenverel.Rooms.RoomsService.Create(new Fenverel.Rooms.RoomDraft {
               Name = name,
               Privacy = Fenverel.Rooms.RoomPrivacy.Private,
               Seats = 4,
               Fee = 0,
            });
            if (!Open) return;
            // When no room comes back and LiveSeatPost.Silent accepts the error, the sheet closes
            // without a toast. Any other missing room, or a room that is not remote, brings the
            // options back and shows a failure toast.
            if (room == null && Fenverel.Online.LiveSeatPost.Silent(error)) {
               _busy = false; Close(); return;
            }
            if (room == null || !room.IsRemote) {
               _busy = false; Paint();
               Feedback.Play(Cue.InvalidInput); Toast(T("friends_hub.invite.create_failed")); return;
            }
            var r = await SocialApi.Invite(_friendId, room.Id);
            if (!Open) return;
            _busy = false;
            // Router is captured before Close and used after it. The waiting screen is pushed even
            // when the invite fails; only the sound and the toast text differ.
            var router = Router; Close();
            FriendsLive.Refresh(true);
            router.Push(Fenverel.Rooms.RoomsRoutes.Waiting(room));
            Feedback.Play(r.Ok ? Cue.Coins : Cue.InvalidInput);
            if (router.Top != null) KkToast.Show(router.Top.Root, r.Ok
                ? T("friends_hub.invite.sent", SocialUi.PlayerName(_name)) : T("friends_hub.invite.failed"), 330);
         } catch (Exception e) { _busy = false; Debug.LogWarning("[Invite] create: " + e.Message); if (Open) Paint(); }
      }

      /// <summary>
      /// On failure, plays the error cue, shows the given message key or the generic one, and
      /// repaints so the buttons come back. On success, closes the sheet and shows the sent toast
      /// on whichever page is then on top, if any.
      /// </summary>
      void Done(bool ok, string errorKey = null) {
         if (!ok) { Feedback.Play(Cue.InvalidInput); Toast(T(errorKey ?? "friends_hub.invite.failed")); Paint(); return; }
         var router = Router; Close();
         Feedback.Play(Cue.Coins);
         if (router.Top != null) KkToast.Show(router.Top.Root, T("friends_hub.invite.sent", SocialUi.PlayerName(_name)), 330);
      }
   }
}
