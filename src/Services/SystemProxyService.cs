/*
 * Reads the current user's Internet Settings registry key without write access and folds its proxy
 * values into one diagnostic line. Instead of throwing, it returns a marker string when the key is
 * absent or reading fails.
 */
using Microsoft.Win32;

namespace TorroVio.Services;

public static class SystemProxyService
{
    private const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    public static string DescribeCurrent()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, false);
            if (key is null)
            {
                return "registry-key-missing";
            }

            // Absent values fall back to 0 or empty text, so an unset proxy prints as
            // ProxyEnable=0 with blank fields.
            var enable = Convert.ToInt32(key.GetValue("ProxyEnable", 0));
            var server = Convert.ToString(key.GetValue("ProxyServer", "")) ?? "";
            var overrideValue = Convert.ToString(key.GetValue("ProxyOverride", "")) ?? "";
            var autoConfig = Convert.ToString(key.GetValue("AutoConfigURL", "")) ?? "";
            return $"ProxyEnable={enable}, ProxyServer={server}, ProxyOverride={overrideValue}, AutoConfigURL={autoConfig}";
        }
        catch (Exception ex)
        {
            return "read-failed: " + ex.Message;
        }
    }
}
