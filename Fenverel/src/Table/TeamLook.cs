/*
 * Supplies the shared look of two-against-two play: a colour and letter per team, circular team
 * discs, rings and a partner tag on seat avatars, the score strip and overlapping team faces.
 * Every colour and letter goes through the clamped Color and Letter lookups, so any team index
 * yields one of three looks. Scores and rankings come from TeamScoring over the game state, and
 * names and avatars come from SeatCast by seat index.
 */
using System.Collections.Generic;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// Everything about TWO AGAINST TWO that the rest of the cast shares: the meaning of team
    /// 0/1/2, how a team is tinted and named, the small coloured disc worn as an avatar mark, the
    /// score strip on the frame, and the avatars of a team side by side.
    public static class TeamLook
    {
        /// The displayed order: team 0 = teal, 1 = orange, 2 = violet.
        private static readonly Color[] Colors =
        {
            new Color32(0x3E, 0xC6, 0xC0, 0xFF),
            new Color32(0xF2, 0xA3, 0x3C, 0xFF),
            new Color32(0xA9, 0x7C, 0xF5, 0xFF),
        };

        /// <summary>
        /// Out-of-range teams are clamped: -1 is drawn as team 0, and 5 as team 2.
        /// </summary>
        public static Color Color(int team) => Colors[Mathf.Clamp(team, 0, Colors.Length - 1)];
        /// <summary>
        /// Clamps the same way, so only the keys pairs.letter_0 to pairs.letter_2 are ever looked
        /// up.
        /// </summary>
        public static string Letter(int team) => H.T("pairs.letter_" + Mathf.Clamp(team, 0, Colors.Length - 1));
        public static string Name(int team) => H.T("pairs.team", Letter(team));

        /// A disc the team's colour with its letter.
        public static VisualElement Disc(int team, float size)
        {
            // A corner radius of half the size turns the square into a circle; an 18-wide disc
            // gets a letter about 9.9 high.
            var d = Kk.Solid(Color(team), size / 2f, KkColors.BgDeep, 1.5f);
            d.style.width = size;
            d.style.height = size;
            d.style.flexShrink = 0;
            var l = Kk.Text(Letter(team), size * 0.55f, KkFont.BodyBold, KkColors.BgDeep, TextAnchor.MiddleCenter);
            Kk.Fill(l);
            d.Add(l);
            return d;
        }

        /// Mark one seat's avatar: a team-coloured ring behind it and a disc at its top corner. The
        /// partner is labelled in words as well, with a thicker ring.
        public static void DecorateSeat(VisualElement seat, int team, bool partner)
        {
            // A 60-by-60 box with radius 30 is a clear circle whose border carries the team
            // colour, 3 thick for the partner and 2 otherwise.
            var ring = Kk.Solid(new Color32(0, 0, 0, 0), 30, Color(team), partner ? 3 : 2);
            Kk.Abs(ring, 20, 0, 60, 60);
            // Ignores the pointer so taps still reach the seat beneath.
            ring.pickingMode = PickingMode.Ignore;
            seat.Add(ring);

            var disc = Disc(team, 18);
            // Tucked under the top corner rather than over the eyes of the crop.
            Kk.Abs(disc, 16, -2, 18, 18);
            disc.pickingMode = PickingMode.Ignore;
            seat.Add(disc);

            if (!partner) return;
            var tag = H.Capsule(Color(team));
            H.Pad(tag, 6, 0, 6, 1);
            tag.style.flexDirection = FlexDirection.Row;
            tag.Add(H.Text(H.T("pairs.partner"), 8.5f, KkFont.BodyBold, KkColors.BgDeep));
            // The strip spans 0 to 100 and centres the tag at 50, the same centre as the ring,
            // which spans 20 to 80.
            var strip = Kk.Box(null);
            strip.style.position = Position.Absolute;
            strip.style.left = 0;
            strip.style.width = 100;
            strip.style.top = 6;
            strip.style.flexDirection = FlexDirection.Row;
            strip.style.justifyContent = Justify.Center;
            strip.pickingMode = PickingMode.Ignore;
            strip.Add(tag);
            seat.Add(strip);
        }

        /// The running scores on the frame: each team's round score with its game total in brackets.
        public static VisualElement RoundStrip(TeamLayout teams, FenverelState g)
        {
            // Both totals are indexed by team, so the loop reads round[t] and game[t] for t from 0
            // to TeamCount - 1.
            var round = TeamScoring.Totals(teams, g.RoundScores);
            var game = TeamScoring.Totals(teams, g.Totals);
            var row = H.Row();
            for (int t = 0; t < teams.TeamCount; t++)
            {
                // Gaps go only between pills, never before the first.
                if (t > 0) row.Add(H.Gap(6, 0));
                var pill = H.Glass(999, KkColors.GlassDark, Color(t));
                H.Pad(pill, 4, 2, 10, 3);
                pill.Add(Disc(t, 16));
                pill.Add(H.Gap(5, 0));
                // A negative round score is worth a colour.
                var current = H.Text(H.Signed(round[t]), 13, KkFont.BodyBold,
                    round[t] < 0 ? KkColors.StateSuccess : KkColors.TextPrimary);
                pill.Add(current);
                pill.Add(H.Gap(5, 0));
                pill.Add(H.Text("(" + H.Num(game[t]) + ")", 10, KkFont.BodyMedium, KkColors.TextSecondary));
                row.Add(pill);
            }
            return row;
        }

        /// "A and B" — who is on this team.
        public static string Partners(TeamLayout teams, int team, int seatCount)
        {
            // Only the first two members are named, so the team must have at least two.
            var members = teams.Members(team);
            return H.T("pairs.and", SeatCast.At(seatCount, members[0]).DisplayName,
                SeatCast.At(seatCount, members[1]).DisplayName);
        }

        /// The team's avatars side by side, overlapping slightly, each in a team-coloured ring.
        public static VisualElement Faces(TeamLayout teams, int team, int seatCount, float size)
        {
            var row = H.Row();
            var members = teams.Members(team);
            for (int i = 0; i < members.Count; i++)
            {
                var ring = Kk.Solid(KkColors.BgDeep, size / 2f + 2, Color(team), 2);
                ring.style.width = size + 4;
                ring.style.height = size + 4;
                ring.style.alignItems = Align.Center;
                ring.style.justifyContent = Justify.Center;
                // Each face after the first moves left by 22% of the size, 8.8 for a 40-wide face,
                // so the rings overlap.
                if (i > 0) ring.style.marginLeft = -size * 0.22f;
                ring.Add(H.Avatar(SeatCast.At(seatCount, members[i]).Avatar, size));
                row.Add(ring);
            }
            return row;
        }

        /// <summary>
        /// Ranks by game totals, not by the current round's scores.
        /// </summary>
        public static IReadOnlyList<int> Ranking(TeamLayout teams, FenverelState g) => TeamScoring.Ranking(teams, g.Totals);
    }
}
