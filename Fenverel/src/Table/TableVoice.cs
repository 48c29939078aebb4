/*
 * Turns a VoiceLine into a spoken or written call. Say speaks recorded parts when Parts returns
 * them and otherwise speaks the written text. Parts needs Arabic and recorded voice, a clip mapped
 * by Clip and present in the announcer, and puts the seat's name clip first when NameVoice already
 * holds it. PrefetchNames warms those name clips so later calls can include them.
 */
using Fenverel.Core.Audio;
using Fenverel.Domain;

namespace Fenverel.Table
{
    /// <summary>
    /// Voice cues: recorded clips when the player's settings and the locale allow them,
    /// text otherwise.
    /// </summary>
    public static class TableVoice
    {
        /// <summary>
        /// Names that will be spoken become clips once, ahead of time, so a call with a
        /// player's name can be spoken with the name.
        /// </summary>
        public static void PrefetchNames(int seats)
        {
            // Name clips are only fetched when Parts could use them.
            if (!Announcer.Arabic || !Announcer.RecordedVoice) return;
            var seatList = SeatCast.Seats(seats);
            var names = new string[seatList.Length];
            for (int n = 0; n < seatList.Length; n++)
                names[n] = seatList[n]?.DisplayName;
            NameVoice.Prefetch(names);
        }

        public static void Say(VoiceLine line, int seats)
        {
            // Nothing is spoken or queued before the announcer is ready.
            if (!Announcer.Ready) return;
            var parts = Parts(line, seats);
            if (parts != null) { Announcer.SayParts(parts); return; }
            Announcer.Say(Text(line, seats));
        }

        /// The recorded parts for a call, in speaking order, or null when the call stays written.
        public static VoicePart[] Parts(VoiceLine line, int seats)
        {
            if (!Announcer.Arabic || !Announcer.RecordedVoice) return null;
            var clip = Clip(line);
            if (clip == null || !Announcer.HasClip(clip)) return null;
            var call = VoicePart.Recording(clip, Text(line, seats));
            var name = NameVoice.Cached(SeatCast.At(seats, line.Seat).DisplayName);
            if (name == null) return new[] { call };            // still being fetched: the call goes
                                                                // without the name this time
            return new[] { VoicePart.Played(name, rest: 0.1f), call };
        }

        /// <summary>The recorded clip an event speaks, or null when it has no recorded voice.</summary>
        public static string Clip(VoiceLine line)
        {
            switch (line.Kind)
            {
                case VoiceLineKind.Descent: return "vo_descent";
                case VoiceLineKind.Kan: return "vo_kan";
                case VoiceLineKind.Hand: return "vo_hand";
                case VoiceLineKind.HandColor: return "vo_hand_color";
                case VoiceLineKind.HandSuit: return "vo_hand_suit";
                case VoiceLineKind.Shofoh: return "vo_shofoh";
                case VoiceLineKind.ShofohColor: return "vo_shofoh_color";
                case VoiceLineKind.ShofohSuit: return "vo_shofoh_suit";
                case VoiceLineKind.TwoLeft: return "vo_two_left";
                case VoiceLineKind.OneLeft: return "vo_one_left";
                default: return null;
            }
        }

        /// <summary>The written form: the spoken wording when there is one, the call's own text otherwise.</summary>
        public static string Text(VoiceLine line, int seats)
        {
            // Keys must start with "voice.": "voice.x" looks for "voice_spoken.x" and falls back
            // to the key itself when no spoken wording exists.
            var spoken = "voice_spoken." + line.Key.Substring("voice.".Length);
            if (!line.Named) return Core.Loc.Loc.Tr(Core.Loc.Loc.Has(spoken) ? spoken : line.Key);
            var p = SeatCast.At(seats, line.Seat);
            // A named line appends the seat's G suffix to either key and passes the display name
            // as the argument.
            var named = spoken + p.G;
            return Core.Loc.Loc.Tr(Core.Loc.Loc.Has(named) ? named : line.Key + p.G, p.DisplayName);
        }
    }
}
