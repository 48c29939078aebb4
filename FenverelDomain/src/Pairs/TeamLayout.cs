/*
 * Which team each seat plays for. Opposite seats partners across the table, the layout of every
 * pairs table; From takes the per-seat team list a server sends.
 */
using System.Collections.Generic;

namespace Fenverel.Domain.Pairs;

public sealed class TeamLayout
{
    private readonly int[] _teamOf;

    private TeamLayout(int[] teamOf)
    {
        _teamOf = teamOf;
        foreach (int t in teamOf)
            if (t + 1 > TeamCount) TeamCount = t + 1;
    }

    public static TeamLayout Opposite(int seats)
    {
        var teams = new int[seats];
        for (int s = 0; s < seats; s++) teams[s] = PairRules.TeamOf(s, seats);
        return new TeamLayout(teams);
    }

    /// <summary>Null teams (a table without pairs) give null.</summary>
    public static TeamLayout From(IReadOnlyList<int> teams) => teams == null ? null : new TeamLayout(Lists.CopyOf(teams));

    public int SeatCount => _teamOf.Length;

    public int TeamCount { get; }

    public int TeamOf(int seat) => _teamOf[seat];

    public bool SameTeam(int a, int b) => _teamOf[a] == _teamOf[b];

    /// <summary>The team's seats in seat order.</summary>
    public IReadOnlyList<int> Members(int team)
    {
        var m = new List<int>();
        for (int s = 0; s < _teamOf.Length; s++)
            if (_teamOf[s] == team) m.Add(s);
        return m;
    }

    /// <summary>The next seat round the table on the same team; the seat itself when it has no partner.</summary>
    public int PartnerOf(int seat)
    {
        for (int i = 1; i < _teamOf.Length; i++)
        {
            int s = (seat + i) % _teamOf.Length;
            if (_teamOf[s] == _teamOf[seat]) return s;
        }
        return seat;
    }
}
