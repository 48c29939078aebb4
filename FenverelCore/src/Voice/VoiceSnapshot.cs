/*
 * Asks for microphone permission, holds an immutable snapshot of who is connected and speaking,
 * and decides how often to retry a lost voice link. Clients never change a snapshot in place; they
 * build a new one through the constructor or With and publish it. A scriptable engine publishes
 * those snapshots through Changed and drops any snapshot equal to the current one. That makes
 * VoiceSnapshot.Equals the gate for every notification. VoiceModule.Create is the single entry to
 * an engine and turns a throwing factory into null.
 */
#nullable enable
using System;
using System.Collections.Generic;
using UnityEngine;
using Fenverel.Core.Platform;

namespace Fenverel.Core.Voice
{
	/// <summary>Microphone permission via the platform's canonical query/request pair (spec
	/// §voice · the Code platform queries, Test platform holds the Fenverel-contract grant).
	/// Resolves with the final state — denied counts as "not granted" and is non-punitive.</summary>
	public static class MicPermission
	{
		public static async Awaitable<bool> Ask()
		{
			// If permission is already granted, this returns true before any request is made.
			if (AppPermissions.Microphone) return true;
			// A null request skips the wait loop; the answer is always read fresh from
			// AppPermissions afterwards, so the result is the final state.
			AsyncOperation? request = AppPermissions.RequestMicrophone();
			while (request != null && !request.isDone) await Awaitable.NextFrameAsync();
			return AppPermissions.Microphone;
		}
	}

	/// <summary>Immutable conference state. Clients never mutate it; they publish a new snapshot.</summary>
	public sealed class VoiceSnapshot : IEquatable<VoiceSnapshot>
	{
		public static readonly VoiceSnapshot Off = new(VoiceLink.Off, false, null, null);

		public readonly VoiceLink Link;
		public readonly bool MicOn;
		public readonly IReadOnlyList<string> Peers;
		/// <summary>Identities currently speaking, including the local one. Never null.</summary>
		public readonly IReadOnlyCollection<string> Speaking;
		private readonly HashSet<string> _speaking;

		public VoiceSnapshot(VoiceLink link, bool micOn, IEnumerable<string>? peers, IEnumerable<string>? speaking)
		{
			Link = link;
			MicOn = micOn;
			// Peers and speaking are copied into new collections, so later edits to the caller's
			// lists, such as FixturePeers, never change a published snapshot.
			Peers = peers == null ? Array.Empty<string>() : new List<string>(peers);
			_speaking = speaking == null ? new HashSet<string>() : new HashSet<string>(speaking);
			Speaking = _speaking;
		}

		public bool Connected => Link == VoiceLink.Connected;
		public bool IsSpeaking(string identity)
			=> !string.IsNullOrEmpty(identity) && _speaking.Contains(identity);

		/// <summary>
		/// A null argument keeps the current value, so With cannot clear peers or speakers by
		/// passing null; pass an empty sequence instead.
		/// </summary>
		public VoiceSnapshot With(VoiceLink? link = null, bool? micOn = null,
			IEnumerable<string>? peers = null, IEnumerable<string>? speaking = null)
			=> new(link ?? Link, micOn ?? MicOn, peers ?? Peers, speaking ?? _speaking);

		public bool Equals(VoiceSnapshot? o)
		{
			if (o == null) return false;
			if (ReferenceEquals(this, o)) return true;
			// Speaking is part of the state — a membership change must be diffable, or the
			// fixture reports no change while the participant list says someone spoke.
			if (Link != o.Link || MicOn != o.MicOn
				|| Peers.Count != o.Peers.Count || !_speaking.SetEquals(o._speaking)) return false;
			// Peers are compared in order, while speakers are compared as a set: ["a","b"] and
			// ["b","a"] differ as peers but are equal as speakers.
			for (int i = 0; i < Peers.Count; i++)
				if (Peers[i] != o.Peers[i]) return false;
			return true;
		}

