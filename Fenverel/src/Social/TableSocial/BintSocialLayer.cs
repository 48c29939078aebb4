/*
 * Draws the social overlay of a card table, with per-seat speech bubbles, emotes, voice marks and
 * room chat lines, and opens the quick-chat, room-chat and voice sheets. The constructor works out
 * each seat's photo position, picks a live or fixture voice engine, builds the
 * TableSocialController that owns bubble and voice state, and inserts the voice-mark and chat-line
 * layers under the panels before it adds its own root. The controller's Changed event drives
 * Paint, while socket Said messages and cast changes feed new data back into the controller. Only
 * one sheet is open at a time, tracked in _open. Every handler checks _disposed because scheduled
 * callbacks and awaited acks can arrive after Dispose has unhooked and removed everything.
 * BintVoice supplies the seat origins and people lists that both the layer and its tests of dev
 * states use.
 */
using System.Collections.Generic;
using System;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Core.Voice;
using Fenverel.Online;
using Fenverel.Shell.Data;
using Fenverel.Social.Emotes;
using Fenverel.Social.RoomChat;
using Fenverel.Store;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.TableSocial
{
	public sealed partial class BintSocialLayer : IBintSocial
	{
		const float EmoteSize = 112f;

		readonly BintSocialArgs _a;
		readonly BintOnlineSession _session;
		readonly bool _spectator;
		readonly bool _devVoice;
		readonly TableSocialController _s;
		readonly TableRoomVoice _voice;
		readonly VisualElement _root;
		readonly VisualElement _marksRoot;
		readonly SeatVoiceMarks _marks;
		readonly VisualElement _micButton;
		readonly TableRoomChat _chat;
		readonly VisualElement _chatButton;
		readonly VisualElement _linesRoot;
		/// <summary>
		/// Photo anchor for each relative seat, already shifted by StageZones; its length is the
		/// seat count, and Paint loops over it.
		/// </summary>
		readonly Vector2[] _photos;
		readonly VisualElement[] _bubbles;
		/// <summary>
		/// Last painted bubble serial for each seat, where 0 means no bubble; PaintSeat compares
		/// against it to skip redraws.
		/// </summary>
		readonly int[] _serials;
		readonly EmoteBubble[] _emotes;
		/// <summary>
		/// The single sheet currently shown, set by Show and cleared by CloseOpen or by that
		/// sheet's own Closed event.
		/// </summary>
		Sheet _open;
		bool _disposed;
		/// <summary>
		/// Counts incoming Said messages and is passed to TableSay.Said; it increases even for
		/// messages that are later rejected.
		/// </summary>
		int _serial;

		public static IBintSocial Create(BintSocialArgs args) { return new BintSocialLayer(args); }

		BintSocialLayer(BintSocialArgs args)
		{
			_a = args;
			_session = args.Online as BintOnlineSession;
			_spectator = args.Spectator;
			var chatDev = BintChat.IsDevChat(args.DevState);
			// Dev chat states also use the fixture voice setup, so chat previews get people with
			// fixture user ids.
			_devVoice = BintVoice.IsDevVoice(args.DevState) || chatDev;

			var seats = args.Seats;
			_photos = new Vector2[seats];
			for (var rel = 0; rel < seats; rel++)
			{
				_photos[rel] = BintLayout.Photo(seats, rel);
				_photos[rel].y += StageZones.Shift(_photos[rel].y);
			}
			_bubbles = new VisualElement[seats];
			_serials = new int[seats];
			_emotes = new EmoteBubble[seats];

			var roomId = _session?.RoomId;
			var hasChat = chatDev || BintChat.HasChat(_session != null, roomId);
			// "voice_blocked" installs a room fixture where the local user's mic is blocked; any
			// other dev voice state clears dev room rights left by an earlier preview.
			if (args.DevState == "voice_blocked") DevBlocked();
			else if (_devVoice && RoomRights.Dev) RoomRights.Clear(null);
			// A null engine means no voice: no seat marks and no mic button are built, and Join is
			// never called.
			var engine = _devVoice ? (IVoiceEngine)DevEngine(seats) : TableRoomVoice.EngineFor(_session != null, roomId);
			// In dev mode the people receive ids "dev-1", "dev-2", and so on, matching the peers
			// DevEngine registers, so fixture speech lights the right seats.
			_s = new TableSocialController(_devVoice ? BintVoice.DevPeople(People()) : People(), engine)
			{
				Speak = TableQuickSpeech.Say,
				Notice = Notice,
				Subscriber = () => Vip.Active,
				OnSay = string.IsNullOrEmpty(args.MatchId) ? null : new Action<string, string>(Send),
				SeatZeroIsOther = _spectator,
			};
			_s.MicDenied += MicDenied;
			_voice = new TableRoomVoice(_s, roomId, _spectator, false, _devVoice, Notice);
			if (engine != null)
			{
				// The marks layer ignores picking so that taps fall through to the table beneath
				// it.
				_marksRoot = Kk.Box("bint-voice-marks").Fill(); _marksRoot.pickingMode = PickingMode.Ignore;
				InsertUnderPanels(args, _marksRoot);
				_marks = new SeatVoiceMarks(seats); _marks.AddAll(_marksRoot, BintVoice.SeatOrigins(seats));
				// The mic button needs a host bar and the remote "tableMic" flag, which counts as
				// on when it is absent.
				if (args.AddBarButton != null && RemoteContent.Flag("tableMic", true))
				{
					_micButton = H.Plate(new KkIconButton("mic", 20f, OpenVoice, 44f, 16f, Cue.UiTap));
					_micButton.name = "table-voice";
					args.AddBarButton(_micButton);
				}
			}

			if (hasChat)
			{
				_linesRoot = Kk.Box("bint-chat-lines").Fill(); _linesRoot.pickingMode = PickingMode.Ignore;
				InsertUnderPanels(args, _linesRoot);
				// In dev chat the room id is null until DevChat calls UseDevRoom; the last
				// delegate tells the chat whether the room chat sheet is open.
				_chat = new TableRoomChat(_s, _linesRoot, BintVoice.SeatOrigins(seats), chatDev ? null : roomId,
					BintChat.WatcherAt, () => _open is RoomChatSheet, BintChat.WatcherWidth(seats));
				if (args.AddBarButton != null)
				{
					_chatButton = H.Plate(new KkIconButton("chat", 20f, OpenChat, 44f, 16f, Cue.UiTap));
					_chatButton.name = "table-chat";
					_chat.Badge.style.left = 30f; _chat.Badge.style.top = -5f; // corner of the new plate instead of the seat card's
					_chatButton.Add(_chat.Badge);
					args.AddBarButton(_chatButton);
				}
			}

			// This root is appended after the inserted layers, so bubbles and the chat button draw
			// above the panels while marks and chat lines stay beneath them.
			_root = Kk.Box("bint-social").Fill();
			args.Root.Add(_root);

			var button = H.Plate(new KkIconButton("chat", 22f, OpenPanel, 48f, 16f, Cue.UiTap));
			button.name = "bint-social";
			var rect = BintLayout.ChatButton;
			button.Abs(rect.x, rect.y, rect.width, rect.height);
			StageZones.Pin(button, rect.center.y);
			_root.Add(button);
			// Spectators get no quick-chat button on the table; they reach room chat only through
			// the bar button.
			if (args.Spectator) button.Show(false);

			_s.Changed += Paint;
			if (!string.IsNullOrEmpty(args.MatchId)) GameSocket.SaidReceived += OnSaid;
			if (_session != null) _session.CastChanged += OnCast;
			// Expiry is ticked every 100 ms on the root's scheduler; the lambda checks _disposed
			// again because the schedule can still fire after Dispose.
			_root.schedule.Execute(() => { if (!_disposed) _s.Expire(Time.realtimeSinceStartup); }).Every(100);
			// The fixture engine is already connected in DevEngine, so only a live engine is
			// joined here.
			if (engine != null && !_devVoice) _voice.Join(engine);

			Paint();
			if (!string.IsNullOrEmpty(args.DevState)) Dev(args.DevState);
		}

		static void InsertUnderPanels(BintSocialArgs args, VisualElement layer)
		{
			var panels = args.Panels;
			// Inserting at the panels' index puts the layer directly below them; if the panels are
			// missing or sit under another parent, the layer goes on top instead.
			if (panels != null && panels.parent == args.Root) args.Root.Insert(args.Root.IndexOf(panels), layer);
			else args.Root.Add(layer);
		}

		List<SocialPerson> People()
		{
			// Both the cast callback and the session are optional, so seats can carry names
			// without user ids and the reverse.
			return BintVoice.People(_a.Seats, _a.RelOf, _a.Cast != null ? _a.Cast() : null,
				_session != null ? _session.Players : null);
		}

		void OnCast()
		{
			if (_disposed) return;
			// The people rebuild is deferred to the scheduler and is dropped if the layer is
			// disposed before it runs.
			_root.schedule.Execute(() => { if (!_disposed) _s.SetPeople(People()); });
		}

		void OpenPanel()
		{
			if (_disposed) return;
			CloseOpen();
			// Each pick closes the sheet first and then acts at the current real time; the
			// room-chat entry is offered only while the chat is available.
			var sheet = new TableQuickChatSheet(_s, () => !_disposed, m =>
			{
				CloseOpen();
				_s.Say(m, Time.realtimeSinceStartup);
			}, r =>
			{
				CloseOpen();
				_s.React(r, Time.realtimeSinceStartup);
			}, _chat != null && _chat.Available ? OpenRoomChat : (Action)null, e =>
			{
				CloseOpen();
				_s.PlayEmote(e, Time.realtimeSinceStartup);
			}, EmoteGame.Bint, EmoteRoutes.OpenEditor);
			Show(sheet);
		}

		public void OpenChat()
		{
			if (_disposed || _chat == null || !_chat.Available) return;
			CloseOpen();
			// A spectator's room chat sheet gets no back action to the quick panel, which
			// spectators never see.
			Show(new RoomChatSheet(_chat.RoomId, _spectator ? (Action)null : OpenPanel));
		}

		void OpenRoomChat()
		{
			if (_disposed || _chat == null || !_chat.Available) return;
			CloseOpen();
			Show(new RoomChatSheet(_chat.RoomId, OpenPanel));
		}

		public void OpenVoice()
		{
			if (_disposed) return;
			CloseOpen();
			Show(new TableVoiceSheet(_s, () => !_disposed));
		}

		void Show(Sheet sheet)
		{
			_open = sheet;
			// The identity check stops a late Closed event from an older sheet from clearing a
			// newer one.
			sheet.Closed += () => { if (_open == sheet) _open = null; };
			FenverelApp.Instance.Router.Open(sheet);
		}

		void CloseOpen()
		{
			// _open is cleared before Close runs, so the sheet's Closed handler finds a mismatch
			// and leaves the field alone.
			var s = _open;
			_open = null;
			if (s != null) s.Close(false);
		}

		/// <summary>
		/// This is async void, so the catch is the only thing that sees a failure; a known error
		/// key becomes a toast, and any other key, or an ack that arrives after Dispose, is
		/// ignored.
		/// </summary>
		async void Send(string kind, string id)
		{
			try
			{
				var ack = await GameSocket.Say(TableSay.Say(_a.MatchId, kind, id));
				if (_disposed || ack.Ok) return;
				if (Vip.IsVipError(ack.Key)) Notice("social.pack_locked");
				else if (ack.Key == "ROOM_CHAT_BLOCKED") Notice("host.chat_blocked_toast");
				else if (ack.Key == "EMOTE_NOT_OWNED") Notice("emotes.not_owned");
				else if (ack.Key == "EMOTE_TOO_FAST") Notice("emotes.too_fast");
			}
			catch (Exception e) { UnityEngine.Debug.LogWarning("[BintSay] " + e.Message); }
		}

		void OnSaid(Dictionary<string, object> raw)
		{
			if (_disposed) return;
			var vote = TableSay.Said(raw, ++_serial);
			// A message is dropped when it fails to parse or belongs to another match.
			if (vote == null || vote.Value.Item1 != _a.MatchId) return;
			var seat = vote.Value.Item2;
			// The absolute seat is range-checked before RelOf maps it to a relative seat, for
			// example seat 3 of 4 maps to the local layout.
			if (seat < 0 || seat >= _a.Seats) return;
			_s.Heard(_a.RelOf(seat), vote.Value.Item3, Time.realtimeSinceStartup);
		}

		void Notice(string key)
		{
			if (_disposed) return;
			// A locked pack closes the open sheet and shows the upsell rather than a toast.
			if (key == "social.pack_locked") { CloseOpen(); Vip.Upsell(FenverelApp.Instance.Router, "voice_packs"); return; }
			KkToast.Show(_root, Loc.Tr(key), 60f);
		}

		void MicDenied(string key)
		{
			if (_disposed) return;
			CloseOpen();
			// The toast's action button opens the app's permission settings so the user can grant
			// the mic.
			KkToast.Show(_root, Loc.Tr(key), 60f, Loc.Tr("social.voice_open_settings"), AppPermissions.OpenSettings);
		}

		void Paint()
		{
			if (_disposed) return;
			_marks?.Paint(_s);
			for (var rel = 0; rel < _photos.Length; rel++)
			{
				SeatBubble b;
				// Relative seat 0 is the local player's own bubble, except for spectators, where
				// seat 0 is another person, matching SeatZeroIsOther.
				if (rel == 0 && !_spectator) b = _s.Mine;
				else if (!_s.Others.TryGetValue(rel, out b)) b = null;
				PaintSeat(rel, b);
			}
		}

		void PaintSeat(int rel, SeatBubble b)
		{
			// A missing bubble counts as serial 0, so repeated Paint calls with unchanged bubbles
			// return here without restarting animations.
			var serial = b?.Serial ?? 0;
			if (serial == _serials[rel]) return;
			_serials[rel] = serial;
			var old = _bubbles[rel];
			_bubbles[rel] = null;
			if (old != null)
			{
				// Running tweens are stopped before the old bubble fades out over 0.14 s and is
				// removed once the fade completes.
				KkMotion.StopAll(old);
				KkMotion.Opacity(old, old.resolvedStyle.opacity, 0f, 0.14f, 0f, Ease.OutCubic)
					.OnComplete(old, e => e.RemoveFromHierarchy(), true);
			}
			if (b == null) return;
			// An emote plays its animation at the seat and also gets a label bubble.
			if (b.Emote != null) PlayEmote(rel, b.Emote);
			var bubble = Bubble(b);
			var o = _photos[rel];
			// A bubble would need about 210 px to the right of the photo. With o.x = 700, 700 +
			// 210 = 910 > 844, so it is right-anchored at 844 − 690 = 154. With o.x = 300 it is
			// left-anchored at 320.
			var overflow = o.x + 40f + 170f > 844f;
			bubble.style.position = Position.Absolute; bubble.style.top = o.y - 54f;
			if (overflow) bubble.style.right = 844f - (o.x - 10f);
			else bubble.style.left = o.x + 20f;
			_root.Add(bubble);
			_bubbles[rel] = bubble;
			KkMotion.Opacity(bubble, 0f, 1f, 0.14f, 0f, Ease.OutCubic);
			// lift-and-fade — 6px up over 140 ms
			KkMotion.Translate(bubble, new Vector2(0f, 6f), Vector2.zero, 0.14f, 0f, Ease.OutCubic);
		}

		// Emotes play over the table's centre. A second one from the same seat replaces the first.
		void PlayEmote(int rel, EmoteDef def)
		{
			if (_disposed) return;
			if (_emotes[rel] != null) _emotes[rel].Stop();
			var v = new EmoteBubble(def, EmoteSize, EmoteStore.ShowMotion, KkColors.Gold300);
			v.style.left = BintLayout.Centre.x - EmoteSize / 2f;
			v.style.top = BintLayout.Centre.y - EmoteSize / 2f;
			_root.Add(v);
			_emotes[rel] = v;
			v.Finished += () => { if (_emotes[rel] == v) _emotes[rel] = null; };
			v.Play();
		}

		static VisualElement Bubble(SeatBubble b)
		{
			var card = Kk.Box("bubble");
			card.pickingMode = PickingMode.Ignore;
			card.style.backgroundColor = Color.white; card.Radius(14f);
			card.style.paddingLeft = 12f; card.style.paddingRight = 12f;
			card.style.paddingTop = 6f; card.style.paddingBottom = 7f;
			card.style.flexDirection = FlexDirection.Row; card.style.alignItems = Align.Center;
			// The content is chosen in order: message text first, then the emote's localized
			// label, then the reaction icon.
			if (b.Message != null) card.Add(Kk.Text(b.Message.Label, 13f, KkFont.BodyMedium, KkColors.TextInverse, TextAnchor.MiddleCenter, false));
			else if (b.Emote != null) card.Add(Kk.Text(Loc.Tr(b.Emote.LabelKey), 13f, KkFont.BodyMedium, KkColors.TextInverse, TextAnchor.MiddleCenter, false));
			else card.Add(KkUi.Icon(Reactions.Art(b.Reaction.Value), 22f));
			return card;
		}

		static IVoiceEngine DevEngine(int seats)
		{
			var e = new FixtureVoiceEngine();
			// Peers are registered for seats 1 to n−1 only; seat 0 is the local user, "dev-me".
			for (var rel = 1; rel < seats; rel++) e.FixturePeers.Add(BintVoice.DevUserId(rel));
			e.Connect("", "");
			return e;
		}

		/// <summary>
		/// The fixture makes "dev-1" the host and blocks the mic for the local user and one
		/// watcher.
		/// </summary>
		static void DevBlocked() => RoomRights.DevFixture("dev-me", BintVoice.DevUserId(1), null, Loc.Tr("rooms.default_name"),
			new[]
			{
				new RoomGuest { UserId = BintVoice.DevUserId(1), Name = Loc.Tr("rooms.people.hostd"), IsHost = true },
				new RoomGuest { UserId = "dev-me", Name = Loc.Tr("rooms.people.physio"), MicBlocked = true },
				new RoomGuest { UserId = BintVoice.DevUserId(2), Name = Loc.Tr("rooms.people.watcher"), MicBlocked = true },
			});

		void Dev(string state)
		{
			// The fixture is null for any other engine, which is why the Speak calls below use ?.
			var fixture = _s.Engine as FixtureVoiceEngine;
			if (BintChat.IsDevChat(state)) { DevChat(state); return; }
			switch (state)
			{
				case "emote":
					EmoteRoutes.Fixture(true);
					_root.schedule.Execute(() => _s.PlayEmote(EmoteDef.ById("b_girl"), Time.realtimeSinceStartup)).StartingIn(200);
					// After 2.8 s seat 2 hears an emote bubble with serial 921, so the preview
					// shows a remote emote after the local one.
					_root.schedule.Execute(() => _s.Heard(2, new SeatBubble(null, null, 921, EmoteDef.ById("b_slow")), Time.realtimeSinceStartup)).StartingIn(2800);
					break;
				case "sheet":
					EmoteRoutes.Fixture(true);
					_root.schedule.Execute(OpenPanel).StartingIn(300);
					break;
				case "voice_speaking": fixture?.Speak(BintVoice.DevUserId(1), BintVoice.DevUserId(2)); break;
				case "voice_muted":
					_s.ToggleMute(1);
					// Mutes seat 1 and the last seat, then has only seat 2 speaking.
					_s.ToggleMute(_s.People.Count - 1);
					fixture?.Speak(BintVoice.DevUserId(2));
					break;
				case "voice_blocked":
					fixture?.Speak(BintVoice.DevUserId(1));
					_root.schedule.Execute(OpenVoice).StartingIn(300);
					break;
				case "voice_sheet":
					_s.ToggleMute(_s.People.Count - 1);
					fixture?.Speak(BintVoice.DevUserId(2));
					_root.schedule.Execute(OpenVoice).StartingIn(300);
					break;
			}
		}

		void DevChat(string state)
		{
			if (_chat == null) return;
			var room = "dev-room";
			_chat.UseDevRoom(room);
			// Sample lines are stamped from six minutes ago, with one minute per step of min.
			var now = DateTime.Now.AddMinutes(-6);
			var people = _s.People;
			RoomChatLine L(string userId, string name, string avatar, string text, int min) => new RoomChatLine
			{
				Id = "dev-b" + min, RoomId = room,
				UserId = userId, Name = name, AvatarId = avatar,
				Text = text, CreatedAt = now.AddMinutes(min),
			};
			RoomChatLine Seat(int rel, string text, int min) =>
				L(people[rel].UserId, people[rel].Name, people[rel].AvatarId, text, min);
			var n = people.Count;
			var watcherName = Loc.Tr("rooms.people.nora");
			var rows = new List<RoomChatLine>();
			if (_spectator)
			{
				rows.Add(Seat(0, "حيّاكم الله يا مشاهدين 👋", 0));
				rows.Add(L("dev-sara", watcherName, "reem", "الله يحييك، بالتوفيق للجميع 👏", 1));
				// Using 1 % n and 2 % n keeps the index inside the people list when there are few
				// seats.
				rows.Add(Seat(1 % n, "انتبهوا للبنت، لا أحد يرميها بدري", 2));
				rows.Add(L("me", ProfileStore.DisplayName, ProfileStore.AvatarId, "لعب حلو يا جماعة!", 3));
			}
			else
			{
				rows.Add(Seat(1, "السلام عليكم، جاهزين؟", 0));
				rows.Add(L("me", ProfileStore.DisplayName, ProfileStore.AvatarId, "وعليكم السلام، يلا 👋", 1));
				rows.Add(Seat(2 % n, "الله يحييكم، انتبهوا للعشرة ♦", 2));
				rows.Add(Seat(n - 1, "دوري بعدك، لا تطوّل 😄", 4));
			}
			// chat_line and watch_chat_line pass 3 as the store's last argument; all other states,
			// including watch_comp, pass 0.
			var arrival = state == "chat_line" || state == "watch_chat_line" || state == "watch_comp";
			RoomChatStore.DevFixture(room, rows, false, arrival && state != "watch_comp" ? 3 : 0);
			// The badge is repainted right away so that it reflects the seeded store.
			_chat.Badge.Paint();
			switch (state)
			{
				case "chat": case "watch_chat": _root.schedule.Execute(OpenChat).StartingIn(300); break;
				case "chat_quick": EmoteRoutes.Fixture(true); _root.schedule.Execute(OpenPanel).StartingIn(300); break;
				case "chat_line": _chat.ShowLine(1, "يا جماعة لا تطوّلون، دوري بعدك"); _chat.ShowLine(n - 1, "حلوة 👏"); break;
				case "watch_chat_line":
					_chat.ShowWatcherLine(watcherName, "بالتوفيق للجميع، لعب حلو 👏");
					_chat.ShowLine(0, "شكرًا يا مشاهدين 😄");
					break;
			}
		}

		public void Dispose()
		{
			// The guard makes a second Dispose call do nothing.
			if (_disposed) return;
			_disposed = true;
			CloseOpen();
			if (!string.IsNullOrEmpty(_a.MatchId)) GameSocket.SaidReceived -= OnSaid;
			if (_session != null) _session.CastChanged -= OnCast;
			_s.Changed -= Paint;
			_s.MicDenied -= MicDenied;
			// Voice is disposed before the controller it was built on.
			_voice.Dispose();
			_s.Dispose();
			_chat?.Dispose();
			_chatButton?.RemoveFromHierarchy();
			_micButton?.RemoveFromHierarchy();
			_marksRoot?.RemoveFromHierarchy();
			_linesRoot?.RemoveFromHierarchy();
			_root.RemoveFromHierarchy();
		}
	}

	public static class BintVoice
	{
		public const string DevMe = "dev-me";
		public static string DevUserId(int rel) => "dev-" + rel;

		/// <summary>
		/// Uses an ordinal prefix test, so "voice_sheet" counts and a null or empty state does not.
		/// </summary>
		public static bool IsDevVoice(string state) => !string.IsNullOrEmpty(state) && state.StartsWith("voice", StringComparison.Ordinal);

		public static bool HasVoice(bool online, string roomId) => online && !string.IsNullOrEmpty(roomId);

		public static Vector2[] SeatOrigins(int n)
		{
			var o = new Vector2[n];
			for (var rel = 0; rel < n; rel++)
			{
				o[rel] = BintLayout.SeatOrigin(n, rel);
				// The shift is measured at the photo centre's height, not at the origin's own y.
				o[rel].y += StageZones.Shift(o[rel].y + SeatCast.PhotoCentre.y);
			}
			return o;
		}

		public static List<SocialPerson> People(int n, Func<int, int> relOf,
			SeatProfile[] cast, IReadOnlyList<OnlineSeat> players)
		{
			// The list is pre-filled with blank people so that every relative index exists even
			// when the cast is missing or short.
			var people = new List<SocialPerson>(n);
			for (var i = 0; i < n; i++) people.Add(new SocialPerson());
			// Without a mapping, absolute seats are used as relative seats.
			relOf ??= s => s;
			for (var s = 0; s < n; s++)
			{
				var p = cast != null && s < cast.Length ? cast[s] : null;
				if (p == null) continue;
				var rel = relOf(s);
				if (rel >= 0 && rel < n) people[rel] = new SocialPerson { Name = p.DisplayName, AvatarId = p.Avatar };
			}
			if (players == null) return people;
			foreach (var pl in players)
			{
				// Bots, players without ids and out-of-range seats are skipped; players only add a
				// UserId and fill in a Name the cast left empty.
				if (pl == null || pl.IsBot || string.IsNullOrEmpty(pl.UserId) || pl.Seat < 0 || pl.Seat >= n) continue;
				var rel = relOf(pl.Seat);
				if (rel < 0 || rel >= n) continue;
				var p = people[rel];
				p.UserId = pl.UserId;
				if (string.IsNullOrEmpty(p.Name)) p.Name = pl.Name;
			}
			return people;
		}

		public static List<SocialPerson> DevPeople(List<SocialPerson> people)
		{
			// Index 0 is skipped, so the local person keeps whatever id the cast or session gave
			// it.
			for (var i = 1; i < people.Count; i++) people[i].UserId = DevUserId(i);
			return people;
		}
	}
}
