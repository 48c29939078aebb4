/*
 * Converts game values to and from trees of JsonObject maps, lists and scalars. Encoders build
 * maps keyed by wire names, and decoders read them back through the lenient casts at the bottom
 * (Int, Long, List, Ints, Bools, IntLists, Map). Enums are written by Name and read by ByName,
 * which uses each name's position in the matching name array. A config is written as its core
 * fields plus only the RuleKeys entries that differ from the Solo or Pairs defaults, which the
 * teams flag selects; ConfigFrom fills absent rules from that same default set, and WithRules
 * merges overrides by passing a config through both. A state embeds the encoded config and its
 * events, so StateFrom calls ConfigFrom and EventFrom. Move decoding returns null on bad input,
 * while state and event decoding throw when a required field is missing.
 */
namespace Fenverel.Domain;

using System;
using System.Collections.Generic;

// The JSON wire format for configs, game states, moves and events.
//
// Every function is a pure value-in / value-out, nothing else. The grammar is
// string / int / bool / null / list / map.
//
// Enum wire names are assigned HERE, in each enum's declaration order (MeldKind { set, run },
// HandTier { plain, color, suit }, RoundEnding { dead, kan, hand, shofoh }, TurnPhase
// seven-in-order, HandEnding seven-in-order). Decode on an unknown name is an error (ByName).
public static class FenverelCodec
{
    /// <summary>
    /// Each array's index is the enum's numeric value, because ByName's result is cast straight to
    /// the enum; reordering an array or the enum changes what every stored name decodes to.
    /// </summary>
    static readonly string[] MeldKindNames = new[] { "set", "run" };
    static readonly string[] HandTierNames = new[] { "plain", "color", "suit" };
    static readonly string[] RoundEndingNames = new[] { "dead", "kan", "hand", "shofoh" };
    static readonly string[] TurnPhaseNames =
        new[] { "draw", "act", "declare", "greed", "roundOver", "matchOver", "kasho" };
    /// <summary>
    /// Seven names, one for each arm of Name(HandEnding); a name written there but absent here
    /// would throw on decode.
    /// </summary>
    static readonly string[] HandEndingNames =
        new[] { "kan", "hand", "handColor", "handSuit", "shofoh", "shofohColor", "shofohSuit" };

    /// <summary>
    /// Every kind other than Set is written as run, which matches the two-entry MeldKindNames.
    /// </summary>
    public static string Name(MeldKind k) => k == MeldKind.Set ? "set" : "run";
    /// <summary>
    /// The last arm is a catch-all, so every tier other than Color and Plain is written as suit.
    /// </summary>
    public static string Name(HandTier t) => t switch { HandTier.Color => "color", HandTier.Plain => "plain", _ => "suit" };
    /// <summary>
    /// Dead, Kan and Hand are matched explicitly, and every other value is written as shofoh, the
    /// last entry of RoundEndingNames.
    /// </summary>
    public static string Name(RoundEnding e) => e switch
    {
        RoundEnding.Dead => "dead",
        RoundEnding.Kan => "kan",
        RoundEnding.Hand => "hand",
        _ => "shofoh",
    };
    /// <summary>
    /// Kasho is matched before the catch-all, so only MatchOver, or any phase not listed, is
    /// written as matchOver; each string must equal an entry in TurnPhaseNames for decoding to find
    /// it.
    /// </summary>
    public static string Name(TurnPhase p) => p switch
    {
        TurnPhase.Draw => "draw",
        TurnPhase.Act => "act",
        TurnPhase.Declare => "declare",
        TurnPhase.Greed => "greed",
        TurnPhase.RoundOver => "roundOver",
        TurnPhase.Kasho => "kasho",
        _ => "matchOver",
    };
    /// <summary>
    /// The seven strings are the same ones HandEndingNames lists, so EventFrom can read back a
    /// handDeclared event written by Event.
    /// </summary>
    public static string Name(HandEnding e) => e switch
    {
        HandEnding.Kan => "kan",
        HandEnding.Hand => "hand",
        HandEnding.HandColor => "handColor",
        HandEnding.HandSuit => "handSuit",
        HandEnding.Shofoh => "shofoh",
        HandEnding.ShofohColor => "shofohColor",
        _ => "shofohSuit",
    };

    /// <summary>
    /// Linear search that returns the position of the match; for example "hand" in RoundEndingNames
    /// gives 2. A value that is not a string, including a missing field read as null, throws
    /// FormatException, and a string not in the array throws ArgumentException.
    /// </summary>
    static int ByName(string[] names, object value)
    {
        var s = value as string ?? throw new FormatException("Expected an enum name");
        for (var i = 0; i < names.Length; i++)
            if (names[i] == s) return i;
        throw new ArgumentException("No enum value with that name: " + s);
    }