		public override bool Equals(object? obj) => Equals(obj as VoiceSnapshot);
		/// <summary>
		/// Only counts feed the hash, which keeps it consistent with Equals, since equal snapshots
		/// always have equal counts.
		/// </summary>
		public override int GetHashCode() => ((int)Link * 397) ^ (MicOn ? 1 : 0) ^ (Peers.Count << 4) ^ (_speaking.Count << 12);
	}

	/// <summary>Backoff policy shared by game clients. Final HTTP statuses stop retrying.</summary>
	public static class VoiceRetry
	{
		public const float MaxDelay = 30f;
		public const int MaxAttempts = 10;

		/// <summary>First retry is quick; repeated failures back off to a bounded cadence.</summary>
		public static float Delay(int attempt)
		{
			// Worked values: attempts 0 and 1 give 1.5s, 2 gives 4s, 3 gives 8s, 4 gives 16s, and
			// 5 gives 32s, which is capped to 30s.
			if (attempt <= 1) return 1.5f;
			return UnityEngine.Mathf.Min(MaxDelay, UnityEngine.Mathf.Pow(2f, attempt));
		}

		/// <summary>
		/// Attempts 1 through 10 are allowed, and the 11th is refused.
		/// </summary>
		public static bool Allowed(int attempt) => attempt <= MaxAttempts;
		public static bool Final(long status) => status == 403 || status == 404;

		/// <summary>The conference failed to come up AND the client isn't already
		/// trying again — the only state the room's voice-retry timer should own.</summary>
		public static bool Lost(VoiceSnapshot? snap)
			=> snap != null && !snap.Connected && snap.Link != VoiceLink.Connecting;
	}

	public sealed class VoiceCredentials
	{
		public readonly string Url;
		public readonly string Token;

		public VoiceCredentials(string url, string token)
		{
			Url = url;
			Token = token;
		}

		public static VoiceCredentials? From(Dictionary<string, object?>? map)
		{
			if (map == null) return null;
			// Missing keys and values that are not strings both leave the string null. Credentials
			// are returned only when both the token and the URL are non-empty.
			map.TryGetValue("token", out object? t); map.TryGetValue("url", out object? u);
			string? token = t as string, url = u as string;
			return !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(url)
				? new VoiceCredentials(url!, token!)
				: null;
		}
	}

	/// <summary>Source-only Kernel seam. Adapter packages register a factory before the shell starts.</summary>
	public static class VoiceModule
	{
		/// <summary>Installed by Code/QA. Null means unavailable and never prevents the shell from booting.</summary>
		public static Func<IVoiceEngine?>? Factory;

		public static IVoiceEngine? Create()
		{
			// A missing factory yields null, and a factory that throws is logged and also yields
			// null, so callers only need a null check.
			try { return Factory?.Invoke(); } catch (Exception e)
			{
				UnityEngine.Debug.LogWarning("[Voice] engine unavailable: " + e.Message);
				return null;
			}
		}
	}

	/// <summary>A scriptable engine for platform fixtures and tests. It honors the live-conference
	/// contract: the permission dialog is shown while the conference is already up (contract §5.1),
	/// the mic opens once the platform answers, a late answer must not force it open over an intent
	/// that changed its mind, and a held conference keeps exactly one request in flight.</summary>
	public sealed class FixtureVoiceEngine : IVoiceEngine
	{
		public event Action<VoiceSnapshot>? Changed;
		public VoiceSnapshot Current { get; private set; } = VoiceSnapshot.Off;
		public readonly List<string> FixturePeers = new();
		public readonly Dictionary<string, float> Volumes = new();
		public bool DenyMic;
		public int MicCalls;
		/// <summary>Keep the platform request unanswered until <see cref="FinishOpen"/> — the
		/// shape of a Test permission dialog, which neither follows the conference nor refuses.</summary>
		public bool HoldOpen;
		/// <summary>
		/// Set only while a held open is pending; its presence is what makes a second open report
		/// Busy.
		/// </summary>
		private AwaitableCompletionSource<bool>? _opening;

