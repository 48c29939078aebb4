/*
 * Team standings from per-seat totals. As in FenverelRules.Outcome, the lowest total leads: seats
 * rank by team total, then own total, then seat; teams rank in the order their first seat does.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Domain.Pairs;

public static class TeamScoring
{
    /// <summary>Each team's sum, indexed by team.</summary>
    public static int[] Totals(TeamLayout teams, IReadOnlyList<int> seatTotals)
    {
        var t = new int[teams.TeamCount];
        for (int s = 0; s < seatTotals.Count; s++) t[teams.TeamOf(s)] += seatTotals[s];
        return t;
    }

    /// <summary>Seats best first, the same order FenverelRules.Outcome gives.</summary>
    public static int[] SeatRanking(TeamLayout teams, IReadOnlyList<int> seatTotals)
    {
        int[] team = Totals(teams, seatTotals);
        var seats = new int[seatTotals.Count];
        for (int i = 0; i < seats.Length; i++) seats[i] = i;
        Array.Sort(seats, (a, b) => team[teams.TeamOf(a)].CompareTo(team[teams.TeamOf(b)]) is var byTeam && byTeam != 0
            ? byTeam
            : seatTotals[a].CompareTo(seatTotals[b]) is var bySeat && bySeat != 0 ? bySeat : a.CompareTo(b));
        return seats;
    }

    /// <summary>Team indices best first.</summary>
    public static int[] Ranking(TeamLayout teams, IReadOnlyList<int> seatTotals)
    {
        var order = new List<int>();
        foreach (int s in SeatRanking(teams, seatTotals))
            if (!order.Contains(teams.TeamOf(s))) order.Add(teams.TeamOf(s));
        return order.ToArray();
    }

    /// <summary>Each team's final place, 1 for the best, indexed by team; no two teams share one.</summary>
    public static int[] Places(TeamLayout teams, IReadOnlyList<int> seatTotals)
    {
        var p = new int[teams.TeamCount];
        int[] order = Ranking(teams, seatTotals);
        for (int i = 0; i < order.Length; i++) p[order[i]] = i + 1;
        return p;
    }

    /// <summary>Standing during play, indexed by team: one plus the teams with a strictly lower total, so ties share.</summary>
    public static int[] LivePlaces(TeamLayout teams, IReadOnlyList<int> seatTotals)
    {
        int[] t = Totals(teams, seatTotals);
        var p = new int[t.Length];
        for (int i = 0; i < t.Length; i++)
        {
            p[i] = 1;
            for (int j = 0; j < t.Length; j++)
                if (t[j] < t[i]) p[i]++;
        }
        return p;
    }

    /// <summary>Zero-based place of the seat's team.</summary>
    public static int PlaceOfSeat(TeamLayout teams, IReadOnlyList<int> seatTotals, int seat) =>
        Array.IndexOf(Ranking(teams, seatTotals), teams.TeamOf(seat));
}
