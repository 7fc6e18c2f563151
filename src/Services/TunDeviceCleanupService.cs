using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace TorroVio.Services;

/// <summary>
/// Removes stale sing-tun/Wintun virtual NIC instances left behind by crashes or interrupted cleanup.
/// Only Wintun devices matching the known markers are removed.
/// </summary>
public static class TunDeviceCleanupService
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    private static readonly SemaphoreSlim CleanupGate = new(1, 1);
    private static readonly string[] TargetMarkers =
    [
        "sing-tun",
        "WhaleSK5",
        "tun0"
    ];

    public static async Task<TunDeviceCleanupResult> CleanupAsync()
    {
        if (!await CleanupGate.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false))
        {
            AppLogger.Info("TUN device cleanup skipped: cleanup already running");
            return new TunDeviceCleanupResult(0, 0, 0, "cleanup already running");
        }

        try
        {
            var discovery = await FindTargetDevicesAsync().ConfigureAwait(false);
            if (!discovery.Success)
            {
                AppLogger.Error("TUN device cleanup discovery failed: " + discovery.Message, null);
                AppLogger.Operation("TUN 虚拟网卡清理失败：" + discovery.Message);
                return new TunDeviceCleanupResult(0, 0, 1, discovery.Message);
            }

            var instanceIds = discovery.Devices
                .Select(device => device.InstanceId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(instanceId => instanceId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (instanceIds.Count == 0)
            {
                AppLogger.Info("TUN device cleanup: no stale devices found");
                AppLogger.Operation("TUN 虚拟网卡清理：没有发现遗留设备。");
                return new TunDeviceCleanupResult(0, 0, 0, "no stale devices found");
            }

            AppLogger.Info("TUN device cleanup targets: " + string.Join(", ", instanceIds));
            AppLogger.Operation($"TUN 虚拟网卡清理：发现 {instanceIds.Count} 个遗留设备，开始删除。");

            var removed = 0;
            var failed = 0;
            foreach (var instanceId in instanceIds)
            {
                var result = await RunProcessAsync("pnputil", "/remove-device", instanceId, "/force").ConfigureAwait(false);
                if (result.Success)
                {
                    removed++;
                    AppLogger.Info("TUN device removed: " + instanceId);
                }
                else
                {
                    failed++;
                    AppLogger.Error("TUN device remove failed " + instanceId + ": " + result.Message, null);
                }
            }

            var detail = $"found={instanceIds.Count}, removed={removed}, failed={failed}";
            AppLogger.Info("TUN device cleanup done: " + detail);
            AppLogger.Operation($"TUN 虚拟网卡清理完成：发现 {instanceIds.Count} 个，删除 {removed} 个，失败 {failed} 个。");
            return new TunDeviceCleanupResult(instanceIds.Count, removed, failed, detail);
        }
        catch (Exception ex)
        {
            AppLogger.Error("TUN device cleanup failed", ex);
            return new TunDeviceCleanupResult(0, 0, 1, ex.Message);
        }
        finally
        {
            CleanupGate.Release();
        }
    }

    private static async Task<DeviceDiscoveryResult> FindTargetDevicesAsync()
    {
        var devices = new Dictionary<string, DeviceCandidate>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();

        var pnp = await RunProcessAsync("pnputil", "/enum-devices", "/class", "Net").ConfigureAwait(false);
        if (pnp.Success)
        {
            foreach (var candidate in ParsePnputilCandidates(pnp.Output))
            {
                devices[candidate.InstanceId] = candidate;
            }
        }
        else
        {
            errors.Add("pnputil: " + pnp.Message);
        }

        var powerShell = await FindCandidatesByPowerShellAsync().ConfigureAwait(false);
        if (powerShell.Success)
        {
            foreach (var candidate in powerShell.Devices)
            {
                devices[candidate.InstanceId] = candidate;
            }
        }
        else
        {
            errors.Add("powershell: " + powerShell.Message);
        }

        if (errors.Count >= 2)
        {
            return DeviceDiscoveryResult.Fail(string.Join("; ", errors));
        }

        return DeviceDiscoveryResult.Ok(devices.Values.ToList());
    }

    private static List<string> ParseTargetInstanceIds(string output)
    {
        return ParsePnputilCandidates(output)
            .Select(candidate => candidate.InstanceId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<DeviceCandidate> ParsePnputilCandidates(string output)
    {
        output = NormalizeCommandOutput(output);
        var candidates = new List<DeviceCandidate>();
        var blocks = Regex.Split(output, @"\r?\n\s*\r?\n", RegexOptions.CultureInvariant);
        foreach (var block in blocks)
        {
            if (!IsTargetBlock(block))
            {
                continue;
            }

            var instanceId = ExtractPnputilValue(
                block,
                "Instance ID",
                "Device Instance ID",
                "实例 ID",
                "设备实例 ID");
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                instanceId = ExtractWintunInstanceId(block);
            }

            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                var name = ExtractPnputilValue(
                    block,
                    "Device Description",
                    "Friendly Name",
                    "设备描述",
                    "设备说明",
                    "友好名称");
                candidates.Add(new DeviceCandidate(instanceId, name));
            }
        }

        return candidates;
    }

    private static bool IsTargetBlock(string block)
    {
        return block.Contains(@"SWD\Wintun\", StringComparison.OrdinalIgnoreCase)
            && TargetMarkers.Any(marker => block.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static string ExtractPnputilValue(string block, params string[] keys)
    {
        var lines = block.Split(["\r\n", "\n"], StringSplitOptions.None);
        foreach (var line in lines)
        {
            foreach (var key in keys)
            {
                var match = Regex.Match(
                    line,
                    @"^\s*" + Regex.Escape(key) + @":\s*(.+?)\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }
        }

        return "";
    }

    private static string ExtractWintunInstanceId(string block)
    {
        var match = Regex.Match(
            block,
            @"SWD\\Wintun\\\{[^}]+\}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Value.Trim() : "";
    }

    private static async Task<DeviceDiscoveryResult> FindCandidatesByPowerShellAsync()
    {
        const string script = """
$ErrorActionPreference = 'SilentlyContinue'
$devices = Get-PnpDevice -Class Net | Where-Object {
    $_.InstanceId -like 'SWD\WINTUN\*' -and (
        $_.FriendlyName -like '*sing-tun*' -or
        $_.FriendlyName -like '*WhaleSK5*' -or
        $_.FriendlyName -like '*tun0*' -or
        $_.Name -like '*sing-tun*' -or
        $_.Name -like '*WhaleSK5*' -or
        $_.Name -like '*tun0*'
    )
}
foreach ($d in $devices) {
    "$($d.InstanceId)|$($d.FriendlyName)"
}
""";

        var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var result = await RunProcessAsync(
            "powershell.exe",
            "-NoProfile",
            "-ExecutionPolicy",
            "Bypass",
            "-EncodedCommand",
            encodedScript).ConfigureAwait(false);

        if (!result.Success)
        {
            return DeviceDiscoveryResult.Fail(result.Message);
        }

        var candidates = new List<DeviceCandidate>();
        foreach (var line in NormalizeCommandOutput(result.Output).Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('|', 2);
            if (parts.Length == 0 || !parts[0].StartsWith(@"SWD\WINTUN\", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            candidates.Add(new DeviceCandidate(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : ""));
        }

        return DeviceDiscoveryResult.Ok(candidates);
    }

    private static string NormalizeCommandOutput(string output)
    {
        return output.Replace("\0", "", StringComparison.Ordinal);
    }

    private static async Task<CommandResult> RunProcessAsync(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return CommandResult.Fail("无法启动命令");
            }

            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var exitTask = process.WaitForExitAsync();
            var finished = await Task.WhenAny(exitTask, Task.Delay(CommandTimeout)).ConfigureAwait(false);
            if (finished != exitTask)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return CommandResult.Fail("执行超时");
            }

            var output = (await outputTask.ConfigureAwait(false)).Trim();
            var error = (await errorTask.ConfigureAwait(false)).Trim();
            if (!string.IsNullOrWhiteSpace(error))
            {
                AppLogger.Error("TUN device cleanup command stderr: " + error, null);
            }

            return process.ExitCode == 0
                ? CommandResult.Ok(output)
                : CommandResult.Fail(string.IsNullOrWhiteSpace(error) ? output : error, output);
        }
        catch (Exception ex)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    private sealed record CommandResult(bool Success, string Output, string Message)
    {
        public static CommandResult Ok(string output) => new(true, output, output);

        public static CommandResult Fail(string message, string output = "")
        {
            return new CommandResult(false, output, string.IsNullOrWhiteSpace(message) ? "未知原因" : message);
        }
    }

    private sealed record DeviceCandidate(string InstanceId, string Name);

    private sealed record DeviceDiscoveryResult(bool Success, List<DeviceCandidate> Devices, string Message)
    {
        public static DeviceDiscoveryResult Ok(List<DeviceCandidate> devices) => new(true, devices, "");

        public static DeviceDiscoveryResult Fail(string message)
        {
            return new DeviceDiscoveryResult(
                false,
                [],
                string.IsNullOrWhiteSpace(message) ? "未知原因" : message);
        }
    }
}
