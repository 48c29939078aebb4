/*
 * Static entry points the social screens call to navigate: spectate and join decisions for a
 * friend's room, factories for the social screens, and openers for player-card, report, invite,
 * gift and recharge sheets, all through the app router. Four delegate fields are assigned from
 * outside. While one is null, Watch, Play and Recharge fall back to a toast or a placeholder sheet
 * instead of navigating. Named maps a string to a screen, covering the live screens and many demo
 * screens built from SocialFixture or a fixed-seed table. Names it does not know pass to the hub,
 * emote and majlis2 lookups in turn.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Social.Emotes;
using Fenverel.Social.Hub;
using Fenverel.Table;
using Fenverel.Tournaments;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>
    /// Route callbacks the social screens call. The lobby wires them at startup; unset,
    /// Watch and Play degrade to a polite message rather than open a blank screen.
    /// </summary>
    public static class SocialRoutes
    {
        /// <summary>Friend/invite Join → typed-code entry with find-by-code.</summary>
        public static Action<string> JoinRoomByCode;
        /// <summary>
        /// Receives a room id. Watch calls it only after the privacy and room-id checks pass.
        /// </summary>
        public static Action<string> WatchRoom;
        /// <summary>
        /// Receives a room id. Play calls it only when SeatOfferOf gives Take or Reserve.
        /// </summary>
        public static Action<string> PlayRoom;
        /// <summary>The gift sheet's Recharge goes here when wired.</summary>
        public static Action RechargeGems;

        /// <summary>
        /// Looked up through the app instance on each use rather than cached.
        /// </summary>
        private static Router R => FenverelApp.Instance.Router;

        /// <summary>Watch spectates a PUBLIC live game; private is unreachable by design.</summary>
        public static void Watch(FriendEntry f, Action<string> toast)
        {
            if (f == null) return;
            // Only an explicit false blocks here. A null, meaning the server said nothing, falls
            // through to the room-id check, so a room of unknown privacy can still be watched.
            if (f.RoomPublic == false)
            {
                Feedback.Play(Cue.InvalidInput);
                toast?.Invoke(Fenverel.Core.Loc.Loc.Tr("spectate.err_private"));
                return;
            }
            // A missing room id and an unwired WatchRoom give the same unavailable toast. With a
            // null toast only the sound cue plays.
            if (string.IsNullOrEmpty(f.RoomId) || WatchRoom == null)
            {
                Feedback.Play(Cue.InvalidInput);
                toast?.Invoke(Fenverel.Core.Loc.Loc.Tr("spectate.unavailable"));
                return;
            }
            WatchRoom(f.RoomId);
        }

        /// <summary>Social/browse spectate eligibility: a watchable room not known to be private.</summary>
        public static bool CanWatch(FriendEntry f)
        {
            // Shares Watch's privacy rule, where null counts as watchable, and also requires the
            // Watch action. It does not check RoomId or WatchRoom, so Watch can still refuse a row
            // this accepts.
            return f != null && f.Action == FriendAction.Watch && f.RoomPublic != false;
        }

        /// <summary>The join button's truth — a seat to take right now, a seat
        /// to ask for, or nothing.</summary>
        public enum SeatOffer { None, Take, Reserve }

        /// <summary>None until the server says otherwise (old builds, transient error).</summary>
        public static SeatOffer SeatOfferOf(FriendEntry f)
        {
            // Stricter than CanWatch: RoomPublic must be exactly true. Then the chair count
            // decides. An unknown count gives None and any free chair gives Take. Zero chairs
            // gives Reserve unless the room is quick. A public room with chairs 2 gives Take, and
            // with chairs 0 and RoomQuick false it gives Reserve.
            if (f == null || f.Action != FriendAction.Watch ||
                f.RoomPublic != true || string.IsNullOrEmpty(f.RoomId))
                return SeatOffer.None;
            if (!f.RoomChairsFree.HasValue) return SeatOffer.None;
            if (f.RoomChairsFree.Value > 0) return SeatOffer.Take;
            return f.RoomQuick ? SeatOffer.None : SeatOffer.Reserve;
        }

        /// <summary>Take a free chair (or claim a freed seat) and land
        /// seated. Every refusal is a chip — never a dead tap.</summary>
        public static void Play(FriendEntry f, Action<string> toast)
        {
            if (f == null) return;
            // Take and Reserve lead to the same PlayRoom call. The difference only shapes the
            // caller's button.
            if (SeatOfferOf(f) == SeatOffer.None || PlayRoom == null)
            {
                Feedback.Play(Cue.InvalidInput);
                toast?.Invoke(Fenverel.Core.Loc.Loc.Tr("spectate.unavailable"));
                return;
            }
            PlayRoom(f.RoomId);
        }

        /// <summary>The friends surface opens the social hub on its Friends tab.</summary>
        public static KkScreen Friends() => HubRoutes.Hub(HubTab.Friends);

        /// <summary>The full friends list screen.</summary>
        public static KkScreen FriendsGifts() => new FriendsScreen();

        public static KkScreen Blocked() => new BlockedScreen();
        public static KkScreen Chat() => new ChatScreen();
        public static KkScreen Majalis() => new MajalisScreen();
        public static KkScreen Majlis(string majlisId) => new MajlisRoomScreen(majlisId);

        /// <summary>
        /// A null fixture picks the live constructor, and any other value the fixture one.
        /// </summary>
        internal static KkScreen Majlis(string majlisId, SocialFixture fixture) =>
            fixture == null ? new MajlisRoomScreen(majlisId) : new MajlisRoomScreen(majlisId, fixture);

        public static KkScreen GiftWall(string userId = null, string name = null) =>
            new GiftWallScreen(userId, name);

        /// <summary>A tappable gift-icon shortcut to your own wall.</summary>
        public static VisualElement GiftWallEntry()
        {
            // Each tap pushes a fresh GiftWall screen with a null user and name onto the router
            // stack.
            return new KkIconButton("gift", 20f, () => R.Push(GiftWall()))
            {
                style = { marginLeft = 4f, marginRight = 4f },
            };
        }

        /// <summary>
        /// Passes null as the third argument and returns whatever PlayerCardSheet.Show reports.
        /// </summary>
        public static bool OpenPlayerCard(string userId, Action changed = null) =>
            PlayerCardSheet.Show(R, userId, null, changed);

        public static void OpenReport(string userId, string name, string avatarId,
                                      bool inMajlis = false)
        {
            // inMajlis chooses the report kind: Majlis inside a room, Player otherwise.
            R.Open(new ReportSheet(userId, name, avatarId,
                inMajlis ? ReportSheet.Kind.Majlis : ReportSheet.Kind.Player));
        }

        /// <summary>Invite friends to a room.</summary>
        public static void OpenInviteFriends(string roomId, string titleKey = null,
                                             Func<string, UnityEngine.Awaitable<Res<bool>>> invite = null,
                                             string emptyActionKey = null, Action whenEmpty = null)
        {
            // Every optional argument is handed to the sheet unchanged, including nulls.
            R.Open(new InviteFriendsSheet(roomId, titleKey, invite, emptyActionKey, whenEmpty));
        }

        public static void OpenGiftSheet(List<GiftRecipient> recipients,
                                         int initialTo = 0,
                                         Action<SentGift> sent = null)
        {
            // A null or empty recipient list, or SocialApi being unavailable, opens nothing and
            // gives the caller no feedback.
            if (recipients == null || recipients.Count == 0 || !SocialApi.Available) return;
            // Passes Recharge as the sheet's recharge action, so the gift sheet follows the same
            // path as every other Get more button.
            R.Open(new GiftSheet(recipients, initialTo, null, sent, Recharge));
        }

        /// <summary>One recharge path for every screen that shows "Get more".</summary>
        internal static void Recharge()
        {
            // With RechargeGems unwired, a placeholder sheet keyed by the store label opens
            // instead.
            if (RechargeGems != null) RechargeGems();
            else R.Open(new SoonSheet("home.nav_store"));
        }

        /// <summary>The live friends strip.</summary>
        public static VisualElement FriendsStrip(float width) => new FriendsStripContent(width);

        /// <summary>
        /// Names not matched here go to HubRoutes, then EmoteRoutes, then Majlis2. The first
        /// non-null screen wins, and null means no route. Several names build the same screen:
        /// friends_demo and r1203_friends are identical, and r1203_room_chat and table_room_chat
        /// pass the same state.
        /// </summary>
        public static KkScreen Named(string name) => name switch
        {
            "friends" => Friends(),
            "blocked" => Blocked(),
            "chat" => Chat(),
            "majalis" => Majalis(),
            // Dev/demo: the fixture path.
            "friends_demo" => new FriendsScreen(SocialFixture.Sample()),
            "friends_card_demo" => new FriendsScreen(Sample(fx => fx.OpenCard = new PlayerCard
            {
                UserId = "u-sara", Name = Loc.Tr("players.right"), AvatarId = "sara",
                Level = 18, PublicId = "20771", MatchesPlayed = 520, MatchesWon = 213,
                Relation = Relation.Incoming, Subscriber = true, Title = 3,
            })),
            // The Winter Cup flag on a friend row and on the player card.
            "r1203_friends" => new FriendsScreen(SocialFixture.Sample()),
            "r1203_player_card" => new FriendsScreen(Sample(fx => fx.OpenCard = new PlayerCard
            {
                UserId = "u-sara", Name = Loc.Tr("players.right"), AvatarId = "sara",
                Level = 18, PublicId = "20771", MatchesPlayed = 520, MatchesWon = 213,
                Relation = Relation.Friend, Subscriber = true, Title = 3,
                Champion = true, ChampionOf = FixtureOfficial.WinterCup,
            })),
            "r1203_chat" => new ChatScreen(SocialFixture.Sample()),
            "r1203_room_chat" => TableSocialDev("room_chat"),
            "blocked_demo" => new BlockedScreen(SocialFixture.Sample()),
            "chat_demo" => new ChatScreen(SocialFixture.Sample()),
            "majalis_demo" => new MajalisScreen(SocialFixture.Sample()),
            "majlis_demo" => new MajlisRoomScreen("fixture", SocialFixture.Sample()),
            // A majlis that slid away WHILE open → UNAVAILABLE, not a live room.
            "majlis_demo_removed" => new MajlisRoomScreen("fixture", SocialFixture.Sample())
                .DevRemoveAfter("m2", 1500L),
            // Live mic with two speakers — the evidence screen.
            "majlis_voice_demo" => new MajlisRoomScreen("fixture", SocialFixture.Sample(),
                SpeakActive(new Fenverel.Core.Voice.FixtureVoiceEngine())),
            "voice_probe" => new DevVoiceProbeScreen(),
            // The dock in its states.
            "table_social_bar" => TableSocialDev("bar"),
            "table_social_bubbles" => TableSocialDev("bubbles"),
            "table_social_voice" => TableSocialDev("voice"),
            "table_social_voice_push" => TableSocialDev("voice_push"),
            "table_social_offline" => TableSocialDev("offline"),
            "table_social_chat" => TableSocialDev("chat"),
            "table_social_player" => TableSocialDev("player"),
            "table_social_report" => TableSocialDev("report"),
            "table_social_gifts" => TableSocialDev("gifts"),
            "table_social_menu" => TableSocialDev("menu"),
            "table_emote" => TableSocialDev("emote"),
            "table_emote_sheet" => TableSocialDev("emote_sheet"),
            "table_emote_show" => TableSocialDev("emote_show"),
            "table_gift_show" => TableSocialDev("gift_show"),
            "table_emote_pairs" => TableSocialDev("emote_pairs"),
            "table_room_chat" => TableSocialDev("room_chat"),
            "table_room_chat_blocked" => TableSocialDev("room_chat_blocked"),
            "table_room_chat_unread" => TableSocialDev("room_chat_unread"),
            "table_room_chat_quick" => TableSocialDev("room_chat_quick"),
            "gift_demo" => new MajlisRoomScreen("fixture", Sample(fx => fx.OpenGifts = true)),
            // Each surface on the fixture path.
            _ => HubRoutes.Named(name) ?? EmoteRoutes.Named(name) ?? Majlis2(name),
        };

        /// <summary>
        /// Each call builds a fresh fixture and applies set before it reaches a screen, so one
        /// route's tweak never leaks into another.
        /// </summary>
        private static SocialFixture Sample(Action<SocialFixture> set)
        {
            var fx = SocialFixture.Sample();
            set(fx);
            return fx;
        }

        /// <summary>Driver names, on the fixture path.</summary>
        private static KkScreen Majlis2(string name)
        {
            // Only names with the majlis2_ prefix qualify. Substring(8) strips exactly that
            // prefix, so majlis2_seat_empty becomes seat_empty.
            if (name == null || !name.StartsWith("majlis2_", StringComparison.Ordinal)) return null;
            var fx = SocialFixture.Sample();
            switch (name.Substring(8))
            {
                case "gifts": fx.OpenGifts = true; break;
                case "gifts_vip": fx.OpenSheet = "gifts_vip"; break;
                case "gift_fx_grand": fx.Scene = "fx_grand"; break;
                case "gift_fx_medium": fx.Scene = "fx_medium"; break;
                case "gift_fx_combo": fx.Scene = "fx_combo"; break;
                case "reactions": fx.Scene = "reactions"; break;
                case "entrance": fx.Scene = "entrance"; break;
                // These suffixes open the sheet named by the suffix itself.
                case "queue": case "listeners": case "rankings": case "settings":
                case "seat": case "seat_empty": case "invite":
                    fx.OpenSheet = name.Substring(8); break;
                case "list": return new MajalisScreen(fx);
                case "wall": return new GiftWallScreen(null, null, true);
                case "banner":
                {
                    var ms = new MajalisScreen(fx);
                    var app = FenverelApp.Instance;
                    // GlobalGifts is initialized only when an app instance exists. The sample
                    // banner is scheduled 700 ms later on the list screen's root, so it fires once
                    // that screen is running.
                    if (app != null) GlobalGifts.Init(app.Router, app.Stage);
                    ms.Root.schedule.Execute(() =>
                        GlobalGifts.Show(SocialFixture.SampleGlobalGift())).StartingIn(700);
                    return ms;
                }
                // Adds no setting and falls through to the plain fixture room.
                case "stage": break;
                // Any other majlis2_ suffix returns null, which ends the Named chain.
                default: return null;
            }
            return new MajlisRoomScreen("fixture", fx);
        }

        // Dev artifacts build the LIVE table screen over a deterministic deal
        // — same seed every build; nothing else differs between the captures.
        private static KkScreen TableSocialDev(string state)
        {
            // Fixed at four seats and seed 0, with animated dealing, the turn clock and recording
            // all off, so captures differ only in SocialDev. Only emote_pairs switches the table
            // to pairs mode.
            return new TableScreen(new TableArgs
            {
                Seats = 4, Seed = 0, DealerPick = false, AnimateDeal = false,
                TurnClock = false, Record = false, SocialDev = state,
                Mode = state == "emote_pairs"
                    ? Fenverel.Domain.Pairs.TableMode.Pairs
                    : Fenverel.Domain.Pairs.TableMode.Solo,
            });
        }

        // Dev artifact: a connected fixture engine with two speakers.
        private static Fenverel.Core.Voice.FixtureVoiceEngine SpeakActive(Fenverel.Core.Voice.FixtureVoiceEngine e)
        {
            e.Connect("", "");
            // Called after Connect and marks two fixture users as speaking, so the screen opens
            // with active speakers.
            e.Speak(new[] { "u-nora", "u-fahd" });
            return e;
        }
    }
}