    // ---- config -----------------------------------------------------------

    static KeyValuePair<string, Func<FenverelConfig, object>> Rule(string key, Func<FenverelConfig, object> get) =>
        new(key, get);

    // The rules, in a fixed order. teams and kasho are deliberately not rules.
    public static readonly IReadOnlyList<KeyValuePair<string, Func<FenverelConfig, object>>> RuleKeys =
        new List<KeyValuePair<string, Func<FenverelConfig, object>>>
        {
            Rule("minDescentPoints", c => c.MinDescentPoints),
            Rule("minDescentRuns", c => c.MinDescentRuns),
            Rule("descentOutbid", c => c.DescentOutbid),
            Rule("descentNeedsTakenCard", c => c.DescentNeedsTakenCard),
            Rule("minHandToTakeAfterDescent", c => c.MinHandToTakeAfterDescent),
            Rule("neverDescendedPenalty", c => c.NeverDescendedPenalty),
            Rule("goOutCredit", c => c.GoOutCredit),
            Rule("handMultiplier", c => c.HandMultiplier),
            Rule("kanCredit", c => c.KanCredit),
            Rule("kanNeverDescendedPenalty", c => c.KanNeverDescendedPenalty),
            Rule("handColorCredit", c => c.HandColorCredit),
            Rule("handColorNeverDescendedPenalty", c => c.HandColorNeverDescendedPenalty),
            Rule("handColorMultiplier", c => c.HandColorMultiplier),
            Rule("handSuitCredit", c => c.HandSuitCredit),
            Rule("handSuitNeverDescendedPenalty", c => c.HandSuitNeverDescendedPenalty),
            Rule("handSuitMultiplier", c => c.HandSuitMultiplier),
            Rule("shofohPlainCredit", c => c.ShofohPlainCredit),
            Rule("shofohPlainNeverDescendedPenalty", c => c.ShofohPlainNeverDescendedPenalty),
            Rule("shofohColorCredit", c => c.ShofohColorCredit),
            Rule("shofohColorNeverDescendedPenalty", c => c.ShofohColorNeverDescendedPenalty),
            Rule("shofohSuitCredit", c => c.ShofohSuitCredit),
            Rule("shofohSuitNeverDescendedPenalty", c => c.ShofohSuitNeverDescendedPenalty),
            Rule("layoffableCardPenalty", c => c.LayoffableCardPenalty),
            Rule("usedRightCardPenalty", c => c.UsedRightCardPenalty),
            Rule("bothPenaltiesCombined", c => c.BothPenaltiesCombined),
            Rule("greedPlainBonus", c => c.GreedPlainBonus),
            Rule("greedColorBonus", c => c.GreedColorBonus),
            Rule("greedSuitBonus", c => c.GreedSuitBonus),
        };

    // The mode-appropriate defaults. Pairs differs from Solo only in teams.
    static readonly FenverelConfig SoloDefaults = new FenverelConfig(4, null, 14, null, 5, 85, 2, 1, true, 3, 200,
        null, 2, null, 100, null, 400, null, null, 800, null, null, 200, null, 400, null, 800,
        null, null, null, null, null, null, false, 15, 45, false);
    /// <summary>
    /// Uses the same positional arguments as SoloDefaults except the teams flag, so Config treats
    /// rule values the same way in both modes.
    /// </summary>
    static readonly FenverelConfig PairsDefaults = new FenverelConfig(4, null, 14, null, 5, 85, 2, 1, true, 3, 200,
        null, 2, null, 100, null, 400, null, null, 800, null, null, 200, null, 400, null, 800,
        null, null, null, null, null, null, true, 15, 45, false);
    /// <summary>
    /// Config and ConfigFrom both choose the defaults by the teams flag, so a config is compared
    /// against and restored from the same default set.
    /// </summary>
    static FenverelConfig ModeDefaults(bool teams) => teams ? PairsDefaults : SoloDefaults;

    // Whether a key names a rule. `teams` and `kasho` do not.
    public static bool IsRuleKey(string key)
    {
        // Scans all the rule entries in order; string equality here is ordinal and case-sensitive,
        // so "HandMultiplier" is not a rule key.
        foreach (var r in RuleKeys)
            if (r.Key == key) return true;
        return false;
    }

