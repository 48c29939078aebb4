/*
 * Loads small English and Arabic tables into Loc. It checks text direction, argument filling, the
 * fallback from English to Arabic to the bare key, and server overrides.
 */
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Xunit;

namespace Fenverel.CoreTests;

/// Loc is one static table set, so its tests run one after another.
[Collection("Loc")]
public class LocTests
{
    const string Ar = "{\"greet\":\"مرحبا {0}\",\"only_ar\":\"عربي\",\"rule\":\"{min} نقطة\"}";
    const string En = "{\"greet\":\"Hello {0}, {1} coins\",\"only_en\":\"English\"}";

    [Fact]
    public void ArabicIsRightToLeftAndFillsArguments()
    {
        // Load takes the English table first and the Arabic one second, and the language argument
        // chooses which one leads.
        Loc.Load(AppLanguage.Arabic, En, Ar);
        Assert.True(Loc.IsRtl);
        Assert.Equal("مرحبا سارة", Loc.Tr("greet", "سارة"));
        // TrNamed fills {min} by name from the dictionary, so 51 gives "51 نقطة".
        Assert.Equal("51 نقطة", Loc.TrNamed("rule", new Dictionary<string, object> { { "min", 51 } }));
    }

    [Fact]
    public void EnglishFallsBackToArabicThenToTheKey()
    {
        Loc.Load(AppLanguage.English, En, Ar);
        Assert.False(Loc.IsRtl);
        // Number(12450) gives "12,450", grouped with a comma in English.
        Assert.Equal("Hello Sara, 12,450 coins", "greet".Tr("Sara", Loc.Number(12450)));
        Assert.Equal("عربي", Loc.Tr("only_ar"));
        // A key found in neither table comes back unchanged, and Has reports it absent.
        Assert.Equal("no.such.key", Loc.Tr("no.such.key"));
        Assert.False(Loc.Has("no.such.key"));
    }

    [Fact]
    public void ServerTextsWinOverBundledUntilCleared()
    {
        // Both tables are the Arabic one here, so only the server texts differ from the bundled
        // ones.
        Loc.Load(AppLanguage.Arabic, Ar, Ar);
        Loc.SetRemoteTexts(new Dictionary<string, string> { { "only_ar", "من الخادم" } }, null);
        Assert.Equal("من الخادم", Loc.Tr("only_ar"));
        // TryBundledArabic still reads the shipped text while the server override is active.
        Assert.True(Loc.TryBundledArabic("only_ar", out var bundled));
        Assert.Equal("عربي", bundled);
        // Passing null for the server texts clears the override.
        Loc.SetRemoteTexts(null, null);
        Assert.Equal("عربي", Loc.Tr("only_ar"));
    }
}
