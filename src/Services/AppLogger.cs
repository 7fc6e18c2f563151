namespace TorroVio.Services;

public static class AppLogger
{
    private static readonly object Gate = new();

    private static string LogDirectory => Path.Combine(SettingsService.DataDirectory, "logs");

    public static void InitializeForProcess()
    {
        Info($"Process start pid={Environment.ProcessId}, version={AppConfig.Version}, brand={AppConfig.BrandId}, server={AppConfig.ServerBaseUrl}");
    }

    public static void Info(string message)
    {
        if (!AppConfig.EnableDebugLog)
            return;
        Write("app", "INFO", message);
    }

    public static void Error(string message, Exception? ex = null)
    {
        Write("app", "ERROR", ex == null ? message : $"{message}{Environment.NewLine}{ex}");
    }

    public static void Operation(string message)
    {
        Write("operation", "OP", message);
    }

    private static void Write(string kind, string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                var path = Path.Combine(LogDirectory, $"{kind}-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
