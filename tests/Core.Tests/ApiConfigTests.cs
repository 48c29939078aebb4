/*
 * ApiConfig.DevBase picks a dev server base from the arguments and an environment value. The last
 * -kk-api flag wins, and spaces and a trailing slash are trimmed. A blank or valueless flag falls
 * back to the environment value, and a non-http value or no input gives null.
 */
using Fenverel.Core.Net;
using Xunit;

namespace Fenverel.CoreTests;

public class ApiConfigTests
{
    [Fact]
    public void LastFlagWinsAndIsTrimmed()
    {
        var args = new[] { "game", "-kk-api", "http://a.example", "-kk-api", " http://127.0.0.1:3000/ " };
        Assert.Equal("http://127.0.0.1:3000", ApiConfig.DevBase(args, "https://env.example"));
    }

    [Fact]
    public void EnvironmentServesWhenTheFlagIsAbsentOrBlank()
    {
        Assert.Equal("https://dev.example", ApiConfig.DevBase(new[] { "-kk-api", " " }, " https://dev.example/ "));
        Assert.Equal("https://dev.example", ApiConfig.DevBase(new[] { "-kk-api" }, "https://dev.example"));
    }

    [Fact]
    public void NonHttpValuesGiveNoOverride()
    {
        Assert.Null(ApiConfig.DevBase(new[] { "-kk-api", "ftp://x" }, null));
        Assert.Null(ApiConfig.DevBase(null, null));
    }
}
