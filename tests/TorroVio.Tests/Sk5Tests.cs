using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Tests;

public class Sk5Tests
{
    [Fact]
    public async Task LinesMapCollapsedGroupsAndProvinceFallback()
    {
        var (api, token) = await Backend.LoginAsync();

        var (areas, _) = await api.GetSk5AreasAsync(token, CancellationToken.None);

        Assert.Equal([101, 201, 301], areas.Select(a => a.NodeId));
        Assert.Equal([201, 202], areas[1].CollapseNodeIds);
        Assert.Equal(2, areas[1].CollapseCount);
        Assert.Equal([101], areas[0].CollapseNodeIds);
        Assert.Equal("江苏", areas[0].Pname);
        Assert.Equal("线路", areas[2].Pname);
        Assert.Equal("华北大区", areas[2].DisplayName);
        Assert.Equal(30, api.LastClientConfig!.PlanCheckInterval);
    }

    [Fact]
    public async Task LatencyIsMeasuredOnListeningPortsOnly()
    {
        var (api, token) = await Backend.LoginAsync();
        var (areas, _) = await api.GetSk5AreasAsync(token, CancellationToken.None);

        await ApiService.MeasureAreaLatenciesAsync(areas, CancellationToken.None);

        Assert.True(areas[0].Ping > 0);
        Assert.Equal(0, areas[2].Ping);
        Assert.Equal("-", new AreaItem { Area = areas[2] }.PingDisplay);
    }

    [Fact]
    public async Task CredentialIsDecryptedOnlyWithAPlanAndRealName()
    {
        var name = "nrn" + Random.Shared.Next(100000, 999999);
        await Backend.RegisterAsync(name, "pw123456");
        var (other, otherToken) = await Backend.LoginAsync(name, "pw123456");
        var noPlan = await Assert.ThrowsAsync<InvalidOperationException>(() => other.RequestSk5CredentialAsync(101, otherToken, "whale_sk5_other"));
        Assert.Contains("套餐", noPlan.Message);

        await Backend.GrantPlanAsync(name);
        var realName = await Assert.ThrowsAsync<Sk5RealNameRequiredException>(() => other.RequestSk5CredentialAsync(101, otherToken, "whale_sk5_other"));
        Assert.Contains("实名", realName.Message);

        var (api, token) = await Backend.LoginAsync();
        await Backend.GrantPlanAsync("demo");
        var payload = await api.RequestSk5CredentialAsync(202, token, "whale_sk5_test");

        Assert.False(string.IsNullOrEmpty(payload!.SessionId));
        Assert.StartsWith("sk5_demo_", payload.Username);
        Assert.False(string.IsNullOrEmpty(payload.Password));
        Assert.Equal(202, payload.Node.Id);
        Assert.Equal("127.0.0.1", payload.Node.Host);
        Assert.Equal(Backend.Port, payload.Node.Port);
        Assert.NotNull(api.LastSk5Plan);
    }

    [Fact]
    public async Task HeartbeatKeepsTheSessionUntilItIsClosed()
    {
        var (api, token) = await Backend.LoginAsync();
        await Backend.GrantPlanAsync("demo");
        var payload = await api.RequestSk5CredentialAsync(101, token, "whale_sk5_beat");

        var beat = await api.HeartbeatSk5Async(token, "whale_sk5_beat", payload!.SessionId, 101, payload.Node.Host, "203.0.113.101", "江苏 南京");
        Assert.Equal(15, beat.NextHeartbeatAfter);
        Assert.True(DateTime.Parse(beat.PlanExpireAt!) > DateTime.Now);

        await api.CloseSk5SessionAsync(token, "whale_sk5_beat", payload.SessionId);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.HeartbeatSk5Async(token, "whale_sk5_beat", payload.SessionId));
    }

    [Fact]
    public async Task NodeExitIpComesFromTheNode()
    {
        var (api, _) = await Backend.LoginAsync();

        var info = await api.GetSk5IpInfoDetailAsync(202);
        Assert.Equal(("203.0.113.202", "广东 深圳"), (info.Ip, info.Location));

        Assert.Equal("线路不存在", (await api.GetSk5IpInfoDetailAsync(999)).Error);
        Assert.False((await api.GetSk5IpInfoDetailAsync(0)).Success);
    }
}
