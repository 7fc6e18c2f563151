using System.Diagnostics;
using TorroVio.Services;

namespace TorroVio.Tests;

public class OptionTests
{
    [Fact]
    public void KillProcessEndsProcessesOfThatName()
    {
        var name = "tvk" + Random.Shared.Next(100000, 999999);
        var path = Path.Combine(TestEnvironment.Home, name);
        File.Copy("/bin/sleep", path);
        using var process = Process.Start(path, "60");
        var other = Process.Start("/bin/sleep", "60");

        ClientCleanupService.KillProcess(name + ".exe");

        Assert.True(process.WaitForExit(5000));
        Assert.False(other.HasExited);
        other.Kill();
    }

    [Fact]
    public async Task KillSwitchAsksNetshToDisableEachUpAdapter()
    {
        var dir = TestEnvironment.InstallFakeCommand("netsh", "echo \"$*\" >> \"$(dirname \"$0\")/netsh.log\"\n");

        var result = await NetworkAdapterKillSwitchService.DisableActivePhysicalAdaptersAsync();

        var log = Path.Combine(dir, "netsh.log");
        var record = File.Exists(log) ? File.ReadAllLines(log) : [];
        if (result.Success)
        {
            Assert.Equal(result.Message.Split(", ").Select(name => $"interface set interface name={name} admin=DISABLED"), record);
            return;
        }

        Assert.Equal(["interface show interface"], record);
        Assert.Equal("没找到已启用的本地网卡", result.Message);
    }
}
