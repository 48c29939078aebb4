using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Online
{
    /// <summary>A board the server broadcast, in domain terms. One type serves a player and a
    /// spectator: <c>Spectator</c> is the whole difference.</summary>
    public sealed class OnlineView
    {
        public string MatchId;
        /// <summary>
        /// Seats in the order the body lists them; MeAuto treats the first entry as this client's
        /// own seat.
        /// </summary>
        public List<OnlineSeat> Players;
        public List<OnlineWaiter> Waiting;
        public FenverelState State;
        public int TurnSeconds;
        public string TurnStage;

        /// <summary>Which team each seat belongs to, indexed by seat; <c>null</c> outside pairs.</summary>
        public List<int> Teams;

        /// <summary>Seconds left on the turn clock, frozen at receipt: the clock it came with is a
        /// snapshot, so it says nothing once the next frame lands.</summary>
        public float? SecondsLeft;
        /// <summary>
        /// Time.realtimeSinceStartup when From built this view, the base that SecondsLeftNow
        /// measures elapsed time from.
        /// </summary>
        public float ReceivedAt;
        public bool Spectator;
        public bool ReturnClosed;
        public Tournaments.MatchCompetition Competition;

        /// <summary>
        /// False for a spectator and for an empty seat list, so Players[0] is never read past the
        /// end.
        /// </summary>
        public bool MeAuto => !Spectator && Players.Count > 0 && Players[0].Auto;

        /// <summary>
        /// Example: SecondsLeft 30 received at realtime 100 reads 22 at realtime 108, and 0 from
        /// realtime 130 on, never negative; a frame without a clock stays null.
        /// </summary>
        public float? SecondsLeftNow => SecondsLeft.HasValue
            ? Mathf.Max(0f, SecondsLeft.Value - (Time.realtimeSinceStartup - ReceivedAt))
            : (float?)null;

        /// <summary>
        /// Returns null for a null body, for one missing matchId, state or players, and for any
        /// exception while reading, so null covers both an absent and a malformed frame.
        /// </summary>
        public static OnlineView From(Dictionary<string, object> j)
        {
            if (j == null)
            {
                return null;
            }

            try
            {
                string matchId = JsonRead.Str(j, "matchId");
                Dictionary<string, object> state = JsonRead.Obj(j, "state");
                List<object> players = JsonRead.List(j, "players");
                if (matchId == null || state == null || players == null)
                {
                    return null;
                }

                // Read the card onto the domain shape (it is already that shape -- the wire is the
                // engine's own codec); a spectator's view then has the hands hidden.
                bool spectator = RoomWire.IsSpectatorView(j);
                FenverelState codecState = FenverelCodec.StateFrom(ToDomain(state));
                // Only a spectator's state goes through SpectatorView.Hide with the body's hand
                // counts; a player's view keeps the decoded state unchanged.
                FenverelState view = spectator ? SpectatorView.Hide(codecState, RoomWire.HandCounts(j)) : codecState;

                var o = new OnlineView
                {
                    MatchId = matchId,
                    Spectator = spectator,
                    Players = new List<OnlineSeat>(players.Count),
                    Waiting = WaitersFrom(JsonRead.List(j, "waiting")),
                    State = view,
                    TurnSeconds = JsonRead.Int(j, "turnSeconds"),
                    TurnStage = JsonRead.Str(j, "turnStage"),
                    ReturnClosed = JsonRead.Bool(j, "returnClosed"),
                    ReceivedAt = Time.realtimeSinceStartup,
                    SecondsLeft = ServerClock.Shared.SecondsLeft(
                        j, ServerClock.LocalMs, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                };
                o.Teams = TeamsFrom(j);
                o.Competition = Tournaments.MatchCompetition.FromView(j);

                foreach (object raw in players)
                {
                    // An entry that is not an object or has no seat is skipped without a log, so
                    // Players can be shorter than the raw list.
                    if (raw is Dictionary<string, object> p && p.ContainsKey("seat"))
                    {
                        o.Players.Add(new OnlineSeat
                        {
                            Seat = JsonRead.Int(p, "seat"),
                            UserId = JsonRead.Str(p, "userId"),
                            Name = JsonRead.Str(p, "name", ""),
                            AvatarId = JsonRead.Str(p, "avatarId"),
                            IsBot = JsonRead.Bool(p, "isBot"),
                            Level = p.ContainsKey("level") && p["level"] != null ? JsonRead.Int(p, "level") : (int?)null,
                            Vip = JsonRead.Bool(p, "vip") || JsonRead.Bool(p, "subscriber"),
                            Champion = JsonRead.Bool(p, "champion"),
                            Title = p.ContainsKey("title") && p["title"] != null ? JsonRead.Int(p, "title") : (int?)null,
                            Auto = JsonRead.Bool(p, "auto"),
                            Ready = JsonRead.Bool(p, "ready"),
                            Away = JsonRead.Bool(p, "away"),
                            Frame = JsonRead.Str(p, "frame"),
                            BotKey = JsonRead.Str(p, "botKey"),
                        });
                    }
                }

                return o;
            }
            catch (System.Exception e)
            {
                // Only the message is logged; the caller sees nothing but null.
                Debug.LogWarning("[Online] game view malformed: " + e.Message);
                return null;
            }
        }

        /// <summary>The team each seat holds, <c>null</c> where there is none to hold -- a table that
        /// is not paired has no teams at all.</summary>
        public static List<int> TeamsFrom(Dictionary<string, object> j)
        {
            // Any mode other than pairs gives null, even when the body carries a teams list.
            if (Domain.Pairs.PairRules.Parse(JsonRead.Str(j, "mode")) != Domain.Pairs.TableMode.Pairs)
            {
                return null;
            }

            List<object> raw = JsonRead.List(j, "teams");
            if (raw == null)
            {
                return null;
            }

            var teams = new List<int>(raw.Count);
            foreach (object t in raw)
            {
                // One null entry discards the whole list, so a partial list whose indexes no
                // longer line up with seats is never returned.
                if (t == null)
                {
                    return null;
                }
                // Convert.ToInt32 accepts whichever numeric type the decoder boxed, such as a long
                // 2 or a double 1.0; a non-numeric entry throws, and From catches that when the
                // call comes from there.
                teams.Add(System.Convert.ToInt32(t));
            }
            return teams;
        }

        /// <summary>The seats the server is holding for someone. The client shows the list and asks
        /// nothing of it: who is welcome, and where, are decisions only the server can make.</summary>
        public static List<OnlineWaiter> WaitersFrom(List<object> raw)
        {
            // Never returns null: a missing list gives an empty one.
            var waiters = new List<OnlineWaiter>();
            if (raw == null)
            {
                return waiters;
            }

            foreach (object item in raw)
            {
                if (item is Dictionary<string, object> p && p.ContainsKey("seat"))
                {
                    string id = JsonRead.Str(p, "userId");
                    // An entry with no userId is dropped, as is one with no seat.
                    if (id != null)
                    {
                        waiters.Add(new OnlineWaiter
                        {
                            Seat = JsonRead.Int(p, "seat"),
                            UserId = id,
                            Name = JsonRead.Str(p, "name", ""),
                            AvatarId = JsonRead.Str(p, "avatarId"),
                        });
                    }
                }
            }

            return waiters;
        }

        /// <summary>Seconds left on a clock the server wrote: the deadline minus the server's own now.</summary>
        public static float? DeadlineFrom(Dictionary<string, object> j, long nowMs)
        {
            // A missing or null turnDeadline means no clock at all, which is null rather than 0.
            if (!j.TryGetValue("turnDeadline", out object raw) || raw == null)
            {
                return null;
            }

            long deadline = JsonRead.Long(j, "turnDeadline", 0);
            // The server's own serverTime is preferred so both numbers come from one clock; nowMs
            // is only the fallback. Example: deadline 50000 and serverTime 42000 give 8 seconds; a
            // deadline already past clamps to 0.
            long now = j.TryGetValue("serverTime", out object rawNow) && rawNow != null
                ? JsonRead.Long(j, "serverTime", 0)
                : nowMs;
            return Mathf.Max(0f, (deadline - now) / 1000f);
        }

        // A decoded JSON body in the domain's own shape: string -> object, where a nested object is
        // a JsonObject and an array is a list.
        public static JsonObject ToDomain(Dictionary<string, object> map)
        {
            var o = new JsonObject();
            foreach (KeyValuePair<string, object> kv in map)
            {
                o[kv.Key] = ToDomainValue(kv.Value);
            }
            return o;
        }

        static object ToDomainValue(object v)
        {
            if (v is Dictionary<string, object> m)
            {
                return ToDomain(m);
            }
            if (v is List<object> l)
            {
                var list = new List<object>(l.Count);
                foreach (object item in l)
                {
                    list.Add(ToDomainValue(item));
                }
                return list;
            }
            return v;
        }

        /// <summary>The domain's shape turned back into a decoded JSON body.</summary>
        public static Dictionary<string, object> FromDomain(JsonObject o)
        {
            var map = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> kv in o)
            {
                map[kv.Key] = FromDomainValue(kv.Value);
            }
            return map;
        }

        static object FromDomainValue(object v)
        {
            if (v is JsonObject jo)
            {
                return FromDomain(jo);
            }
            // Strings are tested before IEnumerable because a string enumerates as characters and
            // would otherwise come back as a list of chars.
            if (v is string)
            {
                return v;
            }
            // Any other enumerable, whatever its concrete type, comes back as a List<object>.
            if (v is System.Collections.IEnumerable en)
            {
                var list = new List<object>();
                foreach (object item in en)
                {
                    list.Add(FromDomainValue(item));
                }
                return list;
            }
            return v;
        }
    }
}
