/*
 * Writes a network snapshot to the application log, tagged with a stage label, but only when both
 * the tech-log and network-snapshot config switches are on. It logs identity and environment
 * details, the system proxy and counts of a fixed list of process names, then runs four Windows
 * networking commands one after another and logs each result. The command and process steps catch
 * their own failures and log them instead of throwing.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

namespace TorroVio.Services;

public static class NetworkDiagnostics
{
    public static async Task LogSnapshotAsync(string stage)
    {
        if (!AppConfig.EnableTechLog || !AppConfig.EnableNetworkSnapshot)
        {
            return;
        }

        AppLogger.Info($"DIAG [{stage}] begin");
        AppLogger.Info($"DIAG [{stage}] user={Environment.UserDomainName}\\{Environment.UserName}, machine={Environment.MachineName}, elevated={IsElevated()}, os={Environment.OSVersion}, process64={Environment.Is64BitProcess}");
        AppLogger.Info($"DIAG [{stage}] baseDir={AppContext.BaseDirectory}");
        AppLogger.Info($"DIAG [{stage}] systemProxy={SystemProxyService.DescribeCurrent()}");
        AppLogger.Info($"DIAG [{stage}] processes={DescribeProcesses()}");

        // The commands run one after another, so if each hits its 5-second limit a snapshot takes
        // about 20 seconds.
        await LogCommandAsync(stage, "ipconfig", "/all");
        await LogCommandAsync(stage, "route", "print 0.0.0.0");
        await LogCommandAsync(stage, "netsh", "interface ipv4 show interfaces");
        await LogCommandAsync(stage, "netsh", "winhttp show proxy");

        AppLogger.Info($"DIAG [{stage}] end");
    }

    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Checks whether the current Windows identity is in the built-in Administrators role;
            // any failure reports false so the snapshot continues.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    private static string DescribeProcesses()
    {
        var names = new[] { "sing-box", "Whale", "TorroVio", "clash", "v2ray", "xray", "mihomo", "wintun" };
        var parts = new List<string>();
        foreach (var name in names)
        {
            try
            {
                // Only names with at least one running process are listed, e.g. two sing-box
                // processes give "sing-box=2"; if nothing matches, the result is "none".
                var count = Process.GetProcessesByName(name).Length;
                if (count > 0)
                {
                    parts.Add($"{name}={count}");
                }
            }
            catch
            {
            }
        }

        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    private static async Task LogCommandAsync(string stage, string fileName, string arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/d /c chcp 65001>nul & " + fileName + " " + arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                AppLogger.Info($"DIAG [{stage}] {fileName} {arguments}: start-failed");
                return;
            }

            // Both streams start draining before the wait, since a child that fills an unread pipe
            // buffer could block and never exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var waitTask = process.WaitForExitAsync();
            // After 5000 ms the whole process tree is killed, including the command cmd started,
            // and only "timeout" is logged, with no output.
            if (await Task.WhenAny(waitTask, Task.Delay(5000)) != waitTask)
            {
                try
                {
                    process.Kill(true);
                }
                catch
                {
                }
                AppLogger.Info($"DIAG [{stage}] {fileName} {arguments}: timeout");
                return;
            }

            var output = await outputTask;
            var error = await errorTask;
            // Standard error is appended after standard output rather than interleaved in time
            // order.
            var text = output + error;
            AppLogger.Info($"DIAG [{stage}] {fileName} {arguments} exit={process.ExitCode}: {TrimOutput(text)}");
        }
        catch (Exception ex)
        {
            AppLogger.Info($"DIAG [{stage}] {fileName} {arguments}: failed {ex.Message}");
        }
    }

    private static string TrimOutput(string text)
    {
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Line endings are normalized first, then anything over 4000 characters is cut, e.g. 6000
        // characters log as the first 4000 followed by the trimmed marker.
        return text.Length <= 4000 ? text : text[..4000] + "\n...<trimmed>";
    }
}