		/// <summary>The last microphone intent. Exposed so callers and tests can ask "is my intent
		/// still to be open?" instead of keeping a second flag that goes stale.</summary>
		public bool MicWanted { get; private set; }
		/// <summary>Why the last microphone request ended as it did — the caller's only way to place
		/// a platform refusal and a conference failure into different copy.</summary>
		public MicFailure LastMicFailure { get; private set; }

		private void Emit(VoiceSnapshot next)
		{
			// Equal snapshots are dropped, so Changed fires only on a real change, speaker-only
			// changes included.
			if (next.Equals(Current)) return;
			Current = next;
			Changed?.Invoke(next);
		}

		public Awaitable Connect(string url, string token)
		{
			// URL and token are ignored; connecting always publishes a connected link with the mic
			// off and the current FixturePeers.
			Emit(new VoiceSnapshot(VoiceLink.Connected, false, FixturePeers, null));
			return Done();
		}

		public Awaitable<bool> SetMicrophone(bool on)
		{
			MicCalls++;
			// Intent is recorded first, so a later FinishOpen judges against it; asking while not
			// connected never counts as wanting the mic.
			MicWanted = on && Current.Connected;
			if (on && HoldOpen && Current.Connected && !Current.MicOn)
			{
				// A second open while one is held fails at once with Busy and leaves the pending
				// request alone.
				if (_opening != null) { LastMicFailure = MicFailure.Busy; return Result(false); }
				_opening = new AwaitableCompletionSource<bool>();
				return _opening.Awaitable;
			}
			// Turning the mic off succeeds whenever connected. Turning it on also needs DenyMic
			// false, so connected with DenyMic gives Denied, and not connected gives NotConnected.
			bool ok = Current.Connected && (!on || !DenyMic);
			if (!ok) MicWanted = false;
			// LastMicFailure changes only for open requests; a close leaves the previous reason in
			// place.
			if (on) LastMicFailure = ok ? MicFailure.None : Current.Connected ? MicFailure.Denied : MicFailure.NotConnected;
			Emit(Current.With(micOn: ok && on));
			return Result(ok);
		}

		/// <summary>Resolve a pending open against the intent and the conference as they stand now.</summary>
		public void FinishOpen()
		{
			AwaitableCompletionSource<bool>? held = _opening;
			if (held == null) return;
			// The pending slot is cleared before emitting, so a Changed handler that asks again
			// starts a new request instead of getting Busy.
			_opening = null;
			bool granted = MicWanted && Current.Connected && !DenyMic;
			// Reasons are checked in order: a withdrawn intent reports Cancelled before NotConnected or
			// Denied.
			LastMicFailure = !MicWanted ? MicFailure.Cancelled
				: !Current.Connected ? MicFailure.NotConnected : DenyMic ? MicFailure.Denied : MicFailure.None;
			if (!granted) MicWanted = false;
			Emit(Current.With(micOn: granted));
			// The result is set after the emit, so an awaiting caller already sees the updated
			// Current.
			held.SetResult(in granted);
		}
		public void SetPeerVolume(string identity, float volume) { Volumes[identity] = volume; }
		public void Disconnect()
		{
			MicWanted = false;
			Emit(VoiceSnapshot.Off);
		}

		/// <summary>Test hook: replace the speaking set and emit so membership tests can observe
		/// speaker-only churn (peers and mic state unchanged).</summary>
		public void Speak(params string[] identities) => Emit(Current.With(speaking: identities));

		private static Awaitable Done()
		{
			AwaitableCompletionSource source = new();
			source.SetResult();
			return source.Awaitable;
		}

		/// <summary>
		/// Returns an Awaitable that is already complete, so fixture calls resolve without waiting
		/// a frame.
		/// </summary>
		private static Awaitable<bool> Result(bool ok)
		{
			AwaitableCompletionSource<bool> source = new();
			source.SetResult(in ok);
			return source.Awaitable;
		}
	}
}