    // Encode the core fields, teams and kasho, plus only the rules that differ from the
    // mode's defaults.
    public static JsonObject Config(FenverelConfig c)
    {
        // These keys are written whatever their values, so the output always carries them; only
        // the loop below filters by default.
        var m = new JsonObject
        {
            ["seatCount"] = c.SeatCount, ["deckCount"] = c.DeckCount,
            ["handSize"] = c.HandSize, ["rounds"] = c.Rounds,
            ["turnDurationSeconds"] = c.TurnDurationSeconds,
            ["teams"] = c.Teams, ["kasho"] = c.Kasho,
        };
        // The defaults come from the config's own teams flag, the same value written above, so
        // ConfigFrom picks the same set when it reads this map back.
        var defaults = ModeDefaults(c.Teams);
        foreach (var r in RuleKeys)
        {
            // The getters return boxed values, so the static Equals compares by value: a boxed 3
            // equals another boxed 3, and two nulls are equal. A rule that matches its default is
            // left out, and one that differs, including one set where the default is null, is
            // written with its value.
            var v = r.Value(c);
            if (!Equals(v, r.Value(defaults))) m[r.Key] = v;
        }
        return m;
    }

    // Decode what Config encoded. A missing field means its default. Unknown
    // keys are ignored, so a snapshot from a newer build still loads.
    public static FenverelConfig ConfigFrom(JsonObject j)
    {
        // teams is read first because it selects the default set for every rule below; a missing
        // or non-bool value means Solo.
        var teams = j["teams"] is bool tb ? tb : false;
        var d = ModeDefaults(teams);
        // Rules with a `?? d.` fallback take the mode default when absent, rules read by a bare
        // Int come back null when absent or not numeric, and core fields fall back to fixed
        // numbers. ReconnectGraceSeconds is not read from the JSON and is always 45, and Kasho
        // is true only for a JSON true.
        return new FenverelConfig(
            seatCount: Int(j["seatCount"]) ?? 4,
            deckCount: Int(j["deckCount"]),
            handSize: Int(j["handSize"]) ?? 14,
            rounds: Int(j["rounds"]) ?? 5,
            minDescentPoints: Int(j["minDescentPoints"]) ?? d.MinDescentPoints,
            minDescentRuns: Int(j["minDescentRuns"]) ?? d.MinDescentRuns,
            descentOutbid: Int(j["descentOutbid"]) ?? d.DescentOutbid,
            descentNeedsTakenCard: j["descentNeedsTakenCard"] is bool db ? db : d.DescentNeedsTakenCard,
            minHandToTakeAfterDescent: Int(j["minHandToTakeAfterDescent"]) ?? d.MinHandToTakeAfterDescent,
            neverDescendedPenalty: Int(j["neverDescendedPenalty"]) ?? d.NeverDescendedPenalty,
            goOutCredit: Int(j["goOutCredit"]),
            handMultiplier: Int(j["handMultiplier"]) ?? d.HandMultiplier,
            kanCredit: Int(j["kanCredit"]),
            kanNeverDescendedPenalty: Int(j["kanNeverDescendedPenalty"]) ?? d.KanNeverDescendedPenalty,
            handColorCredit: Int(j["handColorCredit"]),
            handColorNeverDescendedPenalty: Int(j["handColorNeverDescendedPenalty"]) ?? d.HandColorNeverDescendedPenalty,
            handColorMultiplier: Int(j["handColorMultiplier"]),
            handSuitCredit: Int(j["handSuitCredit"]),
            handSuitNeverDescendedPenalty: Int(j["handSuitNeverDescendedPenalty"]) ?? d.HandSuitNeverDescendedPenalty,
            handSuitMultiplier: Int(j["handSuitMultiplier"]),
            shofohPlainCredit: Int(j["shofohPlainCredit"]),
            shofohPlainNeverDescendedPenalty: Int(j["shofohPlainNeverDescendedPenalty"]) ?? d.ShofohPlainNeverDescendedPenalty,
            shofohColorCredit: Int(j["shofohColorCredit"]),
            shofohColorNeverDescendedPenalty: Int(j["shofohColorNeverDescendedPenalty"]) ?? d.ShofohColorNeverDescendedPenalty,
            shofohSuitCredit: Int(j["shofohSuitCredit"]),
            shofohSuitNeverDescendedPenalty: Int(j["shofohSuitNeverDescendedPenalty"]) ?? d.ShofohSuitNeverDescendedPenalty,
            layoffableCardPenalty: Int(j["layoffableCardPenalty"]),
            usedRightCardPenalty: Int(j["usedRightCardPenalty"]),
            bothPenaltiesCombined: Int(j["bothPenaltiesCombined"]),
            greedPlainBonus: Int(j["greedPlainBonus"]),
            greedColorBonus: Int(j["greedColorBonus"]),
            greedSuitBonus: Int(j["greedSuitBonus"]),
            teams: teams,
            turnDurationSeconds: Int(j["turnDurationSeconds"]) ?? 15,
            reconnectGraceSeconds: 45,
            kasho: j["kasho"] is bool kb && kb);
    }

