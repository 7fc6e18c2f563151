/*
 * Ends processes by name and asks the Internet Options control panel to clear browsing data,
 * swallowing any failure in both steps so neither can stop the caller.
 */
using System.Diagnostics;

namespace TorroVio.Services;

public static class ClientCleanupService
{
    public static void KillProcess(string processName)
    {
        // A name given as "app.exe" becomes "app", because GetProcessesByName expects names
        // without the extension; the removal ignores case, so "APP.EXE" also works.
        foreach (var process in Process.GetProcessesByName(processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                process.Kill();
            }
            catch
            {
                // 进程可能已经退出或没有权限，忽略。
            }
        }
    }

    public static void ClearIECache()
    {
        try
        {
            // The process is started but not waited on, so this returns before the clearing has
            // finished.
            Process.Start(new ProcessStartInfo
            {
                FileName = "RunDll32.exe",
                Arguments = "InetCpl.cpl,ClearMyTracksByProcess 255",
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
        catch
        {
            // 清理缓存失败不影响退出。
        }
    }
}
