/*
 * 뻔(Bint) variation rules and catalog.
 */

using System;
using System.Collections.Generic;

namespace Fenverel.Domain.Bint;

/*
 * ---- Rule options (variation knobs beyond handSize) ----
 * Score limit on the running total (151): reaching it (when endOnReach) decides
 * the game. Optional passes each round, with the pass direction (passing).
 */
public sealed class BintOptions
{
    /*
     * The total that ends the game. Allowed 50–500.
     */
    public int Limit = 151;

    /*
     * Whether reaching (true) or exceeding (false) the limit ends the game.
     */
    public bool EndOnReach = true;

    /// <summary>
    /// Bounds that Invalid enforces on Limit. FromJson does not clamp, so a parsed limit of 9999 is
    /// kept as is and only Invalid reports it.
    /// </summary>
    public const int LimitMin = 50;
    public const int LimitMax = 500;

    /*
     * Whether passing is on (default). Off: no pass in any round.
     */
    public bool Passing = true;

    /*
     * How many cards each player passes each round. 0 = the number that matches
     * the seat count (4 → 4, otherwise 3); 1–4 otherwise.
     */
    public int PassCount;

    /// <summary>
    /// The upper bound for an explicit PassCount. The lower value 0 is not an error: it selects the
    /// natural count in PassCountFor, so 3 seats get 3 and 4 seats get 4.
    /// </summary>
    public const int PassCountMax = 4;

    /*
     * The rotation cycle (pass-direction pattern). standard = Left→Right(→Across
     * only at 4 seats)→hold; noHold = Left→Right; left/right = always that direction.
     */
    public PassCycle Cycle;

    /*
     * Whether a 뻔 round still passes cards (true) or passes nothing (false).
     */
    public bool FaslPassing = true;

    /*
     * The number of cards a player passes this round: the explicit count when set,
     * else the natural count for the seat count (4 → 4, otherwise 3).
     */
    public int PassCountFor(int seats) =>
        PassCount > 0 ? PassCount : seats == 4 ? 4 : 3;

    /*
     * Doubling by revealing a card (on): a revealed Q♠ or 10♦ counts double.
     * Off: Q♠/10♦ cannot be revealed and score their plain points.
     */
    public bool Doubling = true;

    /*
     * Whether hearts count double when one player revealed both Q♠ and 10♦.
     */
    public bool DoubleHearts = true;

    /*
     * Whether a player may ask 마이너스 before the play. Off: that round it is a
     * normal round.
     */
    public bool Minus = true;

    /*
     * The 마이너스 settlement: success subtracts, failure adds. Allowed 0–50.
     */
    public int MinusReward = 10;
    /// <summary>
    /// The penalty is added on top of the seat's own card points when a 마이너스 ask fails. Score sets
    /// Delta to CardPoints + MinusPenalty, so 23 card points with the default 10 costs 33.
    /// </summary>
    public int MinusPenalty = 10;
    /// <summary>
    /// The shared ceiling for MinusReward and MinusPenalty. Invalid checks both of them against the
    /// range 0–50.
    /// </summary>
    public const int MinusPointsMax = 50;

    /*
     * The amount subtracted from a round with no tricks won. 0 = off. Allowed 0–20.
     */
    public int NoTrickBonus = 5;
    /// <summary>
    /// The ceiling for NoTrickBonus. Score applies the bonus only when it is above 0, the seat took
    /// no tricks, the seat did not ask 마이너스, and nobody made a full collection.
    /// </summary>
    public const int NoTrickMax = 20;

    /*
     * Full collection (on): taking Q♠+10♦+♥x13 subtracts the collection points from
     * the collector and adds them to everyone else. Off: the collection never counts.
     */
    public bool FullCollection = true;

    /*
     * The flat subtract for full collection. Allowed 0–100.
     */
    public int CollectionPoints = 26;

    /// <summary>
    /// The ceiling for CollectionPoints. A value of 0 still marks the Collection and
    /// CollectionVictim kinds in Score, but it moves no points.
    /// </summary>
    public const int CollectionMax = 100;

    /*
     * Time limit of each pass confirmation (seconds).
     */
    public int PassSeconds = 30;

    /// <summary>
    /// The range that Invalid allows for PassSeconds.
    /// </summary>
    public const int PassSecondsMin = 10;
    public const int PassSecondsMax = 120;

    /*
     * Time limit of the window before the play (seconds).
     */
    public int WindowSeconds = 12;