    // Merge a room's custom rules over a config. `overrides` holds only keys a player
    // set; keys that are not rules (teams, kasho, unknown keys) are ignored.
    public static FenverelConfig WithRules(
        FenverelConfig? c, IEnumerable<KeyValuePair<string, object?>>? overrides)
    {
        // If either argument is null, c is returned as given, so a null config comes back as null.
        if (c == null || overrides == null) return c!;
        // merged is created only at the first real rule key, so overrides that hold only non-rule
        // keys return the same instance without an encode and decode.
        JsonObject? merged = null;
        foreach (var o in overrides)
        {
            if (o.Key == null || !IsRuleKey(o.Key)) continue;
            // Encoding first gives a map that already holds teams and kasho, so both keep their
            // values even though overrides for them are skipped.
            merged ??= Config(c);
            // The raw value is stored and converted later by ConfigFrom: a number becomes an int
            // through Int, while null or a non-number reads as missing and gets that field's
            // fallback. Example: overrides {teams: true, handMultiplier: 3} skip teams and return
            // c with HandMultiplier 3. When a key repeats, the last value wins.
            merged[o.Key] = o.Value;
        }
        return merged == null ? c : ConfigFrom(merged);
    }

    // Boxes an optional int, keeping a missing value as null.
    static object? Nullable(int? v) => v == null ? null : v.Value;

    // ---- state ------------------------------------------------------------

    public static JsonObject State(FenverelState s)
    {
        // Each meld becomes a map with the keys id, kind, cards and owner, the same keys StateFrom
        // reads back; the kind is written as its name.
        var melds = new List<object>(s.Melds.Count);
        foreach (var m in s.Melds)
            melds.Add(new JsonObject
            {
                ["id"] = m.Id, ["kind"] = Name(m.Kind),
                ["cards"] = m.Cards, ["owner"] = m.Owner,
            });
        // A missing shofohTier is written as an explicit null, and StateFrom checks for null
        // before calling ByName.
        var endings = new List<object>(s.RoundEndings.Count);
        foreach (var r in s.RoundEndings)
            endings.Add(new JsonObject
            {
                ["ending"] = Name(r.Ending), ["tier"] = Name(r.Tier),
                ["shofohTier"] = r.ShofohTier == null ? null : Name(r.ShofohTier.Value),
            });
        // Events use the same Event encoder as the event stream, so EventFrom decodes both.
        var events = new List<object>(s.Events.Count);
        foreach (var e in s.Events) events.Add(Event(e));
        // Optional ints go through Nullable, so an absent value is a JSON null rather than a
        // number; endingTier is not optional and is always written as a name.
        return new JsonObject
        {
            ["config"] = Config(s.Config),
            ["rngWords"] = s.RngWords,
            ["stock"] = s.Stock, ["discard"] = s.Discard,
            ["discardFromSeat"] = s.DiscardFromSeat,
            ["hands"] = s.Hands,
            ["melds"] = melds, ["nextMeldId"] = s.NextMeldId,
            ["laid"] = s.Laid, ["currentSeat"] = s.CurrentSeat,
            ["phase"] = Name(s.Phase), ["pendingTake"] = Nullable(s.PendingTake),
            ["tookThisTurn"] = s.TookThisTurn, ["takenFrom"] = Nullable(s.TakenFrom),
            ["rightCardCharged"] = s.RightCardCharged, ["hasPlayed"] = s.HasPlayed,
            ["descentLocked"] = s.DescentLocked, ["shofohSeat"] = Nullable(s.ShofohSeat),
            ["shofohTier"] = s.ShofohTier == null ? null : Name(s.ShofohTier.Value),
            ["descended"] = s.Descended,
            ["dealerOwesThrow"] = s.DealerOwesThrow, ["discardLocked"] = s.DiscardLocked,
            ["descentValues"] = s.DescentValues,
            ["descendedThisTurn"] = s.DescendedThisTurn, ["takeReturned"] = s.TakeReturned,
            ["penalties"] = s.Penalties,
            ["round"] = s.Round, ["roundScores"] = s.RoundScores,
            ["totals"] = s.Totals, ["roundHistory"] = s.RoundHistory,
            ["roundEndings"] = endings, ["roundWinner"] = Nullable(s.RoundWinner),
            ["ending"] = s.Ending == null ? null : Name(s.Ending.Value),
            ["endingTier"] = Name(s.EndingTier),
            ["greedTarget"] = Nullable(s.GreedTarget), ["greedAmount"] = s.GreedAmount,
            ["dealer"] = s.Dealer, ["dealerCards"] = s.DealerCards,
            ["dealerRedraws"] = s.DealerRedraws, ["dealers"] = s.Dealers,
            ["handBeforeDraw"] = s.HandBeforeDraw,
            ["kashoUsed"] = s.KashoUsed, ["kashoDeal"] = s.KashoDeal,
            ["moveIndex"] = s.MoveIndex, ["events"] = events,
        };
    }

