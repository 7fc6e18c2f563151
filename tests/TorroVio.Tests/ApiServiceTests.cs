using TorroVio.Services;

namespace TorroVio.Tests;

public class ApiServiceTests
{
    [Fact]
    public async Task LoginGivesTokenAndUserOrTheServerMessage()
    {
        await Backend.EnsureStartedAsync();
        var api = new ApiService();

        var ok = await api.LoginAsync("demo", "demo123");
        Assert.True(ok!.IsSuccess);
        Assert.False(string.IsNullOrEmpty(ok.Data!.Token));
        Assert.Equal("demo", ok.Data.DisplayUsername);
        Assert.StartsWith(Backend.BaseUrl + "/pc_client/", ok.Data.HomeUrl);

        var wrong = await api.LoginAsync("demo", "wrong");
        Assert.False(wrong!.IsSuccess);
        Assert.Equal("账号或密码错误", wrong.ErrorMessage);
    }

    [Fact]
    public async Task PlanSummaryIsEmptyUntilTheTestGrantsOne()
    {
        await Backend.EnsureStartedAsync();
        var api = new ApiService();
        var name = "plan" + Random.Shared.Next(100000, 999999);
        await Backend.RegisterAsync(name, "pw123456");
        var token = (await api.LoginAsync(name, "pw123456"))!.Data!.Token!;

        Assert.Null(await api.GetSk5PlanSummaryAsync(token));
        Assert.Equal(0, await api.GetSk5UserBandwidthLimitAsync(token));

        await Backend.GrantPlanAsync(name);
        var plan = await api.GetSk5PlanSummaryAsync(token);
        Assert.NotNull(plan);
        Assert.True(DateTime.Parse(plan.ExpireAt) > DateTime.Now);
        Assert.True(plan.DeviceCount > 0);
        Assert.Same(plan, api.LastSk5Plan);
        Assert.True(await api.GetSk5UserBandwidthLimitAsync(token) > 0);

        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetSk5PlanSummaryAsync("bad-token"));
    }

    [Fact]
    public async Task IpInfoAndBannerComeFromTheBackend()
    {
        var (api, _) = await Backend.LoginAsync();

        Assert.Equal("127.0.0.1  本机网络", await api.GetIpInfoAsync());
        var adv = await api.GetAdvAsync();
        Assert.Equal(Backend.BaseUrl + "/qqip/banner.png", adv!.Image);
        Assert.False(string.IsNullOrEmpty(adv.Url));
    }

    [Fact]
    public async Task UpdateCheckReportsOnlyANewerVersion()
    {
        await Backend.EnsureStartedAsync("--update-version", "2099.1.0", "--update-force", "true");
        var update = await AppUpdateService.CheckAsync();
        Assert.Equal("2099.1.0", update!.Version);
        Assert.True(update.Force);
        Assert.EndsWith(".exe", update.Url);

        await Backend.EnsureStartedAsync("--update-version", AppConfig.Version);
        Assert.Null(await AppUpdateService.CheckAsync());

        await Backend.EnsureStartedAsync();
        Assert.Null(await AppUpdateService.CheckAsync());
    }
}