    /// <summary>
    /// The range that Invalid allows for WindowSeconds.
    /// </summary>
    public const int WindowSecondsMin = 5;
    public const int WindowSecondsMax = 60;

    /*
     * Time limit of each play (seconds).
     */
    public int PlaySeconds = 20;

    /// <summary>
    /// The range that Invalid allows for PlaySeconds.
    /// </summary>
    public const int PlaySecondsMin = 5;
    public const int PlaySecondsMax = 60;

    /*
     * Whether a 뻔 round adds every seat's score to the totals (on) or only the
     * runoff seats' scores (off, the default).
     */
    public bool FaslScoresAll;

    /*
     * A copy for changing before the game starts. A shallow copy (MemberwiseClone).
     */
    public BintOptions Clone() => (BintOptions)MemberwiseClone();

    /*
     * A new set with the default rules and the given limit.
     */
    public static BintOptions WithLimit(int limit) => new() { Limit = limit };

    /*
     * True when every rule except the limit is default.
     */
    public bool DefaultBesidesLimit => RulesEqual(this, new(), limit: false, clocks: true);

    /*
     * True when the options are exactly the defaults.
     */
    public bool IsDefault => RulesEqual(this, new(), limit: true, clocks: true);

    /*
     * Whether this set expresses exactly the same rule as `other`, the limit and
     * the three clocks included.
     */
    public bool Same(BintOptions? other) =>
        other != null && RulesEqual(this, other, limit: true, clocks: true);

    /// <summary>
    /// Compares two sets field by field. The limit flag and the clocks flag let a caller leave out
    /// Limit or the three timers; EndOnReach is compared either way. b is dereferenced with !, and
    /// every caller here passes a non-null set: Same tests for null first, and the others pass
    /// new().
    /// </summary>
    private static bool RulesEqual(BintOptions a, BintOptions? b, bool limit, bool clocks)
    {
        if (limit && a.Limit != b!.Limit) return false;
        if (clocks &&
            (a.PassSeconds != b!.PassSeconds ||
             a.WindowSeconds != b.WindowSeconds ||
             a.PlaySeconds != b.PlaySeconds))
            return false;
        // Every option outside the limit and the clocks must appear in this chain. A field left
        // out would make Same, IsDefault and DefaultBesidesLimit treat sets that differ in that
        // field as equal.
        return a.EndOnReach == b!.EndOnReach
            && a.Passing == b.Passing
            && a.PassCount == b.PassCount
            && a.Cycle == b.Cycle
            && a.FaslPassing == b.FaslPassing
            && a.Doubling == b.Doubling
            && a.DoubleHearts == b.DoubleHearts
            && a.Minus == b.Minus
            && a.MinusReward == b.MinusReward
            && a.MinusPenalty == b.MinusPenalty
            && a.NoTrickBonus == b.NoTrickBonus
            && a.FullCollection == b.FullCollection
            && a.CollectionPoints == b.CollectionPoints
            && a.FaslScoresAll == b.FaslScoresAll;
    }

    /// <summary>
    /// Returns the wire key of the first field that is out of range, checked in this fixed order,
    /// or null when every field is in range. Booleans and Cycle have no check because every value
    /// is allowed. Example: Limit 40 with PlaySeconds 3 yields only "limit".
    /// </summary>
    public string? Invalid()
    {
        if (Limit is < LimitMin or > LimitMax) return "limit";
        if (PassCount is < 0 or > PassCountMax) return "passCount";
        if (MinusReward is < 0 or > 50) return "minusReward";
        if (MinusPenalty is < 0 or > 50) return "minusPenalty";
        if (NoTrickBonus is < 0 or > NoTrickMax) return "noTrickBonus";
        if (CollectionPoints is < 0 or > CollectionMax) return "collectionPoints";
        if (PassSeconds is < PassSecondsMin or > PassSecondsMax) return "passSeconds";
        if (WindowSeconds is < WindowSecondsMin or > WindowSecondsMax) return "windowSeconds";
        if (PlaySeconds is < PlaySecondsMin or > PlaySecondsMax) return "playSeconds";
        return null;
    }

    /*
     * Wire names for the cycle.
     */
    public static string CycleWire(PassCycle c) => c switch
    {
        PassCycle.NoHold => "noHold",
        PassCycle.LeftOnly => "left",
        PassCycle.RightOnly => "right",
        _ => "standard",
    };

