/*
 * Pairs-mode table rules: the seat and round counts a pairs table offers, the team of a seat
 * (partners sit across, seat s with seat s + seats/2, as FenverelConfig.TeamOf), and the wire
 * name of a table mode.
 */
namespace Fenverel.Domain.Pairs;

public static class PairRules
{
    public static int[] SeatOptions { get; } = { 4, 6 };

    public static int[] RoundOptions { get; } = { 5, 7, 9 };

    public static bool Supports(int seats) => System.Array.IndexOf(SeatOptions, seats) >= 0;

    public static int TeamCount(int seats) => seats / 2;

    public static int TeamOf(int seat, int seats) => seat % TeamCount(seats);

    public static string Wire(TableMode mode) => mode == TableMode.Pairs ? "pairs" : "solo";

    /// <summary>Only "pairs" is a pairs table; anything else, null included, is solo.</summary>
    public static TableMode Parse(string wire) => wire == "pairs" ? TableMode.Pairs : TableMode.Solo;
}