    /// <summary>
    /// Json.Encode turns the map tree into text. DecodeState reverses it and throws
    /// InvalidCastException through Map when the top-level JSON value is not an object.
    /// </summary>
    public static string EncodeState(FenverelState s) => Json.Encode(State(s));
    public static FenverelState DecodeState(string json) => StateFrom(Map(Json.Decode(json)));

    /// <summary>
    /// Missing required fields throw FormatException through Null: currentSeat, round, dealer, meld
    /// id and owner, and each rng word. A missing phase makes ByName throw. Missing lists read as
    /// empty and flags as false, and some fields fall back to fixed values: discardFromSeat to -1,
    /// nextMeldId to 1, endingTier to plain.
    /// </summary>
    public static FenverelState StateFrom(JsonObject j)
    {
        var melds = new List<Meld>();
        // Each meld element must be a map, or Map throws InvalidCastException.
        foreach (var o in List(j["melds"]))
        {
            var m = Map(o);
            melds.Add(new Meld(Int(m["id"]) ?? throw Null("id"),
                (MeldKind)ByName(MeldKindNames, m["kind"]),
                Ints(m["cards"]), Int(m["owner"]) ?? throw Null("owner")));
        }
        var endings = new List<RoundSummary>();
        foreach (var o in List(j["roundEndings"]))
        {
            var r = Map(o);
            // Only shofohTier may be null; a missing ending or tier makes ByName throw
            // FormatException.
            endings.Add(new RoundSummary(
                (RoundEnding)ByName(RoundEndingNames, r["ending"]),
                (HandTier)ByName(HandTierNames, r["tier"]),
                r["shofohTier"] == null ? null : (HandTier)ByName(HandTierNames, r["shofohTier"])));
        }
        var events = new List<FenverelEvent>();
        foreach (var o in List(j["events"])) events.Add(EventFrom(Map(o)));
        var rng = new List<long>();
        // Rng words are read by Long rather than Int, so values beyond the int range keep their
        // full value; a double is truncated first.
        foreach (var w in List(j["rngWords"])) rng.Add(Long(w) ?? throw Null("rngWords"));
        // All builder fields are decoded in one initializer and Build runs once at the end, so any
        // throw above leaves no partly built state.
        return new FenverelState.Builder
        {
            Config = ConfigFrom(Map(j["config"])),
            RngWords = rng,
            Stock = Ints(j["stock"]), Discard = Ints(j["discard"]),
            DiscardFromSeat = Int(j["discardFromSeat"]) ?? -1,
            Hands = IntLists(j["hands"]),
            Melds = melds, NextMeldId = Int(j["nextMeldId"]) ?? 1,
            Laid = IntLists(j["laid"]),
            CurrentSeat = Int(j["currentSeat"]) ?? throw Null("currentSeat"),
            Phase = (TurnPhase)ByName(TurnPhaseNames, j["phase"]),
            PendingTake = Int(j["pendingTake"]),
            TookThisTurn = j["tookThisTurn"] is bool ttb && ttb,
            TakenFrom = Int(j["takenFrom"]),
            RightCardCharged = Bools(j["rightCardCharged"]),
            HasPlayed = Bools(j["hasPlayed"]), DescentLocked = Bools(j["descentLocked"]),
            ShofohSeat = Int(j["shofohSeat"]),
            ShofohTier = j["shofohTier"] == null ? null : (HandTier)ByName(HandTierNames, j["shofohTier"]),
            Descended = Bools(j["descended"]),
            DealerOwesThrow = j["dealerOwesThrow"] is bool dotb && dotb,
            DiscardLocked = j["discardLocked"] is bool dltb && dltb,
            DescentValues = Ints(j["descentValues"]),
            DescendedThisTurn = j["descendedThisTurn"] is bool dettb && dettb,
            TakeReturned = j["takeReturned"] is bool rttb && rttb,
            Penalties = Ints(j["penalties"]),
            Round = Int(j["round"]) ?? throw Null("round"),
            RoundScores = Ints(j["roundScores"]), Totals = Ints(j["totals"]),
            RoundHistory = IntLists(j["roundHistory"]),
            RoundEndings = endings, RoundWinner = Int(j["roundWinner"]),
            Ending = j["ending"] == null ? null : (RoundEnding)ByName(RoundEndingNames, j["ending"]),
            EndingTier = (HandTier)ByName(HandTierNames,
                j["endingTier"] is string et ? et : "plain"),
            GreedTarget = Int(j["greedTarget"]),
            GreedAmount = Int(j["greedAmount"]) ?? 0,
            Dealer = Int(j["dealer"]) ?? throw Null("dealer"),
            DealerCards = Ints(j["dealerCards"]),
            DealerRedraws = IntLists(j["dealerRedraws"]),
            Dealers = Ints(j["dealers"]),
            HandBeforeDraw = Int(j["handBeforeDraw"]) ?? 0,
            KashoUsed = Bools(j["kashoUsed"]),
            KashoDeal = Int(j["kashoDeal"]) ?? 0,
            MoveIndex = Int(j["moveIndex"]) ?? 0,
            Events = events,
        }.Build();
    }

