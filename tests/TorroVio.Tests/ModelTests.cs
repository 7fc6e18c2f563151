using System.Text.Json;
using TorroVio.Models;

namespace TorroVio.Tests;

public class ModelTests
{
    [Fact]
    public void UserInfoShowsNumericAndStringFieldsThroughConverter()
    {
        var user = JsonSerializer.Deserialize<UserInfo>("""{"username":"alice","connect_num":3,"expire_time":1798675200,"tx":true,"type":null}""")!;

        Assert.Equal("alice", user.DisplayUsername);
        Assert.Equal("3", user.DisplayConnectNum);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1798675200).LocalDateTime.ToString("yyyy-MM-dd"), user.DisplayExpireTime);
        Assert.Equal("true", user.Tx);
        Assert.Null(user.Type);

        var plain = JsonSerializer.Deserialize<UserInfo>("""{"user":"bob","conn_max":"5","end_time":"2027-01-31"}""")!;
        Assert.Equal("bob", plain.DisplayUsername);
        Assert.Equal("5", plain.DisplayConnectNum);
        Assert.Equal("2027-01-31", plain.DisplayExpireTime);
    }

    [Fact]
    public void RedirectHtmlEscapesTheLoginUrl()
    {
        var html = BrandConfig.RedirectHtml("torrovio://login?a=1&b=\"<x>\"");

        Assert.Contains("url=torrovio://login?a=1&amp;b=&quot;&lt;x&gt;&quot;", html);
        Assert.Contains("window.location.href = \"torrovio://login?a=1\\u0026b=\\\"\\u003cx\\u003e\\\"\";", html);
        Assert.DoesNotContain("<x>", html);
    }
}
