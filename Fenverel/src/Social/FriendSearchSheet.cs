/*
 * Implements a debounced player search. Each edit in Changed records the trimmed query and works
 * out whether it reads as a public number. Changed then schedules Search after SearchDelayMs,
 * replacing any earlier schedule. Search fills _results, either from SocialApi or from two sample
 * cards, and Paint rebuilds the list from _results, _query and _number. Paint adds an "add by
 * number" row first when online. The request actions update the matching card in _results and
 * repaint, and they notify _changed when the friend set may have changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenverel.Core.Audio;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    // Friends — search. Results come from THIS call, not the cached friend lists.
    public sealed class FriendSearchSheet : SocialSheet
    {
        private readonly bool _server;
        /// <summary>
        /// Invoked with the user id and card when a result row is tapped, after the sheet closes.
        /// </summary>
        private readonly Action<string, PlayerCard> _open;
        private readonly Action _changed;

        private TextField _field;
        private ScrollView _list;
        private Label _status;
        private Tween _dots;
        /// <summary>
        /// The cards Paint renders. RequestPlayer replaces entries in place after a request
        /// succeeds.
        /// </summary>
        private List<PlayerCard> _results = new List<PlayerCard>();
        /// <summary>
        /// The latest trimmed text, which Search compares against to drop answers for older
        /// queries.
        /// </summary>
        private string _query = "";
        /// <summary>
        /// Only the most recent debounced search is kept here, so the next edit can pause it.
        /// </summary>
        private IVisualElementScheduledItem _pending;
        /// <summary>
        /// Null unless the query parses as a public number of at least four digits.
        /// </summary>
        private string _number;
        private const long SearchDelayMs = 350L;

        public FriendSearchSheet(bool server, Action<string, PlayerCard> open, Action changed) { _server = server; _open = open; _changed = changed; }

        protected override void Build()
        {
            MakeCard(420, 330, 30);
            Title(T("progress.friends.search_title"), 14, 22);

            var box = Kk.Solid(KkColors.GlassFillStrong, 12, KkColors.GlassStroke, 1);
            Kk.Abs(box, 18, 52, 384, 42);
            _field = new TextField { maxLength = 32 };
            _field.textEdition.placeholder = T("progress.friends.search_hint");
            _field.textEdition.hidePlaceholderOnFocus = false;
            Kk.Abs(_field, 10, 0, 364, 42);
            KkTextInput.StyleInput(_field, 15, ltr: false);
            _field.RegisterValueChangedCallback(e => Changed(e.newValue));
            box.Add(_field);
            Card.Add(box);

            _list = SocialUi.List(18, 104, 384, 212, 420);
            Card.Add(_list);

            _status = SocialUi.Status(T("progress.friends.search_empty"), w: 384);
            Kk.Abs(_status, 18, 180, 384, 40);
            _status.style.fontSize = 12;
            Card.Add(_status);
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            _field.schedule.Execute(() => _field.Focus()).StartingIn(300);
        }

        /// <summary>
        /// A change pauses the pending search and reschedules it, so typing "abc" quickly runs only
        /// one Search("abc"), 350 ms after the last key.
        /// </summary>
        private void Changed(string text)
        {
            _pending?.Pause();
            _query = (text ?? "").Trim();
            _number = PublicNumber(_query);
            // Queries under two characters never search, and they clear any earlier results
            // immediately.
            if (_query.Length < 2) { _results.Clear(); Paint(false); return; }
            Busy(true);
            _pending = _list.schedule.Execute(() => Search(_query)).StartingIn(SearchDelayMs);
        }

        /// <summary>
        /// Any running dots tween is always stopped first, so at most one dots animation runs on
        /// _status.
        /// </summary>
        private void Busy(bool on)
        {
            if (_dots.isAlive) _dots.Stop();
            if (on)
            {
                // Old rows are cleared while waiting, and "…" is shown at a larger size.
                _list.contentContainer.Clear();
                Kk.Show(_status, true);
                _status.text = "…";
                _status.style.fontSize = 20;
                _dots = SocialMotion.Dots(_status);
            }
            else
            {
                // Restores full opacity and the 12 px size that Build and Paint use.
                _status.style.opacity = 1;
                _status.style.fontSize = 12;
            }
        }

        // Digits ('#' and spaces ignored) are a public number, not a name — surfaced
        // as an explicit "add by number" action so it is never shown as if it matched.
        private static string PublicNumber(string q)
        {
            // Skips '#' and spaces, maps Arabic-Indic and Persian digits to ASCII, and rejects the
            // query on any other character. For example, "# 20 47" gives "2047", and "12ab" gives
            // null.
            var sb = new StringBuilder();
            foreach (char c in q)
            {
                if (c == '#' || c == ' ') continue;
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));   // Persian
                else return null;
            }
            // Fewer than four digits do not count as a number: "123" gives null.
            return sb.Length >= 4 ? sb.ToString() : null;
        }

        /// <summary>
        /// Sends a request for the typed number but leaves the result list as it is.
        /// </summary>
        private async void RequestNumber(string number)
        {
            try
            {
                Res<bool> result = await SocialApi.RequestByPublicId(number);
                if (!Open) return;
                if (!result.Ok)
                {
                    Feedback.Play(Cue.InvalidInput);
                    // NotFound and connection-type failures (Unauthorized or Offline) each
                    // get their own message. Every other failure falls back to the generic one.
                    Toast(T(result.Failure == ApiFailure.NotFound ? "progress.friends.not_found"
                        : result.Failure == ApiFailure.Unauthorized || result.Failure == ApiFailure.Offline
                            ? "social.unreachable" : "progress.friends.failed"));
                    return;
                }
                Feedback.Play(Cue.Confirm);
                Toast(T("progress.friends.request_sent"));
                // Only a success notifies the owner.
                _changed?.Invoke();
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Search] number: " + e.Message); }
        }

        private async void Search(string q)
        {
            // Offline, this returns two sample cards named after the query. The first is an
            // addable stranger and the second has an incoming request.
            if (!_server)
            {
                Busy(false);
                _results = new List<PlayerCard>
                {
                    new PlayerCard{ UserId="s1", Name=q, Level=7, PublicId="204771", Relation=Relation.None, AvatarId="khaled" },
                    new PlayerCard{ UserId="s2", Name=q + " 2", Level=12, Relation=Relation.Incoming, AvatarId="nora" },
                };
                Paint(true);
                return;
            }
            try
            {
                Res<List<PlayerCard>> result = await SocialApi.Search(q);
                if (!Open || q != _query) return;   // superseded while in flight
                Busy(false);
                // A failed search leaves an empty list plus a toast, so Paint shows the empty
                // status.
                _results = result.Ok ? result.Value : new List<PlayerCard>();
                if (!result.Ok) Toast(T("progress.friends.failed"));
                Paint(true);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Search] " + e.Message); }
        }

        private void Paint(bool animate)
        {
            var box = _list.contentContainer;
            box.Clear();
            // The empty message shows only when a real query (two or more characters) found
            // nothing and is not a number. A number query always has its own row instead.
            Kk.Show(_status, _results.Count == 0 && _query.Length >= 2 && _number == null);
            _status.text = T("progress.friends.search_empty");

            int i = 0;
            // The number row appears only online. The value is copied to a local so the button
            // sends the number as it was when painted.
            if (_number != null && _server)
            {
                string number = _number;
                var row = SocialUi.Row(44);
                row.Add(SocialUi.Pill(T("progress.friends.add_send"), () => RequestNumber(number), filled: true, cue: Cue.Confirm));
                row.Add(SocialUi.Spacer());
                var label = Kk.Text(T("online.add_by_number", number), 13, KkFont.BodyBold, KkColors.TextPrimary, align: UnityEngine.TextAnchor.MiddleRight);
                Kk.Fit(label, 9);
                row.Add(label);
                box.Add(row);
                // The number row rises with no delay and takes index 0, which shifts the player
                // rows' stagger by one step.
                if (animate) KkMotion.Rise(row, 0, 10);
                i++;
            }

            foreach (PlayerCard p in _results)
            {
                var row = SocialUi.Row(44);

                // Only strangers and incoming requests get an active gold pill. Other relations
                // get a null action.
                bool actionable = p.Relation == Relation.None || p.Relation == Relation.Incoming;
                PlayerCard hit = p;
                // The pill label key is built from the relation name, so Incoming reads
                // "progress.friends.r_incoming".
                row.Add(SocialUi.Pill(T("progress.friends.r_" + p.Relation.ToString().ToLowerInvariant()),
                    actionable ? () => RequestPlayer(hit) : (Action)null, filled: actionable, cue: Cue.Confirm));
                row.Add(SocialUi.Spacer());

                var who = KkUi.Row();
                who.Add(SocialUi.Who(p.Name, SocialUi.LevelLine(p), 220));
                who.Add(KkUi.Gap(8));
                who.Add(SocialUi.Avatar(p.AvatarId, 34));
                row.Add(who);
                Kk.Tap(row, () => { Close(); _open(hit.UserId, hit); });
                box.Add(row);
                // Staggers rows by 0.04 s. With a number row the first player row waits 0.04 s,
                // and without one it waits 0.
                if (animate) KkMotion.Rise(row, 0.04f * i++, 10);
            }
        }

        // One request per press: accept an incoming request, otherwise send one;
        // the row stays and shows the new relation.
        private async void RequestPlayer(PlayerCard p)
        {
            // Works out the relation to show after success: Incoming becomes Friend, and anything
            // else becomes Outgoing. Offline, the step is applied with no call.
            Relation next = p.Relation == Relation.Incoming ? Relation.Friend : Relation.Requested;
            if (_server)
            {
                try
                {
                    Res<bool> result = p.Relation == Relation.Incoming
                        ? await SocialApi.Accept(p.UserId)
                        : await SocialApi.RequestByUserId(p.UserId);
                    if (!Open) return;
                    // On failure or an exception, this returns before the card or list changes.
                    if (!result.Ok) { Toast(T("progress.friends.failed")); return; }
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[Search] request: " + e.Message); return; }
            }

            // Swaps in a copy that carries the new relation, found by reference within _results.
            int at = _results.IndexOf(p);
            if (at >= 0) _results[at] = p.With(next);
            Feedback.Play(Cue.Confirm);
            Toast(T(next == Relation.Friend ? "progress.friends.now_friends" : "progress.friends.request_sent"));
            // Only an accepted request changes the friend set, so only that path notifies the
            // owner.
            if (next == Relation.Friend) _changed?.Invoke();
            Paint(false);
        }
    }

    // A gift as it is sent.
    public sealed class SentGift
    {
        public GiftDef Gift;
        /// <summary>
        /// Starts as an empty list, so recipients can be added without a null check.
        /// </summary>
        public System.Collections.Generic.List<GiftRecipient> To = new System.Collections.Generic.List<GiftRecipient>();
        public long CoinsPerRecipient;
        public int Quantity;
        public long Sequence;
    }

    public sealed class GiftRecipient
    {
        public SocialPerson Person;
        public int Slot;
    }
}