    // ---- move -------------------------------------------------------------

    public static JsonObject Move(FenverelMove m)
    {
        // Each move type maps to one type string plus its fields, and MoveFrom must use the same
        // strings. A move type not listed throws ArgumentException instead of producing a partial
        // map.
        return m switch
        {
            DrawStock x => new JsonObject { ["type"] = "drawStock", ["seat"] = x.Seat },
            TakeDiscard x => new JsonObject { ["type"] = "takeDiscard", ["seat"] = x.Seat },
            Descend x => new JsonObject { ["type"] = "descend", ["seat"] = x.Seat, ["groups"] = x.Groups },
            LayMelds x => new JsonObject { ["type"] = "layMelds", ["seat"] = x.Seat, ["groups"] = x.Groups },
            ExtendMeld x => new JsonObject { ["type"] = "extendMeld", ["seat"] = x.Seat,
                ["card"] = x.Card, ["meldId"] = x.MeldId },
            DiscardCard x => new JsonObject { ["type"] = "discard", ["seat"] = x.Seat, ["card"] = x.Card },
            ChargeGreed x => new JsonObject { ["type"] = "chargeGreed", ["seat"] = x.Seat, ["target"] = x.Target },
            WaiveGreed x => new JsonObject { ["type"] = "waiveGreed", ["seat"] = x.Seat },
            DeclareKan x => new JsonObject { ["type"] = "declareKan", ["seat"] = x.Seat },
            DeclareShofoh x => new JsonObject { ["type"] = "declareShofoh", ["seat"] = x.Seat },
            NextRound x => new JsonObject { ["type"] = "nextRound", ["seat"] = x.Seat },
            CallKasho x => new JsonObject { ["type"] = "callKasho", ["seat"] = x.Seat, ["deal"] = x.Deal },
            EndKasho x => new JsonObject { ["type"] = "endKasho", ["seat"] = x.Seat },
            ReturnTake x => new JsonObject { ["type"] = "returnTake", ["seat"] = x.Seat },
            _ => throw new ArgumentException("Unknown move " + m),
        };
    }

    // Null on an unknown type or missing field.
    public static FenverelMove? MoveFrom(JsonObject j)
    {
        // A missing or non-numeric seat rejects the move before its type is read.
        var seatV = Int(j["seat"]);
        if (seatV == null) return null;
        var seat = seatV.Value;
        // The try turns every throw below into a null result, such as a Null for a missing card or
        // an Ints failure on a non-number in a group, so callers see a single failure signal.
        try
        {
            // A type that is missing or not a string reaches the default case.
            switch (j["type"] as string)
            {
                case "drawStock": return new DrawStock(seat);
                case "takeDiscard": return new TakeDiscard(seat);
                // groups is read leniently: a missing groups field gives no groups rather than a
                // failure, and a non-list inner group becomes an empty group.
                case "descend": return new Descend(seat, IntLists(j["groups"]));
                case "layMelds": return new LayMelds(seat, IntLists(j["groups"]));
                case "extendMeld": return new ExtendMeld(seat,
                    Int(j["card"]) ?? throw Null("card"), Int(j["meldId"]) ?? throw Null("meldId"));
                case "discard": return new DiscardCard(seat, Int(j["card"]) ?? throw Null("card"));
                case "chargeGreed": return new ChargeGreed(seat, Int(j["target"]) ?? throw Null("target"));
                case "waiveGreed": return new WaiveGreed(seat);
                case "declareKan": return new DeclareKan(seat);
                case "declareShofoh": return new DeclareShofoh(seat);
                case "nextRound": return new NextRound(seat);
                // deal is optional and defaults to 0, whereas card, meldId and target are
                // required.
                case "callKasho": return new CallKasho(seat, Int(j["deal"]) ?? 0);
                case "endKasho": return new EndKasho(seat);
                case "returnTake": return new ReturnTake(seat);
                default: return null;
            }
        }
        catch (Exception) { return null; }
    }

