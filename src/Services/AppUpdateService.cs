using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using TorroVio.Models;

namespace TorroVio.Services;

public static class AppUpdateService
{
    public static async Task<AppUpdateInfo?> CheckAsync()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(AppConfig.VersionCheckTimeoutSeconds) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(BrandConfig.AppUpdateUserAgent);
            var json = await client.GetStringAsync(AppConfig.UpdateManifestUrl);
            var update = JsonSerializer.Deserialize<AppUpdateInfo>(json);
            if (update == null || string.IsNullOrWhiteSpace(update.Url)
                || !Version.TryParse(update.Version, out var latest) || !Version.TryParse(AppConfig.Version, out var current))
            {
                AppLogger.Info("Update manifest has no usable version or url");
                return null;
            }

            AppLogger.Info($"Update check current={current}, latest={latest}, force={update.Force}");
            return latest > current ? update : null;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Update check failed", ex);
            return null;
        }
    }

    public static void LaunchInstaller(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