    /// <summary>
    /// The inverse of CycleWire. Unknown text or null gives null, so FromJson can keep its default.
    /// CycleWire itself writes "standard" for any enum value it does not name.
    /// </summary>
    public static PassCycle? CycleFrom(string? wire) => wire switch
    {
        "standard" => PassCycle.Standard,
        "noHold" => PassCycle.NoHold,
        "left" => PassCycle.LeftOnly,
        "right" => PassCycle.RightOnly,
        _ => null,
    };

    /*
     * The options as a wire JSON object.
     */
    public JsonObject ToJson() =>
        new()
        {
            { "limit", Limit },
            { "endOnReach", EndOnReach },
            { "passing", Passing },
            { "passCount", PassCount },
            { "passCycle", CycleWire(Cycle) },
            { "faslPassing", FaslPassing },
            { "doubling", Doubling },
            { "doubleHearts", DoubleHearts },
            { "minus", Minus },
            { "minusReward", MinusReward },
            { "minusPenalty", MinusPenalty },
            { "noTrickBonus", NoTrickBonus },
            { "fullCollection", FullCollection },
            { "collectionPoints", CollectionPoints },
            { "faslScoresAll", FaslScoresAll },
            { "passSeconds", PassSeconds },
            { "windowSeconds", WindowSeconds },
            { "playSeconds", PlaySeconds },
        };

    /*
     * The same object as a plain map.
     */
    public Dictionary<string, object?> ToMap()
    {
        // The map is built from ToJson, so the two forms always carry the same keys in the same
        // order.
        var map = new Dictionary<string, object?>();
        foreach (var kv in ToJson()) map[kv.Key] = kv.Value;
        return map;
    }

    /*
     * Absent or garbled fields fall back to the defaults.
     */
    public static BintOptions FromJson(object? json)
    {
        // Starts from the defaults. Each field below passes its current default as the fallback,
        // so an absent or mistyped key changes nothing.
        var o = new BintOptions();
        Func<string, object?> get;
        // Two input shapes are accepted: a JsonObject or a string-keyed dictionary. Anything else,
        // null included, returns the untouched defaults.
        if (json is JsonObject jo)
            get = key => jo[key];
        else if (json is IDictionary<string, object?> map)
            get = key => map.TryGetValue(key, out var v) ? v : null;
        else
            return o;
        // Nothing here checks ranges; run Invalid on the result to reject values such as a limit
        // of 20.
        o.Limit = Int(get("limit"), o.Limit);
        o.EndOnReach = Bool(get("endOnReach"), o.EndOnReach);
        o.Passing = Bool(get("passing"), o.Passing);
        o.PassCount = Int(get("passCount"), o.PassCount);
        // A non-string value or an unknown cycle name leaves the default cycle in place.
        o.Cycle = CycleFrom(get("passCycle") as string) ?? o.Cycle;
        o.FaslPassing = Bool(get("faslPassing"), o.FaslPassing);
        o.Doubling = Bool(get("doubling"), o.Doubling);
        o.DoubleHearts = Bool(get("doubleHearts"), o.DoubleHearts);
        o.Minus = Bool(get("minus"), o.Minus);
        o.MinusReward = Int(get("minusReward"), o.MinusReward);
        o.MinusPenalty = Int(get("minusPenalty"), o.MinusPenalty);
        o.NoTrickBonus = Int(get("noTrickBonus"), o.NoTrickBonus);
        o.FullCollection = Bool(get("fullCollection"), o.FullCollection);
        o.CollectionPoints = Int(get("collectionPoints"), o.CollectionPoints);
        o.FaslScoresAll = Bool(get("faslScoresAll"), o.FaslScoresAll);
        o.PassSeconds = Int(get("passSeconds"), o.PassSeconds);
        o.WindowSeconds = Int(get("windowSeconds"), o.WindowSeconds);
        o.PlaySeconds = Int(get("playSeconds"), o.PlaySeconds);
        return o;
    }

    // Ints arrive as long or double depending on the JSON parser; accept whole
    // doubles too.
    private static int Int(object? x, int fallback) => x switch
    {
        long l => (int)l,
        int i => i,
        double d when Math.Abs(d - Math.Round(d)) < 1e-9 => (int)Math.Round(d),
        _ => fallback,
    };

    /// <summary>
    /// Only a real bool is taken. The string "true" or the number 1 both keep the fallback.
    /// </summary>
    private static bool Bool(object? x, bool fallback) => x is bool b ? b : fallback;
}
