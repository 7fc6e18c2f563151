using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorroVio.Tests;

public static class TestEnvironment
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "torrovio-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Backend.WriteConfig();
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static string InstallFakeCommand(string name, string script)
    {
        var dir = Path.Combine(Home, "bin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + script);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return dir;
    }
}