    // ---- event ------------------------------------------------------------

    public static JsonObject Event(FenverelEvent e)
    {
        // Event type strings differ from move strings (discard versus discarded, penalty for
        // PenaltyChargedEvent, reshuffled for StockReshuffledEvent), and EventFrom must match
        // these exactly.
        return e switch
        {
            DealtEvent x => new JsonObject { ["type"] = "dealt", ["seat"] = x.Seat },
            DrewStockEvent x => new JsonObject { ["type"] = "drewStock", ["seat"] = x.Seat },
            TookDiscardEvent x => new JsonObject { ["type"] = "tookDiscard", ["seat"] = x.Seat,
                ["card"] = x.Card, ["fromSeat"] = x.FromSeat },
            DescendedEvent x => new JsonObject { ["type"] = "descended", ["seat"] = x.Seat, ["points"] = x.Points },
            LaidEvent x => new JsonObject { ["type"] = "laid", ["seat"] = x.Seat, ["meldIds"] = x.MeldIds },
            ExtendedEvent x => new JsonObject { ["type"] = "extended", ["seat"] = x.Seat,
                ["card"] = x.Card, ["meldId"] = x.MeldId },
            DiscardedEvent x => new JsonObject { ["type"] = "discarded", ["seat"] = x.Seat, ["card"] = x.Card },
            StockReshuffledEvent x => new JsonObject { ["type"] = "reshuffled", ["seat"] = x.Seat, ["cards"] = x.Cards },
            PenaltyChargedEvent x => new JsonObject { ["type"] = "penalty", ["seat"] = x.Seat,
                ["card"] = x.Card, ["amount"] = x.Amount },
            HandDeclaredEvent x => new JsonObject { ["type"] = "handDeclared", ["seat"] = x.Seat,
                ["ending"] = Name(x.Ending) },
            FinishChoiceEvent x => new JsonObject { ["type"] = "finishChoice", ["seat"] = x.Seat },
            DescentLockedEvent x => new JsonObject { ["type"] = "descentLocked", ["seat"] = x.Seat, ["by"] = x.By },
            GreedChargedEvent x => new JsonObject { ["type"] = "greedCharged", ["seat"] = x.Seat,
                ["target"] = x.Target, ["amount"] = x.Amount },
            GreedWaivedEvent x => new JsonObject { ["type"] = "greedWaived", ["seat"] = x.Seat },
            KashoCalledEvent x => new JsonObject { ["type"] = "kashoCalled", ["seat"] = x.Seat },
            TakeReturnedEvent x => new JsonObject { ["type"] = "takeReturned", ["seat"] = x.Seat,
                ["card"] = x.Card, ["fromSeat"] = x.FromSeat },
            RoundEndedEvent x => new JsonObject { ["type"] = "roundEnded", ["seat"] = x.Seat },
            _ => throw new ArgumentException("Unknown event " + e),
        };
    }

