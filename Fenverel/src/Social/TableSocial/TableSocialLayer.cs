/*
 * Draws the social overlay over a card table's seats: per-seat voice rings and badges, photo tap
 * targets, speech and reaction bubbles, emotes, partner hearts, gift effects, a room-chat badge,
 * and a watcher count with a talking-watchers badge. The constructor reads TableSocialArgs and
 * chooses a voice engine: a fixture engine on the dev path, a live module when a session has a
 * room id, otherwise none. It then builds a TableSocialController that holds the social state and
 * subscribes to socket, cast and controller events. Changed events drive Paint, and a Pump every
 * 100 ms expires bubbles and turns seat taps on or off with the table's input state. Every sheet
 * opens through the single _open slot, and Dispose unhooks each subscription before removing the
 * root.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Core.Voice;
using Fenverel.Domain;
using Fenverel.Online;
using Fenverel.Shell.Data;
using Fenverel.Social.Emotes;
using Fenverel.Social.RoomChat;
using Fenverel.Store;
using Fenverel.Table;
using Fenverel.Tournaments;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.TableSocial
{
    /// Voice, chat, bubbles, emotes and gifts over the table's seats.
    /// Presentation only — never drives a state machine.
    public sealed class TableSocialLayer : ITableSocial
    {
        /// <summary>
        /// The constructor is private, so callers only ever see the ITableSocial interface.
        /// </summary>
        public static ITableSocial Create(TableSocialArgs args) { return new TableSocialLayer(args); }

        /// <summary>
        /// Size of each seat's tap box. SeatW is also used as a 100% length when setting the
        /// bubble's transform origin.
        /// </summary>
        const float SeatW = 100f, SeatH = 92f;

        readonly TableController _c;
        readonly TableHud _hud;
        readonly IOnlineTable _online;
        readonly OnlineMatchSession _session;
        /// <summary>
        /// Both ids are null when the online table is not an OnlineMatchSession, and every
        /// session-only path below checks for that.
        /// </summary>
        readonly string _matchId, _roomId;
        readonly TableSocialController _s;
        readonly VisualElement _root;
        /// <summary>
        /// One top-left origin per seat, shifted down by StageZones. The photo centre is found by
        /// adding SeatCast.PhotoCentre.
        /// </summary>
        readonly Vector2[] _origins;
        /// <summary>
        /// A slot is null where no tap target was built, which is seat 0 for a seated player.
        /// </summary>
        readonly VisualElement[] _hits;
        readonly SeatVoiceMarks _marks;
        readonly TableRoomVoice _voice;
        readonly VisualElement[] _bubbles;
        /// <summary>
        /// Serial of the bubble last drawn on each seat. Zero means nothing is drawn, and
        /// PaintBubble skips any seat whose serial has not changed.
        /// </summary>
        readonly int[] _bubbleSerial;
        readonly GiftFx _fx;
        readonly TableRoomChat _chat;
        readonly bool _dev;
        readonly bool _spectator;
        readonly bool _waiter;
        /// <summary>
        /// Stays null when there is no room id, and PaintEyes and PaintTalking then do nothing.
        /// </summary>
        VisualElement _eyes;
        Label _eyesCount;
        /// <summary>
        /// The sheet this layer opened last. Its Closed handler clears the slot only if it still
        /// holds that sheet.
        /// </summary>
        Sheet _open;
        bool _disposed;
        /// <summary>
        /// Incremented for every incoming said message and handed to TableSay.Said, so each parsed
        /// bubble gets a fresh serial.
        /// </summary>
        int _serial;
        VisualElement _talk;
        Label _talkNames;

        /// <summary>
        /// Starts true to match the Position picking the tap boxes are built with. Pump writes
        /// picking only when this flips.
        /// </summary>
        bool _interactive = true;
        /// <summary>
        /// Empty means the talking badge is hidden. Any other value is the last names-and-count
        /// pair drawn, so repeats are skipped.
        /// </summary>
        string _talkKey = "";

        /// <summary>
        /// Setup order matters. The flags come from the session first, then the engine and the
        /// controller, then the visuals, which need seat origins and the controller. Event
        /// subscriptions and the first Paint come last.
        /// </summary>
        TableSocialLayer(TableSocialArgs args)
        {
            _c = args.Controller;
            _hud = args.Hud;
            _online = args.Online;
            // The as-cast yields null for a non-session table, so _spectator and _waiter are false
            // and both ids are null.
            _session = args.Online as OnlineMatchSession;
            _matchId = _session != null ? _session.MatchId : null;
            _roomId = _session != null ? _session.RoomId : null;
            _spectator = _session != null && _session.Spectator;
            // A waiter is always a spectator; the && makes _waiter false for anyone seated.
            _waiter = _spectator && _session.Waiter;
            // Any non-empty DevState turns on the fixture path. The value itself picks the scene
            // in Dev.
            _dev = !string.IsNullOrEmpty(args.DevState);
            var seats = _c.SeatCount;
            // The shared array is copied before the loop shifts each y, so the table's own seat
            // layout is left as it was.
            _origins = (Vector2[])SeatCast.Origins(seats).Clone();
            // One thing lower so the voice mark can ride with the photo.
            for (var i = 0; i < _origins.Length; i++)
                _origins[i].y += StageZones.Shift(_origins[i].y + SeatCast.PhotoCentre.y);

            // The dev path never reaches the authenticated shell, so it keeps
            // its offline engine. A live caller with no room stays offline too.
            IVoiceEngine engine = null;
            // The dev "offline" state gets no engine at all, so the voice sheet it opens has no
            // voice to show.
            if (_dev && args.DevState != "offline") engine = DevEngine(seats);
            else if (_session != null && !string.IsNullOrEmpty(_roomId)) engine = VoiceModule.Create();

            // Dev seats come from fixtures and live seats come from the session. OnSay is wired
            // only for seated players and waiting watchers, so other watchers send nothing.
            // SeatZeroIsOther is set for spectators because seat 0 is then someone else.
            _s = new TableSocialController(_dev ? DevPeople(seats) : People(), engine)
            {
                Speak = TableQuickSpeech.Say,
                Notice = Notice,
                Subscriber = Subscribed,
                OnSay = _session != null && (!_spectator || _waiter) ? Send : null,
                SeatZeroIsOther = _spectator,
            };
            _s.MicDenied += MicDenied;
            // TableRoomVoice gets the same spectator and waiter flags, so watcher voice follows
            // the same rules as chat.
            _voice = new TableRoomVoice(_s, _roomId, _spectator, _waiter, _dev, Notice);
            _voice.SpectatorsChanged += PaintEyes;
            _root = Kk.Fill(Kk.Box("table-social"));
            // Covers the table, sits under the header.
            var above = args.Hud?.PanelLayer;
            // Inserting at the header panel's index puts _root just before it among the root's
            // children, so the header draws on top. With no header under the same parent, the
            // overlay is appended last.
            if (above != null && above.parent == args.Root) args.Root.Insert(args.Root.IndexOf(above), _root);
            else args.Root.Add(_root);

            _marks = new SeatVoiceMarks(seats);
            _bubbles = new VisualElement[seats];
            _bubbleSerial = new int[seats];
            _hits = new VisualElement[seats];
            // Every seat gets a ring and a badge. The ring is added before the tap box and the
            // badge after it, so the badge draws above the tap target.
            for (var seat = 0; seat < seats; seat++)
            {
                var origin = _origins[seat];
                _marks.AddRing(_root, seat, origin);
                // A seated player's own seat 0 takes no tap; a spectator can tap every seat, seat
                // 0 included.
                if (seat > 0 || _spectator)
                {
                    var hit = Kk.Box("seat-tap-" + seat);
                    Kk.Abs(hit, origin.x, origin.y, SeatW, SeatH);
                    hit.pickingMode = PickingMode.Position;
                    // A C# for-loop variable is shared by every iteration, so the closure needs
                    // this per-iteration copy. Without it every tap would open seat == seats.
                    var taken = seat;
                    Kk.Tap(hit, () => OpenPlayer(taken));
                    // Only the round photo takes the tap.
                    KkPress.SetShape(hit, new Rect(SeatCast.PhotoCentre - new Vector2(34f, 34f), new Vector2(68f, 68f)), 34f);
                    _root.Add(hit);
                    _hits[seat] = hit;
                }
                _marks.AddBadge(_root, seat, origin);
            }
            _fx = new GiftFx(_root) { ShowCombos = false };
            // Watchers gain the lane, the panel and the voice rail below.
            _chat = new TableRoomChat(_s, _root, _origins, _dev ? null : _roomId,
                new Vector2(44, 102), () => _open is RoomChatSheet, 0f);
            // Between the player's square and the top rail, clear of both.
            _chat.Badge.style.left = 118;
            _chat.Badge.style.top = 2;
            _root.Add(_chat.Badge);
            // Subscribed only after every visual exists, because Paint touches the marks, bubbles
            // and origins.
            _s.Changed += Paint;

            // Said and gift traffic and cast changes only matter to a live session; Dispose
            // removes them under the same test.
            if (_session != null)
            {
                GameSocket.SaidReceived += OnSaid;
                GameSocket.TableGiftReceived += OnTableGift;
                _online.CastChanged += OnCast;
            }
            BuildEyes();
            // The dev engine is not joined through the room voice because DevEngine has already
            // connected it.
            if (engine != null && !_dev) _voice.Join(engine);
            // The schedule belongs to _root, so it stops with the root once it is removed from the
            // hierarchy in Dispose.
            _root.schedule.Execute(Pump).Every(100);
            Paint();
            // Runs after the first Paint, so the fixtures start from an already drawn table.
            if (_dev) Dev(args.DevState);
        }

        /// <summary>
        /// Starts with one SeatCast profile per seat, then overwrites seats held by human session
        /// players. Nulls, bots, empty user ids and seats outside 0..seats-1 are skipped. A missing
        /// name or an unknown avatar falls back to that seat's profile.
        /// </summary>
        List<SocialPerson> People()
        {
            var seats = _c.SeatCount;
            var profiles = SeatCast.Seats(seats);
            var people = new List<SocialPerson>(seats);
            for (var i = 0; i < seats; i++)
                people.Add(new SocialPerson { Name = profiles[i].DisplayName, AvatarId = profiles[i].Avatar });
            if (_session == null) return people;
            // Live humans replace the stand-in profiles on their seats.
            foreach (var s in _session.Seats)
            {
                if (s == null || s.IsBot || string.IsNullOrEmpty(s.UserId)) continue;
                if (s.Seat < 0 || s.Seat >= seats) continue;
                people[s.Seat] = new SocialPerson
                {
                    UserId = s.UserId,
                    Name = string.IsNullOrEmpty(s.Name) ? profiles[s.Seat].DisplayName : s.Name,
                    AvatarId = AvatarCatalog.IsKnown(s.AvatarId) ? s.AvatarId : profiles[s.Seat].Avatar,
                };
            }
            return people;
        }

        /// <summary>
        /// Only a room has watchers, so without a room id neither badge is built. Kick and
        /// room-deleted events are hooked here, and only for spectators, since only a watcher is
        /// sent away by them.
        /// </summary>
        void BuildEyes()
        {
            if (string.IsNullOrEmpty(_roomId)) return;
            // Under the header, clear of both corners.
            _eyes = Kk.Solid(KkColors.GlassDark, 11, KkColors.GlassStroke);
            _eyes.name = "spectators-chip";
            _eyes.style.position = Position.Absolute;
            _eyes.style.left = 44;
            _eyes.style.top = 52;
            _eyes.style.height = 22;
            _eyes.style.flexDirection = FlexDirection.Row;
            _eyes.style.alignItems = Align.Center;
            _eyes.style.paddingLeft = 8;
            _eyes.style.paddingRight = 9;
            _eyes.Add(KkUi.Icon("eye", 13));
            _eyes.Add(KkUi.Gap(4, 0));
            _eyesCount = Kk.Text("0", 11, KkFont.BodySemiBold, KkColors.TextPrimary, TextAnchor.MiddleLeft, false);
            // Kept left-to-right so a count such as n/Max reads in the same order under
            // right-to-left layouts.
            _eyesCount.languageDirection = LanguageDirection.LTR;
            _eyes.Add(_eyesCount);
            _root.Add(_eyes);

            if (_spectator)
            {
                GameSocket.SpectatorKickedReceived += OnSpectatorKicked;
                GameSocket.RoomDeleted += OnRoomDeleted;
            }

            // A second badge under the eye one, naming the watchers who are talking.
            _talk = Kk.Solid(KkColors.GlassDark, 10, KkColors.VoiceSpeaking, 1.5f);
            _talk.name = "spectators-talking";
            // Ignores picking so the badge never blocks taps on what lies beneath it.
            _talk.pickingMode = PickingMode.Ignore;
            _talk.style.position = Position.Absolute;
            _talk.style.left = 44;
            _talk.style.top = 78;
            _talk.style.height = 20;
            _talk.style.flexDirection = FlexDirection.Row;
            _talk.style.alignItems = Align.Center;
            _talk.style.paddingLeft = 6;
            _talk.style.paddingRight = 8;
            var mic = Kk.Solid(KkColors.VoiceSpeaking, 4);
            mic.style.width = 8;
            mic.style.height = 8;
            mic.style.flexShrink = 0;
            _talk.Add(mic);
            _talk.Add(KkUi.Gap(5, 0));
            _talk.Add(KkUi.Icon("mic", 11));
            _talk.Add(KkUi.Gap(4, 0));
            _talkNames = Kk.Text("", 10, KkFont.Body, KkColors.TextPrimary, Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft, false);
            _talkNames.style.width = 104;
            // No taller than its neighbour, even on a fallback glyph.
            _talkNames.style.height = 16;
            _talkNames.style.flexShrink = 0;
            Kk.Fit(_talkNames, 6.5f);
            _talk.Add(_talkNames);
            Kk.Show(_talk, false);
            _root.Add(_talk);

            // First paint, so the chip shows the current count without waiting for a
            // SpectatorsChanged event.
            PaintEyes();
        }

        /// <summary>
        /// The count is zero unless RoomSpectators tracks this room. A spectator sees
        /// n/RoomSpectators.Max and a player sees only n. The chip pops only when its text changes,
        /// and for players it stays hidden while no one watches.
        /// </summary>
        void PaintEyes()
        {
            if (_disposed || _eyes == null) return;
            var n = RoomSpectators.Tracks(_roomId) ? RoomSpectators.Count : 0;
            var text = _spectator ? n + "/" + RoomSpectators.Max : n.ToString();
            if (_eyesCount.text != text)
            {
                _eyesCount.text = text;
                KkMotion.Pop(_eyes, 0f, .85f, .14f);
            }
            Kk.Show(_eyes, _spectator || n > 0);
        }

        // Two names at most; past that, the rest as a count.
        void PaintTalking()
        {
            if (_talk == null) return;
            string names = null;
            var n = 0;
            if (RoomSpectators.Tracks(_roomId) && _s.VoiceLive)
                foreach (var w in RoomSpectators.List)
                {
                    if (w == null || !_s.WatcherSpeaking(w.UserId)) continue;
                    // A muted watcher speaks to nobody, so they are no crowd.
                    if (!RoomSpectators.IsMe(w.UserId) && _s.MutedWatchers.Contains(w.UserId)) continue;
                    // You are listed as yourself when you are the one talking.
                    var name = RoomSpectators.IsMe(w.UserId) ? Loc.Tr("spectate.you") : SocialUi.PlayerName(w.Name);
                    if (n < 2) names = n == 0 ? name : $"{names}{(Loc.IsRtl ? "، " : ", ")}{name}";
                    n++;
                }
            // The key holds both the names and the count, so the badge repaints when a third or
            // fourth speaker joins, even though the first two names stay the same.
            var key = n == 0 ? "" : $"{names}|{n}";
            if (key == _talkKey) return;
            // Read before _talkKey is overwritten, so the pop plays only when the badge goes from
            // hidden to shown.
            var wasOn = _talkKey.Length > 0;
            _talkKey = key;
            Kk.Show(_talk, n > 0);
            // The eye chip's border takes the speaking colour while any watcher talks and goes
            // back to the glass stroke when none do.
            if (_eyes != null) Kk.Border(_eyes, n > 0 ? KkColors.VoiceSpeaking : KkColors.GlassStroke, n > 0 ? 1.5f : 1f);
            if (n == 0) return;
            _talkNames.text = n > 2 ? $"{names} +{n - 2}" : names;
            // The beat's width to fit AR, and no more.
            Kk.FitWidth(_talkNames, 104);
            if (!wasOn) KkMotion.Pop(_talk, 0f, .85f, .14f);
        }

        /// <summary>
        /// Events for other rooms are ignored, as are events arriving after Dispose.
        /// </summary>
        void OnSpectatorKicked(string roomId)
        {
            if (!_disposed && roomId == _roomId) LeaveSpectating("spectate.kicked_toast");
        }

        void OnRoomDeleted(string roomId)
        {
            if (!_disposed && roomId == _roomId) LeaveSpectating("spectate.room_gone_toast");
        }

        /// <summary>
        /// Navigates first, then shows the toast on whichever screen is now on top. With only one
        /// screen on the stack, the stack is reset to Home instead of being popped.
        /// </summary>
        void LeaveSpectating(string toast)
        {
            Feedback.Play(Cue.UiBack);
            // Closes with the screen, so this lands on whoever opened them.
            var router = FenverelApp.Instance.Router;
            if (router.Depth > 1) router.Pop();
            else router.Reset(AppRoutes.Home());
            var top = router.Top;
            if (top != null) KkToast.Show(top.Root, Loc.Tr(toast), 330);
        }

        /// <summary>
        /// Rebuilds the whole roster from the session whenever the cast changes, so seats that gain
        /// or lose a human are repainted.
        /// </summary>
        void OnCast() { if (!_disposed) _s.SetPeople(People()); }

        static bool Subscribed() { var m = SubscriptionService.Mine; return m != null && m.Active; }

        /// <summary>
        /// Sends one say through the socket and maps known refusal keys to notices. Unknown keys
        /// produce no notice. Because this is async void there is no task to observe a failure, so
        /// exceptions are caught and logged here.
        /// </summary>
        async void Send(string kind, string id)
        {
            try
            {
                var ack = await GameSocket.Say(TableSay.Say(_matchId, kind, id));
                // Checked after the await because the layer may have been torn down while the ack
                // was in flight.
                if (_disposed || ack.Ok) return;
                if (Vip.IsVipError(ack.Key)) Notice("social.pack_locked");
                // A host blocked chatting, not a dead socket.
                else if (ack.Key == "ROOM_CHAT_BLOCKED") Notice("host.chat_blocked_toast");
                else if (ack.Key == "EMOTE_NOT_OWNED") Notice("emotes.not_owned");
                else if (ack.Key == "EMOTE_TOO_FAST") Notice("emotes.too_fast");
            }
            catch (Exception e) { Debug.LogWarning($"[TableSay] {e.Message}"); }
        }

        // Players hear players and watchers hear watchers.
        void OnSaid(Dictionary<string, object> raw)
        {
            if (_disposed) return;
            // A message missing the flag counts as from a player, so watchers drop it.
            if (JsonRead.Bool(raw, "spectator", false) != _spectator) return;
            // The serial moves on even when the message is then rejected, so serials stay unique
            // without being contiguous.
            var said = TableSay.Said(raw, ++_serial);
            if (!said.HasValue || said.Value.Item1 != _matchId) return;
            // Item2 is the seat and Item3 the bubble. Only messages for this match get through.
            _s.Heard(said.Value.Item2, said.Value.Item3, Time.realtimeSinceStartup);
        }

        /// <summary>
        /// True only while the game is in the act or draw phase and nothing else holds the screen:
        /// no deal, pause, dealer pick, ledger, guide or open HUD floor. Seat taps and the Show
        /// sheets depend on it.
        /// </summary>
        bool Interactive
        {
            get
            {
                var s = _c.Game;
                return !_c.Dealing && (s.Phase == TurnPhase.Act || s.Phase == TurnPhase.Draw)
                       && !_c.Paused && !_c.DealerPick && !_c.LedgerOpen && _c.Guide == null
                       && (_hud == null || !_hud.FloorOpen);
            }
        }

        /// <summary>
        /// Runs every 100 ms. It expires old bubbles on real time and touches tap picking only when
        /// the interactive state has changed since the last tick.
        /// </summary>
        void Pump()
        {
            if (_disposed) return;
            _s.Expire(Time.realtimeSinceStartup);
            var now = Interactive;
            if (now == _interactive) return;
            _interactive = now;
            foreach (var h in _hits) if (h != null) h.pickingMode = now ? PickingMode.Position : PickingMode.Ignore;
        }

        /// <summary>
        /// For a seated player, seat 0 shows the local bubble from Mine; for a spectator, every
        /// seat, seat 0 included, comes from Others. Each seat's result goes to PaintBubble, which
        /// skips seats whose serial has not moved.
        /// </summary>
        void Paint()
        {
            if (_disposed) return;
            PaintTalking();
            _marks.Paint(_s);
            for (var i = 0; i < _origins.Length; i++)
            {
                SeatBubble b;
                if (i == 0 && !_spectator) b = _s.Mine;
                else b = _s.Others.TryGetValue(i, out var o) ? o : null;
                PaintBubble(i, b);
            }
        }

        /// <summary>
        /// Replaces a seat's bubble only when its serial changes. The old element stops its
        /// motions, fades out over 0.14 s and is removed when the fade ends. A null bubble just
        /// clears the seat.
        /// </summary>
        void PaintBubble(int seat, SeatBubble b)
        {
            var serial = b == null ? 0 : b.Serial;
            if (serial == _bubbleSerial[seat]) return;
            _bubbleSerial[seat] = serial;
            var old = _bubbles[seat];
            _bubbles[seat] = null;
            if (old != null)
            {
                KkMotion.StopAll(old);
                KkMotion.Opacity(old, old.resolvedStyle.opacity, 0f, .14f, 0f, Ease.OutCubic)
                        .OnComplete(old, e => e.RemoveFromHierarchy());
            }
            if (b == null) return;

            // An emote rides alongside a text cast, so never count it as one.
            if (b.Emote != null) PlayEmote(seat, b.Emote);

            var o = _origins[seat];
            // Beside the photo, not over it, and grown away from the screen
            // edge so neither seat's reaction is cut off.
            var left = o.x + 70f + BubbleRoom <= 844f;
            var fx = Bubble(b, tailLeft: left);
            fx.style.position = Position.Absolute;
            fx.style.top = o.y - 24;
            if (left) fx.style.left = o.x + 70f;
            else fx.style.right = 844f - (o.x + 30);
            _root.Add(fx);
            _bubbles[seat] = fx;

            // Out of the avatar, with a little spring, so three reactions in one
            // round read as three things that happened and not one that stuck.
            fx.style.transformOrigin = new TransformOrigin(left ? 0f : Length.Percent(SeatW), Length.Percent(SeatW));
            KkMotion.Opacity(fx, 0f, 1f, .14f, 0f, Ease.OutCubic);
            KkMotion.Translate(fx, new Vector2(0, 6), Vector2.zero, .14f, 0f, Ease.OutCubic);
            KkMotion.ScaleTo(fx, .9f, 1f, .26f, 0f, Ease.OutBack);
        }

        /// <summary>
        /// Builds the white bubble. The corner under the photo side gets a radius of 4 to suggest a
        /// tail. Content is the message label, else the emote's translated label, else the reaction
        /// icon, so a bubble with neither message nor emote must carry a Reaction.
        /// </summary>
        static VisualElement Bubble(SeatBubble b, bool tailLeft = true)
        {
            var root = Kk.Box("bubble");
            root.style.backgroundColor = Color.white;
            root.style.borderTopLeftRadius = 14;
            root.style.borderTopRightRadius = 14;
            root.style.borderBottomRightRadius = tailLeft ? 14 : 4;
            root.style.borderBottomLeftRadius = tailLeft ? 4 : 14;
            root.style.paddingLeft = 12;
            root.style.paddingRight = 12;
            root.style.paddingTop = 6;
            root.style.paddingBottom = 7;
            root.style.flexDirection = FlexDirection.Row;
            root.style.alignItems = Align.Center;
            if (b.Message != null)
                root.Add(Kk.Text(b.Message.Label, 13, KkFont.Body, KkColors.TextInverse, TextAnchor.MiddleCenter));
            else if (b.Emote != null)
                root.Add(Kk.Text(Loc.Tr(b.Emote.LabelKey), 13, KkFont.Body, KkColors.TextInverse, TextAnchor.MiddleCenter));
            else
                root.Add(KkUi.Icon(Reactions.Art(b.Reaction.Value), 22));
            return root;
        }

        // Emotes play at one spot over the table. A second one from the same
        // seat replaces the first.
        const float EmoteSize = 112f;
        // Room a bubble needs right of the photo before it opens to the left.
        const float BubbleRoom = 170f;
        /// <summary>
        /// Every seat's emote plays at this one fixed point, centred by subtracting half of
        /// EmoteSize.
        /// </summary>
        static readonly Vector2 EmoteCentre = new(510f, 168f);
        /// <summary>
        /// Created on the first emote, with one slot per seat.
        /// </summary>
        EmoteBubble[] _emotes;

        /// <summary>
        /// Stops any emote still playing for this seat, then adds and plays the new one. The
        /// Finished handler clears the slot only if it still holds this emote, so an emote that was
        /// replaced cannot clear its successor. Pairs emotes also send a heart when the table has a
        /// team layout covering the seat.
        /// </summary>
        void PlayEmote(int seat, EmoteDef def)
        {
            if (_disposed) return;
            _emotes ??= new EmoteBubble[_origins.Length];
            if (_emotes[seat] != null) _emotes[seat].Stop();
            var at = EmoteCentre;
            var v = new EmoteBubble(def, EmoteSize, EmoteStore.ShowMotion, KkColors.Gold300)
            {
                style =
                {
                    left = at.x - EmoteSize / 2f,
                    top = at.y - EmoteSize / 2f,
                },
            };
            _root.Add(v);
            _emotes[seat] = v;
            v.Finished += () => { if (_emotes != null && _emotes[seat] == v) _emotes[seat] = null; };
            v.Play();
            // A pairs emote also sends a heart to the sender's partner.
            if (def.Game == EmoteGame.Pairs && _c.Teams != null && seat < _c.Teams.SeatCount)
                PartnerHeart(seat, _c.Teams.PartnerOf(seat));
        }

        // A heart that travels from the sender's photo to the partner's.
        void PartnerHeart(int from, int to)
        {
            if (to < 0 || to >= _origins.Length || to == from) return;
            var a = _origins[from] + SeatCast.PhotoCentre;
            var z = _origins[to] + SeatCast.PhotoCentre;
            var heart = KkUi.Icon("gfx_heart", 34);
            heart.style.unityBackgroundImageTintColor = KkColors.Hex(0xFF5A72, 1);
            heart.pickingMode = PickingMode.Ignore;
            heart.style.position = Position.Absolute;
            heart.style.left = a.x - 17;
            heart.style.top = a.y - 17;
            _root.Add(heart);
            KkMotion.Opacity(heart, 0f, 1f, .14f, .5f, Ease.OutCubic);
            KkMotion.Translate(heart, Vector2.zero, z - a, .9f, .5f, Ease.InOutCubic)
                    .OnComplete(heart, h =>
                    {
                        KkMotion.ScaleTo(h, 1f, 1.8f, .3f, 0f, Ease.OutBack);
                        KkMotion.Opacity(h, 1f, 0f, .3f, 0f, Ease.OutCubic).OnComplete(h, x => x.RemoveFromHierarchy());
                    });
        }

        /// <summary>
        /// Closes the open sheet first so the toast or upsell is not hidden under it.
        /// </summary>
        void Notice(string key)
        {
            if (_disposed) return;
            CloseOpen();
            // A locked pack goes to the upsell instead of a toast.
            if (key == "social.pack_locked") { Vip.Upsell(Router, "voice_packs"); return; }
            KkToast.Show(_root, Loc.Tr(key), 60);
        }

        // The deny text alone is a dead end; Settings is where it is turned on,
        // and the system dialog would not come back after the first refusal.
        void MicDenied(string key)
        {
            if (_disposed) return;
            CloseOpen();
            KkToast.Show(_root, Loc.Tr(key), 60, Loc.Tr("social.voice_open_settings"), AppPermissions.OpenSettings);
        }

        /// <summary>
        /// Used wherever an action has no live account or service behind it.
        /// </summary>
        void Unavailable() { Feedback.Play(Cue.UiBack); Notice("social.demo_toast"); }

        static Router Router { get { return FenverelApp.Instance.Router; } }

        /// <summary>
        /// Passed to the player card and voice sheet so they can check whether they may keep
        /// acting.
        /// </summary>
        bool Alive()
        {
            return !_disposed && Interactive;
        }

        /// <summary>
        /// Refuses with a back cue unless the table takes input; ShowAlways skips that check.
        /// Either way the previous sheet closes first.
        /// </summary>
        void Show(Sheet sheet)
        {
            if (_disposed) return;
            // Only while the table takes input; a new sheet replaces the open one.
            if (!Interactive) { Feedback.Play(Cue.UiBack); return; }
            CloseOpen();
            _open = sheet;
            // The identity test keeps a late Closed from an older sheet from clearing a newer one.
            sheet.Closed += () => { if (_open == sheet) _open = null; };
            Router.Open(sheet);
        }

        /// <summary>
        /// Clears the slot before closing, so the sheet's own Closed handler sees it is no longer
        /// current.
        /// </summary>
        void CloseOpen()
        {
            var s = _open;
            _open = null;
            if (s != null) s.Close(immediate: true);
        }

        /// <summary>
        /// Opens room chat when it is available, with a way back to quick lines for anyone who may
        /// use them. Without room chat it falls back to quick lines, and a plain watcher gets
        /// nothing.
        /// </summary>
        public void OpenChat()
        {
            if (_disposed) return;
            // A watcher has no quick lines to return to, unless waiting for a seat.
            var quick = _spectator && !_waiter ? null : (Action)OpenQuick;
            if (_chat.Available) ShowAlways(new RoomChatSheet(_chat.RoomId, quick));
            else if (quick != null) OpenQuick();
        }

        /// <summary>
        /// The sheet gets callbacks for saying a line, reacting and, when available, moving to room
        /// chat. The emote tray is left out for plain watchers, and the emote set depends on
        /// whether the table has teams. Say, react and emote each close the sheet before acting.
        /// </summary>
        public void OpenQuick()
        {
            ShowAlways(new TableQuickChatSheet(_s, () => !_disposed,
                m => { CloseOpen(); _s.Say(m, Time.realtimeSinceStartup); },
                r => { CloseOpen(); _s.React(r, Time.realtimeSinceStartup); },
                _chat.Available ? () => ShowAlways(new RoomChatSheet(_chat.RoomId, OpenQuick)) : (Action)null,
                // Watchers get no emote tray, unless they are waiting for a seat.
                _spectator && !_waiter ? null : (Action<EmoteDef>)(e => { CloseOpen(); _s.PlayEmote(e, Time.realtimeSinceStartup); }),
                // Team tables get the pairs emotes.
                _c.Teams != null ? EmoteGame.Pairs : EmoteGame.Fenverel,
                EmoteRoutes.OpenEditor));
        }

        void ShowAlways(Sheet sheet)
        {
            if (_disposed) return;
            CloseOpen();
            _open = sheet;
            sheet.Closed += () => { if (_open == sheet) _open = null; };
            Router.Open(sheet);
        }

        public void OpenVoice()
        {
            Show(new TableVoiceSheet(_s, Alive));
        }

        /// <summary>
        /// The lower bound is 1 for a seated player, so their own seat never opens a card; it is 0
        /// for a spectator. Mute closes the card after toggling.
        /// </summary>
        public void OpenPlayer(int seat)
        {
            if (seat < (_spectator ? 0 : 1) || seat >= _s.People.Count) return;
            Show(new TablePlayerCard(_s, Alive, seat, OpenGifts, seat2 =>
            {
                _s.ToggleMute(seat2);
                CloseOpen();
            }, Block, OpenReport, load: !_dev));
        }

        // A bot has no account to report, so it gets the demo notice instead.
        // A dev fixture still opens the sheet.
        public void OpenReport(int seat)
        {
            var p = _s.PersonAt(seat);
            if (!p.IsRemote && !_dev) { CloseOpen(); Unavailable(); return; }
            Show(new ReportSheet(p.UserId, p.Name, p.AvatarId, ReportSheet.Kind.Table, null,
                fixture: _dev || !p.IsRemote));
        }

        // Not a filing: you are deciding you do not want to see this person
        // After it, their words no longer reach this table.
        async void Block(int seat)
        {
            var p = _s.PersonAt(seat);
            if (!p.IsRemote || !SocialApi.Available) { CloseOpen(); Unavailable(); return; }
            try
            {
                var ok = await SocialApi.Block(p.UserId);
                if (_disposed) return;
                if (ok.Ok) Feedback.Play(Cue.Confirm);
                Notice(ok.Ok ? "social.blocked_done" : "social.unreachable");
            }
            catch (Exception e) { Debug.LogWarning($"[TableBlock] {e.Message}"); }
        }

        /// <summary>
        /// When the tapped seat is a live remote player, the list keeps only remote recipients. If
        /// nothing remains, the demo notice shows. A tapped seat missing from the list gives
        /// FindIndex -1, which Mathf.Max turns into 0, the first recipient. Sent gifts play locally
        /// from seat 0's photo.
        /// </summary>
        void OpenGifts(int seat)
        {
            // Flags only ever hide things.
            if (!RemoteContent.Flag("tableGifts", true)) return;
            // A live gift can only reach live players, so the roster narrows
            // to them; a dev room or a bot keeps everyone.
            var live = _s.PersonAt(seat).IsRemote && SocialApi.Available && !_dev;
            var all = _s.Recipients();
            var rs = new List<GiftRecipient>();
            foreach (var r in all) if (!live || r.Person.IsRemote) rs.Add(r);
            if (rs.Count == 0) { Unavailable(); return; }
            var preferred = Mathf.Max(0, rs.FindIndex(r => r.Slot == seat));
            // No send/receive toggle sits on this sheet.
            Show(new GiftSheet(rs, preferred, null, g => { if (!_disposed) _fx.Play(g, ProfileStore.DisplayName, AvatarCentre(0), AvatarCentre); },
                SocialRoutes.Recharge, !live) { MatchId = live ? _matchId : null });
        }

        // Gifts sent at this table, played from the sender to each recipient.
        void OnTableGift(Dictionary<string, object> m)
        {
            if (_disposed || m == null || JsonRead.Str(m, "matchId") != _matchId) return;
            var from = JsonRead.Int(m, "fromSeat", -1);
            if (from < 0 || from >= _origins.Length) return;
            var gift = GiftCatalog.Current.Resolve(
                JsonRead.Str(m, "giftId"), JsonRead.Str(m, "tier"));
            var snd = _s.PersonAt(from);
            var show = new GiftShow { Gift = gift, Quantity = Mathf.Max(1, JsonRead.Int(m, "quantity")), Origin = AvatarCentre(from), Sender = snd };
            // Fixed backend order; the wallet debit happened once server-side.
            var list = JsonRead.List(m, "toSeats");
            if (list != null) foreach (var o in list)
            {
                // JSON numbers can arrive as long, int or double, so each is accepted. Anything
                // else becomes -1 and is skipped by the range check.
                var s = o is long l ? (int)l : o is int i ? i : o is double d ? (int)d : -1;
                if (s >= 0 && s < _origins.Length)
                {
                    show.Targets.Add(AvatarCentre(s));
                    show.RecipientNames.Add(SocialUi.PlayerName(s == 0 && !_spectator
                        ? ProfileStore.DisplayName : _s.PersonAt(s).Name));
                }
            }
            _fx.Play(show);
        }

        /// <summary>
        /// Any seat outside the origins array falls back to the fixed point rather than throwing.
        /// </summary>
        Vector2 AvatarCentre(int seat)
        {
            return seat < 0 || seat >= _origins.Length
                ? new Vector2(422, 195) // phone centre fallback
                : _origins[seat] + SeatCast.PhotoCentre;
        }

        /// <summary>
        /// Guarded, so a second call does nothing. The kick and room-deleted handlers are removed
        /// without a test because removing a handler that was never added has no effect in C#. The
        /// open sheet closes first, while the controller it uses is still alive.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            CloseOpen();
            _s.Changed -= Paint;
            _chat.Dispose();
            _voice.SpectatorsChanged -= PaintEyes;
            _voice.Dispose();
            if (_session != null)
            {
                GameSocket.SaidReceived -= OnSaid;
                GameSocket.TableGiftReceived -= OnTableGift;
                _online.CastChanged -= OnCast;
            }
            GameSocket.SpectatorKickedReceived -= OnSpectatorKicked;
            GameSocket.RoomDeleted -= OnRoomDeleted;
            _s.Dispose();
            _fx.Dispose();
            // Everything here is foreground motion, and none of it is allowed
            // to survive the teardown.
            KkMotion.StopTree(_root);
            _root.RemoveFromHierarchy();
        }

        /// <summary>
        /// Puts the chat on a fixed dev room and seeds it with five lines from seats 0, 1 and 2,
        /// timed a few minutes back. The state sets the blocked flag or three unread lines, and the
        /// badge is repainted to show them. The unread state shows a line on seat 1, the quick
        /// state opens quick chat, and every other state opens room chat.
        /// </summary>
        void DevRoomChat(string state)
        {
            _chat.UseDevRoom("dev-room");
            var start = DateTime.Now.AddMinutes(-6);
            var people = _s.People;
            // Seat 0 is written as the local user. Line ids come from the minute offset, seat 2 is
            // marked VIP, and every seat but 0 gets the champion flag when ChampionDev.Champions
            // is set.
            RoomChatLine L(int seat, string text, int min) { return new RoomChatLine
            {
                Id = "dev-" + min, RoomId = "dev-room",
                UserId = seat == 0 ? "me" : people[seat].UserId,
                Name = people[seat].Name, AvatarId = people[seat].AvatarId,
                Text = text, CreatedAt = start.AddMinutes(min), Vip = seat == 2,
                Champion = ChampionDev.Champions && seat != 0,
            }; }
            var fx = new List<RoomChatLine>
            {
                // Arabic samples for the screenshot walk; keys only here.
                L(1, "", 0),
                L(0, "", 1),
                L(2, "", 2),
                L(1, "", 4),
                L(0, "", 5),
            };
            RoomChatStore.DevFixture("dev-room", fx,
                blocked: state == "room_chat_blocked",
                unread: state == "room_chat_unread" ? 3 : 0);
            _chat.Badge.Paint();
            switch (state)
            {
                case "room_chat_unread":
                    _chat.ShowLine(1, "يا جماعة لا تطوّلون، دوري بعدك");
                    break;
                case "room_chat_quick":
                    _root.schedule.Execute(OpenQuick).StartingIn(300);
                    break;
                default:
                    _root.schedule.Execute(OpenChat).StartingIn(300);
                    break;
            }
        }

        // Players and watchers talking in one room, for the screenshot pass.
        void DevSpectatorChat()
        {
            _chat.UseDevRoom("dev-room");
            var start = DateTime.Now.AddMinutes(-4);
            RoomChatLine L(string userId, string name, string avatar, string text, int min)
                => new() { Id = "dev-s" + min, RoomId = "dev-room", UserId = userId, Name = name,
                    AvatarId = avatar, Text = text, CreatedAt = start.AddMinutes(min) };
            var people = _s.People;
            RoomChatStore.DevFixture("dev-room", new List<RoomChatLine>
            {
                L(people[1].UserId, people[1].Name, people[1].AvatarId, "حيّاكم الله يا مشاهدين", 0),
                L("dev-sara", Loc.Tr("rooms.people.reem"), "reem", "الله يحييك، بالتوفيق للجميع 👏", 1),
                L(people[2].UserId, people[2].Name, people[2].AvatarId, "شكرًا، ادعوا لنا 😄", 2),
                L("me", ProfileStore.DisplayName, ProfileStore.AvatarId, "نزول قوي يا فيصل!", 3),
            });
            _chat.Badge.Paint();
            _root.schedule.Execute(OpenChat).StartingIn(300);
        }

        /// <summary>
        /// Seat 0 gets no user id and seats 1 and up get "dev-" plus their number, which matches
        /// the fixture voice peers.
        /// </summary>
        static List<SocialPerson> DevPeople(int seats)
        {
            var all = SeatCast.Seats(seats);
            var people = new List<SocialPerson>(seats);
            for (var i = 0; i < seats; i++)
                people.Add(new SocialPerson { UserId = i == 0 ? null : "dev-" + i, Name = all[i].DisplayName, AvatarId = all[i].Avatar });
            return people;
        }

        /// <summary>
        /// Adds peers "dev-1" up to the last seat and connects straight away, since the dev path
        /// never joins through the room voice.
        /// </summary>
        static IVoiceEngine DevEngine(int seats)
        {
            var e = new FixtureVoiceEngine();
            for (var i = 1; i < seats; i++) e.FixturePeers.Add("dev-" + i);
            e.Connect("", "");
            return e;
        }

        // Fixtures for the screenshot pass.
        void Dev(string state)
        {
            var t0 = Time.realtimeSinceStartup;
            var fe = _s.Engine as FixtureVoiceEngine;
            switch (state)
            {
                case "bubbles":
                    _s.Say(QuickMessage.All[6], t0 + 600f);
                    _s.Heard(1, new SeatBubble(QuickMessage.All[0], null, 901), t0 + 600f);
                    _s.Heard(2, new SeatBubble(null, Reaction.Trophy, 902), t0 + 600f);
                    _s.ToggleMute(3);
                    fe?.Speak(new[] { "dev-1" });
                    break;
                case "voice":
                    // Mutes the last seat in the roster.
                    _s.ToggleMute(_s.People.Count - 1);
                    fe?.Speak(new[] { "dev-2" });
                    _root.schedule.Execute(OpenVoice).StartingIn(300);
                    break;
                case "voice_push":
                    _s.SetMicMode(MicMode.PushToTalk);
                    _root.schedule.Execute(OpenVoice).StartingIn(300);
                    break;
                case "offline":
                    // A screen with no network has no way to speak.
                    _root.schedule.Execute(OpenVoice).StartingIn(300);
                    break;
                case "chat":
                    _root.schedule.Execute(OpenChat).StartingIn(300);
                    break;
                case "room_chat":
                case "room_chat_blocked":
                case "room_chat_unread":
                case "room_chat_quick":
                    DevRoomChat(state);
                    break;
                case "spectator_talk":
                    // Two watchers talking, then a watcher's chat line.
                    fe?.Speak(new[] { "dev-sara", "dev-2" });
                    _root.schedule.Execute(() => _chat.ShowWatcherLine(
                        Loc.Tr("rooms.people.reem"), "بالتوفيق للجميع، لعب حلو 👏")).StartingIn(5000);
                    break;
                case "spectator_voice":
                    fe?.Speak(new[] { "dev-sara" });
                    _root.schedule.Execute(() => ShowAlways(new TableVoiceSheet(_s, () => !_disposed))).StartingIn(5000);
                    break;
                case "spectator_chat":
                    DevSpectatorChat();
                    break;
                case "player":
                    _root.schedule.Execute(() => OpenPlayer(1)).StartingIn(300);
                    break;
                case "report":
                    _root.schedule.Execute(() => OpenReport(1)).StartingIn(300);
                    break;
                case "menu":
                    // The pause menu, with the report row shown.
                    TableReportPicker.DevOpen = true;
                    // Pauses through the controller so the pause menu itself opens with the report
                    // row enabled.
                    _root.schedule.Execute(() => { _c.Pause(); }).StartingIn(300);
                    break;
                case "gifts":
                    _root.schedule.Execute(() => OpenGifts(1)).StartingIn(300);
                    break;
                case "emote":
                    // Your own emote, then two from other seats.
                    EmoteRoutes.Fixture(true);
                    _root.schedule.Execute(() => _s.PlayEmote(EmoteDef.ById("g_salam"), Time.realtimeSinceStartup)).StartingIn(200);
                    _root.schedule.Execute(() => _s.Heard(1, new SeatBubble(null, null, 911, EmoteDef.ById("g_salam_r")), Time.realtimeSinceStartup)).StartingIn(500);
                    _root.schedule.Execute(() => _s.Heard(2, new SeatBubble(null, null, 912, EmoteDef.ById("k_pros")), Time.realtimeSinceStartup)).StartingIn(800);
                    break;
                case "emote_show":
                    EmoteRoutes.Fixture(true);
                    // Emotes one after another, from different seats.
                    var plan = new[]
                    {
                        (t: .3f, seat: 0, id: "g_salam"), (t: 2.8f, seat: 1, id: "g_salam_r"),
                        (t: 5.4f, seat: 2, id: "k_qum"), (t: 7.9f, seat: 3, id: "k_draw"),
                        (t: 10.5f, seat: 0, id: "g_welcome"),
                    };
                    // Checked every 16 ms. Each tick fires every entry whose offset has passed, so
                    // a slow frame catches up in order. Seat 0 plays as the local emote and other
                    // seats arrive as heard bubbles. Serials start at 932 for the second entry,
                    // because next is already incremented.
                    var start = Time.time; var next = 0;
                    _root.schedule.Execute(() =>
                    {
                        while (!_disposed && next < plan.Length && Time.time - start >= plan[next].t)
                        {
                            var (_, who, id) = plan[next++];
                            var def = EmoteDef.ById(id);
                            if (who == 0) _s.PlayEmote(def, Time.realtimeSinceStartup);
                            else _s.Heard(who, new SeatBubble(null, null, 930 + next, def), Time.realtimeSinceStartup);
                        }
                    }).Every(16);
                    break;
                case "gift_show":
                    // Gifts between seats, one after another.
                    var gplan = new[] { (t: .3f, from: 2, to: 0, id: "rose", qty: 5, rarity: "small"), (t: 2.6f, from: 1, to: 3, id: "coffee", qty: 1, rarity: "small"), (t: 4.8f, from: 3, to: 0, id: "vip_golden_falcon", qty: 1, rarity: "grand") };
                    // Replays gifts through the same handler as socket messages, with numbers
                    // passed as long, the type the parser accepts first.
                    var gstart = Time.time; var gnext = 0;
                    _root.schedule.Execute(() =>
                    {
                        while (!_disposed && gnext < gplan.Length && Time.time - gstart >= gplan[gnext].t)
                        {
                            var (_, from, to, id, qty, rarity) = gplan[gnext++];
                            OnTableGift(new Dictionary<string, object>
                            {
                                { "fromSeat", (long)from }, { "toSeats", new List<object> { (long)to } },
                                { "giftId", id }, { "quantity", (long)qty }, { "tier", rarity },
                            });
                        }
                    }).Every(16);
                    break;
                case "emote_sheet":
                    EmoteRoutes.Fixture(true);
                    _root.schedule.Execute(OpenQuick).StartingIn(300);
                    break;
                case "emote_pairs":
                    EmoteRoutes.Fixture(true);
                    _root.schedule.Execute(() => _s.PlayEmote(EmoteDef.ById("k_who"), Time.realtimeSinceStartup)).StartingIn(200);
                    break;
            }
        }
    }
}
