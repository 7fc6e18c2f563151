using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Tests;

public class ServiceTests
{
    [Fact]
    public void SettingsRememberCredentialsAndFallBackToDefaults()
    {
        var service = new SettingsService();
        service.Save(new AppSettings { LastUsername = "alice", LastPassword = "secret", RememberUsername = true, RememberPassword = true, KillProcesses = ["chrome"] });

        var loaded = service.Load();
        Assert.Equal("alice", loaded.LastUsername);
        Assert.Equal("secret", loaded.LastPassword);
        Assert.True(loaded.RememberPassword);
        Assert.Equal(["chrome"], loaded.KillProcesses);
        Assert.StartsWith(TestEnvironment.Home, SettingsService.DataDirectory);

        File.WriteAllText(Path.Combine(SettingsService.DataDirectory, "settings.json"), "{broken");
        Assert.Null(service.Load().LastUsername);
    }

    [Fact]
    public void DeviceIdIsStableAndPrefixed()
    {
        var first = DeviceIdentityService.GetOrCreateClientId();

        Assert.StartsWith("whale_sk5_", first);
        Assert.Equal(first, DeviceIdentityService.GetOrCreateClientId());
    }

    [Fact]
    public async Task TunCleanupRemovesOnlyWintunSingTunDevices()
    {
        const string devices = """
            Instance ID:                SWD\Wintun\{6D1A9B5E-0000-4000-8000-000000000001}
            Device Description:         sing-tun Tunnel
            Class Name:                 Net

            Instance ID:                PCI\VEN_8086&DEV_15BC\3&11583659&0&FE
            Device Description:         Intel(R) Ethernet Connection
            """;
        var dir = TestEnvironment.InstallFakeCommand("pnputil",
            "d=$(dirname \"$0\")\nif [ \"$1\" = /enum-devices ]; then cat \"$d/devices.txt\"; else echo \"$2\" >> \"$d/removed.txt\"; fi\n");
        File.WriteAllText(Path.Combine(dir, "devices.txt"), devices);

        var result = await TunDeviceCleanupService.CleanupAsync();

        Assert.Equal((1, 1, 0), (result.Found, result.Removed, result.Failed));
        Assert.Equal(@"SWD\Wintun\{6D1A9B5E-0000-4000-8000-000000000001}", File.ReadAllText(Path.Combine(dir, "removed.txt")).Trim());

        File.WriteAllText(Path.Combine(dir, "devices.txt"), devices.Split("\n\n")[1]);
        var none = await TunDeviceCleanupService.CleanupAsync();
        Assert.Equal((0, 0, 0), (none.Found, none.Removed, none.Failed));
    }
}