    // Falls back to -1 for a missing seat; an unknown type decodes as a round end
    // rather than a throw.
    public static FenverelEvent EventFrom(JsonObject j)
    {
        var seatV = Int(j["seat"]);
        int seat = seatV ?? -1;
        // Unlike MoveFrom there is no try here, so a missing card, meldId or target throws
        // FormatException, and an unknown handDeclared ending throws ArgumentException, out to the
        // caller, StateFrom included.
        switch (j["type"] as string)
        {
            case "dealt": return new DealtEvent(seat);
            case "drewStock": return new DrewStockEvent(seat);
            case "tookDiscard": return new TookDiscardEvent(seat,
                Int(j["card"]) ?? throw Null("card"), Int(j["fromSeat"]) ?? -1);
            case "descended": return new DescendedEvent(seat, Int(j["points"]) ?? 0);
            case "laid": return new LaidEvent(seat, Ints(j["meldIds"]));
            case "extended": return new ExtendedEvent(seat,
                Int(j["card"]) ?? throw Null("card"), Int(j["meldId"]) ?? throw Null("meldId"));
            case "discarded": return new DiscardedEvent(seat, Int(j["card"]) ?? throw Null("card"));
            case "reshuffled": return new StockReshuffledEvent(seat, Int(j["cards"]) ?? 0);
            // penalty accepts a missing card, read as -1, and a missing amount, read as 0, whereas
            // extended and discarded require their card.
            case "penalty": return new PenaltyChargedEvent(seat, Int(j["card"]) ?? -1, Int(j["amount"]) ?? 0);
            case "handDeclared": return new HandDeclaredEvent(seat, (HandEnding)ByName(HandEndingNames, j["ending"]));
            case "finishChoice": return new FinishChoiceEvent(seat);
            case "descentLocked": return new DescentLockedEvent(seat, Int(j["by"]) ?? -1);
            case "greedCharged": return new GreedChargedEvent(seat,
                Int(j["target"]) ?? throw Null("target"), Int(j["amount"]) ?? 0);
            case "greedWaived": return new GreedWaivedEvent(seat);
            case "kashoCalled": return new KashoCalledEvent(seat);
            case "takeReturned": return new TakeReturnedEvent(seat,
                Int(j["card"]) ?? throw Null("card"), Int(j["fromSeat"]) ?? -1);
            default: return new RoundEndedEvent(seat);
        }
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so call sites can write `?? throw Null(...)`
    /// and the field name ends up in the FormatException message.
    /// </summary>
    static Exception Null(string field) =>
        new FormatException("Null check operator used on a null value: " + field);

    // ---- JSON casts -------------------------------------------------------

    public static int? Int(object? v) => v switch
    {
        int i => i,
        long l => l >= int.MinValue && l <= int.MaxValue ? (int?)l : null,
        // A double truncates toward zero; NaN, ±Infinity and out-of-range values
        // come back null, so decode does not throw.
        double d => double.IsNaN(d) || double.IsInfinity(d) ? (int?)null
                  : Math.Truncate(d) is var t && t >= int.MinValue && t <= int.MaxValue ? (int?)(int)t
                  : null,
        _ => null,
    };

    /// <summary>
    /// Works like Int but keeps the full long range; a double is truncated, so 2.9 gives 2 and -2.9
    /// gives -2. Strings, null and other types give null.
    /// </summary>
    static long? Long(object? v) => v switch
    {
        int i => i,
        long l => l,
        double d => (long)Math.Truncate(d),
        _ => null,
    };

    /// <summary>
    /// Null, a list or a scalar all throw InvalidCastException, so every caller of Map treats a
    /// non-object as a hard error.
    /// </summary>
    static JsonObject Map(object? v) => (v as JsonObject) ?? throw new InvalidCastException("Expected a JSON object");

    // A missing value, a string or a non-list reads as an empty list.
    static IReadOnlyList<object?> List(object? v)
    {
        // A value that is already a read-only list is returned as it is.
        if (v is IReadOnlyList<object?> list) return list;
        // string is excluded by name because it is itself enumerable and would otherwise read as a
        // list of characters; null and scalars also give an empty list.
        if (v is string || !(v is System.Collections.IEnumerable en)) return Array.Empty<object?>();
        // Any other enumerable is copied into a new list so callers get indexed access and a
        // Count.
        var all = new List<object?>();
        foreach (var o in en) all.Add(o);
        return all;
    }

    /// <summary>
    /// Every element must convert through Int: a null, a string or an out-of-range element throws
    /// FormatException naming int. So [1, 2.7] gives [1, 2], but [1, null] fails.
    /// </summary>
    static IReadOnlyList<int> Ints(object? v)
    {
        var list = List(v);
        var ns = new int[list.Count];
        for (var i = 0; i < ns.Length; i++) ns[i] = Int(list[i]) ?? throw Null("int");
        return ns;
    }

    /// <summary>
    /// Lenient where Ints is strict: anything that is not true reads as false, so [true, 1, null]
    /// gives [true, false, false].
    /// </summary>
    static IReadOnlyList<bool> Bools(object? v)
    {
        var list = List(v);
        var bs = new bool[list.Count];
        for (var i = 0; i < bs.Length; i++) bs[i] = list[i] is bool b && b;
        return bs;
    }

    /// <summary>
    /// Each element goes through Ints, so a row that is not a list becomes an empty row, while a
    /// bad number inside a row throws; [[1, 2], "x"] gives [[1, 2], []].
    /// </summary>
    static IReadOnlyList<IReadOnlyList<int>> IntLists(object? v)
    {
        var list = List(v);
        var all = new IReadOnlyList<int>[list.Count];
        for (var i = 0; i < all.Length; i++) all[i] = Ints(list[i]);
        return all;
    }
}
