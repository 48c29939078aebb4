/*
 * Pins down Json.Parse, Json.Write and the JsonRead accessors. Integers parse as long, while
 * fractions and exponents parse as double. Writing and then parsing round-trips, and malformed or
 * trailing text yields null. The readers return a default instead of throwing on missing, null or
 * mistyped fields.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Xunit;

namespace Fenverel.CoreTests;

public class JsonTests
{
    [Fact]
    public void ParsesNestedMapsWithLongsAndDoubles()
    {
        var root = Json.Parse("{\"a\":{\"n\":12,\"f\":1.5,\"big\":1e3,\"s\":\"x\\u00e9\\n\"},\"l\":[true,null,-3]}") as Dictionary<string, object>;
        var a = JsonRead.Obj(root, "a");
        Assert.Equal(12L, a["n"]);
        Assert.Equal(1.5, a["f"]);
        // 1e3 has no fraction but has an exponent, so it still parses as the double 1000.0, not as
        // a long.
        Assert.Equal(1000.0, a["big"]);
        Assert.Equal("x\u00e9\n", a["s"]);
        Assert.Equal(new List<object> { true, null, -3L }, JsonRead.List(root, "l"));
    }

    [Fact]
    public void WriteRoundTripsThroughParse()
    {
        var map = new Dictionary<string, object>
        {
            { "name", "q\"uote" }, { "n", 7 }, { "x", 0.25 }, { "ok", false },
            { "rows", new List<object> { 1L, "two", new Dictionary<string, object> { { "k", null } } } },
        };
        var text = Json.Write(map);
        // The int 7 is written bare, the embedded quote is escaped, and the keys appear in the
        // order they were added.
        Assert.Equal("{\"name\":\"q\\\"uote\",\"n\":7,\"x\":0.25,\"ok\":false,\"rows\":[1,\"two\",{\"k\":null}]}", text);
        var back = (Dictionary<string, object>)Json.Parse(text);
        // The int that was written comes back as the long 7L, so a value's C# type is not kept
        // across a round trip.
        Assert.Equal(7L, back["n"]);
        Assert.Equal("two", ((List<object>)back["rows"])[1]);
    }

    [Theory]
    [InlineData("")]
    [InlineData("{\"a\":1")]
    [InlineData("{\"a\":1} x")]
    [InlineData("[1,]")]
    [InlineData("tru")]
    public void RejectsBrokenText(string text)
    {
        // The cases are empty text, an unclosed object, text after a complete value, a trailing
        // comma in an array and a truncated literal. Each one gives false from TryParse with a
        // null value, and null from Parse.
        Assert.False(Json.TryParse(text, out var value));
        Assert.Null(value);
        Assert.Null(Json.Parse(text));
    }

    [Fact]
    public void ReadersFallBackOnAbsentOrWrongTypedFields()
    {
        var m = (Dictionary<string, object>)Json.Parse("{\"s\":\"5\",\"n\":5,\"d\":2.9,\"b\":true,\"o\":{},\"nul\":null,\"huge\":9999999999}");
        Assert.Equal(7, JsonRead.Int(m, "s", 7));
        Assert.Equal(7, JsonRead.Int(m, "missing", 7));
        // 9999999999 is beyond int range, so Int falls back to 7 instead of truncating, while Long
        // reads it whole.
        Assert.Equal(7, JsonRead.Int(m, "huge", 7));
        // The double 2.9 gives 2, not 3.
        Assert.Equal(2, JsonRead.Int(m, "d"));
        Assert.Equal(9999999999L, JsonRead.Long(m, "huge"));
        Assert.Equal(5.0, JsonRead.Num(m, "n"));
        // Bool on a number returns the fallback true, and on the string "5" it returns the default
        // false.
        Assert.True(JsonRead.Bool(m, "n", true));
        Assert.False(JsonRead.Bool(m, "s"));
        // Str turns a number into its text, but gives the fallback for an object or for null.
        Assert.Equal("5", JsonRead.Str(m, "n"));
        Assert.Equal("def", JsonRead.Str(m, "o", "def"));
        Assert.Equal("def", JsonRead.Str(m, "nul", "def"));
        Assert.Null(JsonRead.List(m, "o"));
        Assert.Null(JsonRead.Obj(null, "o"));
        Assert.Equal(0, JsonRead.Int(null, "n"));
    }
}
