/*
 * Holds one player's profile and last-seen counters in static fields, loads them lazily from
 * PlayerPrefs on first read and writes them back whenever they change. Edits pass through Clean
 * and Store, then reach the server either by a fire-and-forget Push or by SaveConfirmed, which
 * returns the server's verdict. A confirmed save that cannot reach the network sets a persisted
 * flag, and FlushPending clears it once a PATCH resolves. Server replies go through Absorb, which
 * takes the counters, title, public id and champion status, may push a healed avatar, and replaces
 * the local profile only when asked to. Reset must run on an account change, and every state
 * change raises Changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;

namespace Fenverel.Shell.Data
{
    /// <summary>
    /// The local profile (name + avatar + country + frame + card back) AND the player's
    /// lifetime counters.
    ///
    /// Profile: saved locally and pushed to the server, which keeps the canonical copy.
    ///
    /// Counters: the server counts them; <see cref="Absorb"/> pulls the totals down and
    /// <see cref="Level"/> feeds them through <see cref="PlayerLevel.FromCounters"/>.
    /// The local copy below is just the last value seen.
    /// </summary>
    public static class ProfileStore
    {
        /// <summary>
        /// Null until Load finds a saved name or Store sets one; public readers go through Current
        /// or Load first, so this is never read before the disk copy.
        /// </summary>
        static PlayerProfile _current;
        /// <summary>
        /// Set by Load on its first run and by Store; Reset clears it so the next read reloads from
        /// PlayerPrefs.
        /// </summary>
        static bool _loaded;

        // ── counters floor ───────────────────────────────────────────────
        static int _rounds, _matches, _wins, _bonusXp;
        /// <summary>
        /// Zero-based index into LevelConfig.TitleKeys, derived in Absorb from the server's
        /// one-based title.
        /// </summary>
        static int _heldTitle;

        /// <summary>
        /// The pending flag is stored as 1 under this key and deleted once resolved, so it survives
        /// a restart.
        /// </summary>
        public const string PrefsPushPending = "profile.pushPending.v1";

        /// <summary>The signed-in profile, or null before setup / while signed out.</summary>
        public static PlayerProfile Current
        {
            get
            {
                // After the first call Load only checks a flag, so this lazy read is cheap.
                Load();
                return _current;
            }
        }

        /// <summary>The player's public id as last received from the server.</summary>
        public static string PublicId
        {
            get
            {
                Load();
                return _publicId;
            }
        }

        /// <summary>The level computed from the last counters seen.</summary>
        public static PlayerLevel Level
        {
            get
            {
                Load();
                // Recomputed on every read from the stored counters, so it reflects the latest
                // Absorb without any cache.
                return PlayerLevel.FromCounters(_rounds, _matches, _wins, _heldTitle, _bonusXp);
            }
        }

        /// <summary>Raised after a save OR an absorb, so lobby/wallet/roster repaint
        /// without each listening for the specific moment.</summary>
        public static event Action Changed;

        /// <summary>Reset on every sign-in / account switch. Without it the previous
        /// session's counters and in-memory profile persist into the next one.</summary>
        internal static void Reset()
        {
            // Only in-memory state is cleared; the PlayerPrefs keys are untouched, so the next
            // read reloads whatever they hold.
            _loaded = false;
            _current = null;
            _heldTitle = _bonusXp = _wins = _matches = _rounds = 0;
            // Clearing these lets the retired-avatar heal run again and drops any dev champion
            // override from the previous session.
            _retiredPushed = false;
            _publicId = null;
            Champion = false;
            ChampionOf = null;
            _devChampion = false;
            Changed?.Invoke();
        }

        static void Load()
        {
            if (_loaded) return;
            // Set before reading so that Changed listeners fired from the Store call below can
            // read Current without re-entering the load.
            _loaded = true;

            var dict = Session.Parse(PlayerPrefs.GetString("onboarding.profile.v1", null));
            var name = JsonRead.Str(dict, "name");
            // A profile counts as present only when the stored JSON holds a non-empty name;
            // otherwise _current stays null and Current reports no profile.
            if (!string.IsNullOrEmpty(name))
            {
                var avatarId = JsonRead.Str(dict, "avatarId");
                // The avatar is mapped through AvatarCatalog.Current, so a stored retired id
                // becomes its current character; a missing frame or card back gets the basic
                // default.
                _current = new PlayerProfile(
                    name,
                    AvatarCatalog.Current(avatarId),
                    JsonRead.Str(dict, "countryCode"),
                    JsonRead.Str(dict, "frameId", "frame_basic"),
                    JsonRead.Str(dict, "cardBackId", "cardback_classic"));

                // Retired local avatar → saved back as its current character.
                if (AvatarCatalog.IsRetired(avatarId)) Store(_current);
            }

            // Counters load whether or not a profile exists, since they live under their own key,
            // which here only Absorb writes.
            var c = Session.Parse(PlayerPrefs.GetString("profile.counters.v1", null));
            _rounds = JsonRead.Int(c, "roundsPlayed");
            _matches = JsonRead.Int(c, "matchesPlayed");
            _wins = JsonRead.Int(c, "matchesWon");
            _bonusXp = JsonRead.Int(c, "bonusXp");
            _heldTitle = JsonRead.Int(c, "heldTitle");
            // The public id is saved with the counters rather than the profile, so it reloads even
            // when no local profile exists.
            _publicId = JsonRead.Str(c, "publicId");
        }

        /// <summary>What to stamp on an entry THIS player put on the board (a proposal).
        /// The signed-in name, or the generic label before setup; never empty, never an id.</summary>
        public static string DisplayName => Current == null ? Loc.Tr("players.me") : Current.Name;
        /// <summary>
        /// These getters fall back to the same defaults used by Store and adoption, so callers
        /// always get a usable id.
        /// </summary>
        public static string AvatarId => Current == null ? "p_free_01" : Current.AvatarId;
        public static string FrameId => Current == null || Current.FrameId == null ? "frame_basic" : Current.FrameId;
        public static string CardBackId => Current == null || Current.CardBackId == null ? "cardback_classic" : Current.CardBackId;

        /// <summary>Persist the profile with its name normalised. Returns false without
        /// writing for an invalid name.
        ///
        /// <paramref name="push"/> fire-and-forgets a PATCH whose failure only warns.
        /// A surface that must report the server's verdict uses
        /// <see cref="SaveConfirmed"/> instead: same canonicalising, verdict back.</summary>
        public static bool Save(PlayerProfile profile, bool push = true)
        {
            // Clean normalises the name and fills a null frame or card back from the current
            // profile before validation, so passing null keeps the existing ones.
            var p = Clean(profile);
            if (!NameRules.IsValid(p.Name)) return false;
            // The local write happens first and Push is not awaited, so true only means the name
            // passed validation.
            Store(p);
            if (push && Session.SignedInRemote) Push(p);
            return true;
        }

        static PlayerProfile Clean(PlayerProfile profile)
        {
            // Reading through Current triggers Load if needed. Example: FrameId null with a saved
            // "frame_x" keeps "frame_x", and with no previous profile it becomes frame_basic.
            var prev = Current;
            var name = NameRules.Normalize(profile.Name);
            var avatar = profile.AvatarId;
            var country = profile.CountryCode;
            var frame = profile.FrameId ?? prev?.FrameId ?? "frame_basic";
            var back = profile.CardBackId ?? prev?.CardBackId ?? "cardback_classic";
            return new PlayerProfile(name, avatar, country, frame, back);
        }

        /// <summary>The confirmed save: resolves with the server's verdict, so the caller
        /// can announce the truth and reopen the editor on a refusal. Invalid name ⇒ no
        /// write; signed-out ⇒ a local save; network failure ⇒ saved locally and
        /// delivered later.</summary>
        public static async Awaitable<ProfileSave> SaveConfirmed(PlayerProfile profile)
        {
            var p = Clean(profile);
            // Validation comes before any write or request, so an invalid name leaves both disk
            // and server untouched.
            if (!NameRules.IsValid(p.Name)) return ProfileSave.Invalid;

            // Signed out, nothing is sent and no pending flag is set, so FlushPending will not
            // deliver this save later.
            if (!Session.SignedInRemote)
            {
                Store(p);
                return ProfileSave.Saved;
            }

            // Unlike Save, nothing is stored until the verdict is known, so a refused name never
            // replaces the local profile.
            var result = await Api.Patch("/users/me", PushBody(p));
            var verdict = SaveVerdict(result);
            if (verdict == ProfileSave.Unreachable)
            {
                // Keep it locally and deliver it once the network is back.
                Store(p);
                // FlushPending later resends Current, which equals this profile because Store just
                // ran.
                MarkPushPending();
                return ProfileSave.Saved;
            }
            if (verdict != ProfileSave.Saved)
            {
                Debug.LogWarning($"[Profile] PATCH /users/me → {result.Status} {result.Key}");
                return verdict;
            }
            Store(p);
            // The local copy already equals what was sent, so only counters, title, id and
            // champion status are taken from the reply.
            Absorb((Dictionary<string, object>)result.Map, adoptProfile: false);
            return ProfileSave.Saved;
        }

        /// <summary>Verdict for the confirmed save. <c>NAME_CHANGE_TOO_SOON</c> is handed
        /// to <see cref="AccountLink"/> so the refusal can say when.</summary>
        public static ProfileSave SaveVerdict(ApiResult result)
        {
            // Checked in order: success, then network failure, then the two named refusals; any
            // other failure is Refused.
            if (result.Ok) return ProfileSave.Saved;
            if (result.IsNetwork) return ProfileSave.Unreachable;
            if (result.Names("TEXT_OFFENSIVE")) return ProfileSave.Offensive;
            if (result.Names("NAME_CHANGE_TOO_SOON"))
            {
                // AccountLink receives the refusal before this returns, so its details are
                // available when the caller announces it.
                AccountLink.AbsorbNameRefusal(result);
                return ProfileSave.NameTooSoon;
            }
            return ProfileSave.Refused;
        }

        static void Store(PlayerProfile p)
        {
            // Mark loaded so a later Load() doesn't replace this with what's on disk.
            _loaded = true;
            _current = p;
            // A null frame or card back is written as its default, so a profile reloaded from disk
            // never has them null.
            PlayerPrefs.SetString("onboarding.profile.v1", Json.Write(new Dictionary<string, object>
            {
                ["name"] = p.Name,
                ["avatarId"] = p.AvatarId,
                ["countryCode"] = p.CountryCode,
                ["frameId"] = p.FrameId ?? "frame_basic",
                ["cardBackId"] = p.CardBackId ?? "cardback_classic",
            }));
            // Writes to disk now instead of waiting for the application to quit.
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        static Dictionary<string, object> PushBody(PlayerProfile p)
        {
            // The card back is never sent; only name and country always go, while avatar and frame
            // depend on the checks below.
            var body = new Dictionary<string, object>
            {
                ["name"] = p.Name,
                ["countryCode"] = p.CountryCode,
            };
            // The gallery is client-side, so a pick the catalogue doesn't know never
            // leaves the device: omit the field and the server keeps its copy rather
            // than failing the whole save.
            if (AvatarCatalog.IsDrawable(p.AvatarId)) body["avatarId"] = p.AvatarId;
            // A non-subscriber frame is sent EXPLICITLY as "none" rather than omitted:
            // an absent field means "keep whatever is saved", and a lapsed member would
            // otherwise keep the paid one for good.
            if (!ProfileFrames.IsSubscriberFrame(p.FrameId)) { body["avatarFrame"] = "none"; }
            else if (Subscribed()) { body["avatarFrame"] = p.FrameId; }
            // Example: a subscriber frame while Subscribed() returns false leaves avatarFrame out,
            // so the server keeps its saved frame; a non-subscriber frame always sends "none".
            return body;
        }

        static async void Push(PlayerProfile p)
        {
            try
            {
                // The body is built from the profile passed in, not from Current.
                var result = await Api.Patch("/users/me", PushBody(p));
                if (!result.Ok)
                {
                    // Name taken / moderation: a write the server refuses is logged.
                    Debug.LogWarning($"[Profile] PATCH /users/me → {result.Status} {result.Key}");
                    // On a refusal the local copy written by Save stays as it is, and no pending
                    // flag is set.
                    return;
                }
                Absorb((Dictionary<string, object>)result.Map, adoptProfile: false);
            }
            catch (Exception e)
            {
                // Any exception is logged here, because an async void method gives the caller no
                // task to observe it on.
                Debug.LogWarning("[Profile] push failed: " + e.Message);
            }
        }

        /// <summary>Deliver any pending save, then read <c>GET /users/me</c> and absorb it.
        /// The server's profile is adopted only when the pending save resolved and a
        /// local profile exists. Returns true if the read went through.</summary>
        public static async Awaitable<bool> RefreshFromServer()
        {
            if (!Session.SignedInRemote) return false;
            // A pending save goes first; the server's copy only replaces the local one
            // once it holds that save.
            var flushed = await FlushPending();
            var me = await Api.Get("/users/me");
            if (!me.Ok || me.Map == null) return false;
            // Example: with the flag set and the flush failing on the network, flushed is false,
            // so the server's older name is not adopted over the unsent edit, but the counters are
            // still taken.
            Absorb((Dictionary<string, object>)me.Map, adoptProfile: flushed && Current != null);
            return true;
        }

        // ── Pending push — deliver a save made while offline ─────────────

        /// <summary>A confirmed save could not reach the server and still has to be
        /// delivered.</summary>
        public static bool PushPending => PlayerPrefs.GetInt(PrefsPushPending, 0) == 1;

        static void MarkPushPending()
        {
            PlayerPrefs.SetInt(PrefsPushPending, 1);
            PlayerPrefs.Save();

            if (_pendingListened) return;
            _pendingListened = true;
            // Subscribed once per process via _pendingListened; the handler stays attached, and
            // FlushPending returns at once when no flag is set.
            Connectivity.Restored += () => { FlushPending(); };
        }

        /// <summary>
        /// Guards the single Connectivity.Restored subscription; Reset leaves it set.
        /// </summary>
        static bool _pendingListened;

        /// <summary>Deliver the last confirmed profile to the server once — whenever the
        /// network comes back, whatever screen is open.
        ///
        /// Returns true when the push RESOLVED — nothing pending, accepted, or refused by
        /// the server (a refusal clears the flag: the server's copy wins from there);
        /// false when signed out or on network failure, when the flag stays so the next
        /// launch or network-back gets another chance.</summary>
        public static async Awaitable<bool> FlushPending()
        {
            // Nothing pending counts as resolved, which lets RefreshFromServer adopt the server's
            // profile.
            if (!PushPending) return true;
            // Signed out or with no local profile, the flag stays for a later attempt.
            if (!Session.SignedInRemote || Current == null) return false;

            // Sends the current local profile, which may be newer than the save that set the flag.
            var result = await Api.Patch("/users/me", PushBody(Current));
            if (result.IsNetwork) return false;      // still offline — keep the flag
            // Any answer other than a network failure clears the flag, whether the server accepted
            // or refused.
            PlayerPrefs.DeleteKey(PrefsPushPending);
            PlayerPrefs.Save();
            if (result.Ok) Absorb((Dictionary<string, object>)result.Map, adoptProfile: false);
            else Debug.LogWarning($"[Profile] offline profile refused → {result.Status} {result.Key}");
            return true;
        }

        // ── Championship flag (display only) ─────────────────────────────
        public static void DevChampion(bool champion, string of) { _devChampion = champion; Champion = champion; ChampionOf = champion ? of : null; Changed?.Invoke(); }
        public static bool Champion { get; private set; }
        /// <summary>The winning tournament's name — null unless <see cref="Champion"/>.</summary>
        public static string ChampionOf { get; private set; }

        static bool _devChampion;

        /// <summary>
        /// Receives the user map from every PATCH and GET reply; adoptProfile decides whether the
        /// server's name, avatar and country may replace the local profile.
        /// </summary>
        public static void Absorb(Dictionary<string, object> user, bool adoptProfile)
        {
            if (user == null) return;
            // Loading first puts the local counters in memory as fallbacks; a later lazy Load
            // would otherwise overwrite absorbed values with the disk copy.
            Load();

            AccountLink.Absorb(user);

            // Counters are the server's word; a missing field keeps the local value.
            _rounds = JsonRead.Int(user, "roundsPlayed", _rounds);
            _matches = JsonRead.Int(user, "matchesPlayed", _matches);
            _wins = JsonRead.Int(user, "matchesWon", _wins);
            _bonusXp = JsonRead.Int(user, "bonusXp", _bonusXp);
            // A dev override keeps its value instead of the server's flag.
            if (!_devChampion) { Champion = Tournaments.ChampionFlag.Of(user); ChampionOf = Champion ? Tournaments.ChampionFlag.NameOf(user) : null; }

            // The server's title (1-based) sets which title we hold.
            var title = JsonRead.Int(user, "title", 0);
            // Example: title 3 becomes index 2; with a TitleKeys length of 2 it clamps to 1; 0 or
            // an absent title keeps the held one.
            if (title >= 1) _heldTitle = Math.Min(LevelConfig.TitleKeys.Length - 1, title - 1);

            // Public id without the leading '#'.
            var publicId = JsonRead.Str(user, "publicId");
            // A missing or empty id keeps the previous one; "#123" is stored as "123".
            if (!string.IsNullOrEmpty(publicId)) _publicId = publicId.Replace("#", "").Trim();

            // Written on every absorb, even when nothing changed, so the disk copy matches memory.
            PlayerPrefs.SetString("profile.counters.v1", Json.Write(new Dictionary<string, object>
            {
                ["roundsPlayed"] = _rounds, ["matchesPlayed"] = _matches, ["matchesWon"] = _wins, ["bonusXp"] = _bonusXp,
                ["heldTitle"] = _heldTitle, ["publicId"] = _publicId,
            }));
            PlayerPrefs.Save();

            var name = JsonRead.Str(user, "name");
            var avatarId = JsonRead.Str(user, "avatarId");
            if (AvatarCatalog.IsRetired(avatarId) && !_retiredPushed && Session.SignedInRemote)
            {
                // One self-heal per install: push the current character in place of
                // the retired avatar the server still holds.
                _retiredPushed = true;
                var source = _current;
                // With no local profile, a source is built from the server's name only when that
                // name is valid; otherwise nothing is pushed.
                if (source == null && NameRules.IsValid(name))
                    source = new PlayerProfile(NameRules.Normalize(name), avatarId,
                        JsonRead.Str(user, "countryCode", "SA"), null, null);
                if (source != null)
                {
                    // Example: a local current avatar that differs from the server's retired id is
                    // pushed as is; if the local one is also retired or equals the server's, the
                    // server id is mapped to its current character.
                    var healed = AvatarCatalog.IsRetired(source.AvatarId) || source.AvatarId == avatarId
                        ? AvatarCatalog.Current(avatarId)
                        : source.AvatarId;
                    // This push's reply comes back through Absorb, where _retiredPushed, already
                    // set, prevents a second push.
                    Push(new PlayerProfile(source.Name, healed, source.CountryCode, source.FrameId, source.CardBackId));
                }
            }
            if (adoptProfile && NameRules.IsValid(name))
            {
                var myAvatar = AvatarCatalog.Current(avatarId);
                // Adopt what the server has — a catalogue miss falls back to the default
                // for DRAWING, but the earned frame/card back are kept from the local copy.
                var prev = Current;
                var adopted = new PlayerProfile(
                    NameRules.Normalize(name),
                    AvatarCatalog.IsDrawable(myAvatar) ? myAvatar : "p_free_01",
                    JsonRead.Str(user, "countryCode", "SA"),
                    prev?.FrameId, prev?.CardBackId);
                // Stored only when a visible field differs, so an unchanged profile causes no disk
                // write; Store raises Changed itself, hence the return that skips the second
                // raise.
                if (prev == null || prev.Name != adopted.Name || prev.AvatarId != adopted.AvatarId
                    || prev.CountryCode != adopted.CountryCode)
                {
                    Store(adopted);
                    return;
                }
            }
            // Raised even when nothing changed, so listeners repaint after every absorb.
            Changed?.Invoke();
        }

        /// <summary>
        /// Set before the heal push so the absorb of that push's reply does not push again; Reset
        /// clears it.
        /// </summary>
        static bool _retiredPushed;   // one self-heal push per device per install
        /// <summary>
        /// Stored without '#'; null until loaded from disk or absorbed.
        /// </summary>
        static string _publicId;

        /// <summary>Is the CURRENT session subscribed? Set from outside; false until then.</summary>
        public static Func<bool> Subscribed = () => false;
    }
}
