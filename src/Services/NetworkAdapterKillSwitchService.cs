/*
 * Implements a kill switch that turns off the machine's physical wired and wireless adapters by
 * running netsh. Candidate adapters come from the .NET interface list, meaning local types that
 * are currently up and not virtual, tunnel, Bluetooth or loopback. When that list is empty, the
 * code falls back to parsing netsh's interface table. Each candidate is disabled in turn through
 * the shared process runner. Disabling at least one adapter counts as success, and failures are
 * reduced to short user-facing messages by DescribeFailure.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace TorroVio.Services;

/// <summary>
/// On success, Message carries command output or the names of the disabled adapters. On failure, it
/// carries a described error.
/// </summary>
public sealed record NetworkAdapterKillSwitchResult(bool Success, string Message)
{
    public static NetworkAdapterKillSwitchResult Ok(string message = "") => new(true, message);
    public static NetworkAdapterKillSwitchResult Fail(string message) => new(false, message);
}

public static class NetworkAdapterKillSwitchService
{
    /// <summary>
    /// This bounds each netsh call. A process still running after this time is killed and reported
    /// as a timeout.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Process output is decoded with the console's OEM code page for the current culture, so
    /// localized netsh text and adapter names are read correctly. UTF-8 is used if the code-page
    /// provider has no such encoding.
    /// </summary>
    private static readonly Encoding ConsoleEncoding = CodePagesEncodingProvider.Instance.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage) ?? Encoding.UTF8;

    public static async Task<NetworkAdapterKillSwitchResult> DisableActivePhysicalAdaptersAsync()
    {
        var candidateNames = GetUpLocalAdapterNames();
        if (candidateNames.Count == 0)
        {
            // This fallback runs only when .NET reports no up local adapter. It can pick up
            // adapters that netsh lists as enabled even though they are not up.
            candidateNames = await GetEnabledNetshAdapterNamesAsync();
        }
        if (candidateNames.Count == 0)
        {
            AppLogger.Error("Network adapter kill switch failed: no enabled local adapter found", null);
            return NetworkAdapterKillSwitchResult.Fail("没找到已启用的本地网卡");
        }

        AppLogger.Info("Network adapter kill switch candidates: " + string.Join(", ", candidateNames));

        var disabled = new List<string>();
        var errors = new List<string>();
        // Adapters are disabled one at a time in list order. A failure on one adapter does not
        // stop the remaining ones.
        foreach (var adapterName in candidateNames)
        {
            var result = await DisableAdapterByNetshAsync(adapterName);
            if (result.Success)
            {
                disabled.Add(adapterName);
            }
            else
            {
                errors.Add($"{adapterName}: {result.Message}");
            }
        }

        // Partial success returns Ok with the comma-joined disabled names, and the collected
        // errors are dropped from the result.
        if (disabled.Count > 0)
        {
            var names = string.Join(", ", disabled);
            AppLogger.Operation($"心跳连续失败，已执行禁用网卡：{names}。");
            return NetworkAdapterKillSwitchResult.Ok(names);
        }

        var error = errors.Count == 0 ? "未知原因" : string.Join("; ", errors);
        AppLogger.Error("Network adapter kill switch failed: " + error, null);
        // The joined errors are passed through DescribeFailure again, so a long combined message
        // is cut to 80 characters.
        return NetworkAdapterKillSwitchResult.Fail(DescribeFailure(error));
    }

    private static List<string> GetUpLocalAdapterNames()
    {
        try
        {
            // Names are de-duplicated case-insensitively, and the order follows the interface
            // enumeration, not GetAdapterPriority.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => IsLocalAdapter(adapter) && adapter.OperationalStatus == OperationalStatus.Up)
                .Select(adapter => adapter.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Network adapter discovery failed", ex);
            return new List<string>();
        }
    }

    private static bool IsLocalAdapter(NetworkInterface adapter)
    {
        if (!IsLocalAdapterType(adapter.NetworkInterfaceType))
        {
            return false;
        }
        // Both the name and the description are checked, because a tunnel driver may show only in
        // one of them.
        return !IsExcludedAdapterName(adapter.Name) && !IsExcludedAdapterName(adapter.Description);
    }

    private static bool IsLocalAdapterType(NetworkInterfaceType type)
    {
        return type is NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.Wireless80211
            or NetworkInterfaceType.GigabitEthernet;
    }

    private static bool IsExcludedAdapterName(string? name)
    {
        // A missing name or description is treated as not excluded.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        return name.Contains("WhaleSK5", StringComparison.OrdinalIgnoreCase)
            || name.Contains("SSTAP", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Wintun", StringComparison.OrdinalIgnoreCase)
            || name.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)
            || name.Contains("蓝牙", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Loopback", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<List<string>> GetEnabledNetshAdapterNamesAsync()
    {
        // Each argument is passed separately through the process runner.
        var result = await RunProcessAsync("netsh", "interface", "show", "interface");
        if (!result.Success)
        {
            AppLogger.Error("Network adapter netsh discovery failed: " + result.Message, null);
            return new List<string>();
        }

        var allowedNames = GetAllowedLocalAdapterNameSet();
        var names = new List<string>();
        foreach (var rawLine in result.Message.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = rawLine.Trim();
            // Blank lines, dash separator lines and the English header lines are skipped before
            // the columns are split.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("-", StringComparison.Ordinal) || line.Contains("Admin State", StringComparison.OrdinalIgnoreCase) || line.Contains("Interface Name", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Columns are separated by runs of two or more spaces, so single spaces inside a name
            // such as "Wi-Fi 2" stay intact. The columns read are admin state at index 0 and
            // interface name at index 3.
            var parts = Regex.Split(line, @"\s{2,}", RegexOptions.CultureInvariant);
            if (parts.Length < 4)
            {
                continue;
            }
            var state = parts[0];
            var displayName = parts[3];
            // A name must also appear in the .NET local adapter set, so netsh entries of other
            // types or with excluded names are left out.
            if (IsNetshEnabled(state) && allowedNames.Contains(displayName) && !IsExcludedAdapterName(displayName))
            {
                names.Add(displayName);
            }
        }

        return names
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(GetAdapterPriority)
            .ToList();
    }

    private static HashSet<string> GetAllowedLocalAdapterNameSet()
    {
        try
        {
            // Unlike GetUpLocalAdapterNames, this list does not filter on operational status, so
            // it serves only as a whitelist of local physical adapter names.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(IsLocalAdapter)
                .Select(adapter => adapter.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Network adapter discovery failed", ex);
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Matching is by substring in English or Chinese. For example, "WLAN 2" gives 0, "Ethernet"
    /// gives 1, and any other name gives 2.
    /// </summary>
    private static int GetAdapterPriority(string name)
    {
        if (name.Contains("WLAN", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase)
            || name.Contains("无线", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (name.Contains("以太网", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Ethernet", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        return 2;
    }

    private static bool IsNetshEnabled(string text)
    {
        // The disabled keywords are tested first, so text that contains both forms counts as
        // disabled. Text matching neither counts as not enabled.
        if (text.Contains("Disabled", StringComparison.OrdinalIgnoreCase)
            || text.Contains("禁用", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return text.Contains("Enabled", StringComparison.OrdinalIgnoreCase)
            || text.Contains("启用", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<NetworkAdapterKillSwitchResult> DisableAdapterByNetshAsync(string adapterName)
    {
        AppLogger.Info("Network adapter kill switch disabling: " + adapterName);
        return await RunProcessAsync(
            "netsh",
            "interface",
            "set",
            "interface",
            "name=" + adapterName,
            "admin=DISABLED");
    }

    private static async Task<NetworkAdapterKillSwitchResult> RunProcessAsync(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = ConsoleEncoding,
            StandardErrorEncoding = ConsoleEncoding
        };
        foreach (var argument in arguments)
        {
            // ArgumentList quotes each entry for the command line, so no manual escaping is
            // needed.
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return NetworkAdapterKillSwitchResult.Fail("无法启动命令");
            }

            // Both streams are read at the same time as the wait for exit. Waiting first could
            // stall the child once a redirected pipe fills.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var exitTask = process.WaitForExitAsync();
            if (await Task.WhenAny(exitTask, Task.Delay(CommandTimeout)) != exitTask)
            {
                try
                {
                    // The kill is best effort. It can throw if the process has already exited, and
                    // the timeout result is returned either way.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
                return NetworkAdapterKillSwitchResult.Fail("执行超时");
            }

            var output = (await outputTask).Trim();
            var error = (await errorTask).Trim();
            if (!string.IsNullOrWhiteSpace(output))
            {
                AppLogger.Info("Network adapter command output: " + output);
            }
            if (!string.IsNullOrWhiteSpace(error))
            {
                AppLogger.Error("Network adapter command stderr: " + error, null);
            }
            // Only exit code 0 counts as success. On failure, stderr is preferred for the message,
            // and stdout is used when stderr is blank.
            return process.ExitCode == 0
                ? NetworkAdapterKillSwitchResult.Ok(output)
                : NetworkAdapterKillSwitchResult.Fail(DescribeFailure(string.IsNullOrWhiteSpace(error) ? output : error));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Network adapter command failed", ex);
            return NetworkAdapterKillSwitchResult.Fail(DescribeFailure(ex.Message));
        }
    }

    private static string DescribeFailure(string text)
    {
        // Empty text maps to a generic unknown-reason message.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "未知原因";
        }
        // Access-denied and elevation wording, in English or Chinese, becomes a prompt to run as
        // administrator.
        if (text.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || text.Contains("拒绝访问", StringComparison.OrdinalIgnoreCase)
            || text.Contains("requires elevation", StringComparison.OrdinalIgnoreCase)
            || text.Contains("提升", StringComparison.OrdinalIgnoreCase))
        {
            return "权限不够，请用管理员身份运行";
        }
        if (text.Contains("No connected adapter", StringComparison.OrdinalIgnoreCase)
            || text.Contains("No active", StringComparison.OrdinalIgnoreCase))
        {
            return "没找到已连接的本地网卡";
        }
        // Other text longer than 80 characters is cut to its first 80 characters plus "...". For
        // example, a 100-character error becomes 83 characters.
        return text.Length > 80 ? text[..80] + "..." : text;
    }
}
