using System.Text.Json.Nodes;
using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Tests;

public class VpnServiceTests
{
    private static Sk5CredentialPayload Payload() => new()
    {
        SessionId = "s1",
        Username = "sk5_demo_1",
        Password = "p@ss",
        Node = new Sk5Node { Id = 101, Host = "127.0.0.1", Port = 1080 }
    };

    [Fact]
    public async Task EngineRunsWithTheNodeConfigUntilDisconnected()
    {
        var vpn = new VpnService();

        var result = await vpn.ConnectAsync(Payload(), enableUdp: false);

        Assert.True(result.Success, result.Message);
        Assert.Equal(VpnStatus.Connected, vpn.Status);
        var config = JsonNode.Parse(File.ReadAllText(VpnService.ConfigPath))!;
        var tun = config["inbounds"]![0]!;
        Assert.Equal(BrandConfig.BackendTunInterface, tun["interface_name"]!.GetValue<string>());
        Assert.True(tun["auto_route"]!.GetValue<bool>());
        var socks = config["outbounds"]![0]!;
        Assert.Equal(("127.0.0.1", 1080, "5"), (socks["server"]!.GetValue<string>(), socks["server_port"]!.GetValue<int>(), socks["version"]!.GetValue<string>()));
        Assert.Equal(("sk5_demo_1", "p@ss"), (socks["username"]!.GetValue<string>(), socks["password"]!.GetValue<string>()));
        Assert.Equal("tcp", socks["network"]!.GetValue<string>());
        Assert.Contains("127.0.0.1/32", config["route"]!["rules"]!.ToJsonString());

        var exited = false;
        vpn.Exited += (_, _) => exited = true;
        await vpn.DisconnectAsync();
        Assert.Equal(VpnStatus.Disconnected, vpn.Status);
        Assert.False(exited);

        Assert.True((await vpn.ConnectAsync(Payload(), enableUdp: true)).Success);
        Assert.Null(JsonNode.Parse(File.ReadAllText(VpnService.ConfigPath))!["outbounds"]![0]!["network"]);
        await vpn.DisconnectAsync();
    }

    [Fact]
    public async Task MissingOrFailingEngineGivesItsErrorCode()
    {
        var engine = VpnService.EnginePath;
        var backup = engine + ".bak";
        File.Move(engine, backup);
        try
        {
            var missing = await new VpnService().ConnectAsync(Payload(), false);
            Assert.Equal(1, missing.ErrorCode);

            File.WriteAllText(engine, "#!/bin/sh\necho 'FATAL start inbound/tun: access denied' >&2\nexit 1\n");
            File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var vpn = new VpnService();
            var failed = await vpn.ConnectAsync(Payload(), false);
            Assert.Equal(2, failed.ErrorCode);
            Assert.Equal("FATAL start inbound/tun: access denied", failed.Message);
            Assert.Equal(VpnStatus.Disconnected, vpn.Status);
        }
        finally
        {
            File.Move(backup, engine, overwrite: true);
        }
    }

    [Fact]
    public async Task EngineEndingByItselfRaisesExited()
    {
        var vpn = new VpnService();
        var exited = new TaskCompletionSource();
        vpn.Exited += (_, _) => exited.TrySetResult();
        Assert.True((await vpn.ConnectAsync(Payload(), false)).Success);

        foreach (var dir in Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)))
        {
            try
            {
                if (File.ReadAllText(dir + "/cmdline").Contains(VpnService.ConfigPath))
                    System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }

        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(VpnStatus.Disconnected, vpn.Status);
    }
}
