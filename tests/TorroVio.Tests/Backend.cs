using System.Diagnostics;
using System.Net.Http;
using TorroVio.Services;

namespace TorroVio.Tests;

public static class Backend
{
    private static Process? _process;
    private static string? _args;

    public static int Port { get; private set; }
    public static string BaseUrl => $"http://127.0.0.1:{Port}";

    public static void WriteConfig()
    {
        Port = TestEnvironment.FreePort();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "sys.config"), $$"""{ "BrandId": 2, "ServerBaseUrl": "{{BaseUrl}}" }""");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    public static async Task EnsureStartedAsync(params string[] extraArgs)
    {
        var args = string.Join(" ", extraArgs);
        if (_process is { HasExited: false } && _args == args)
            return;
        Stop();

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "Backend", "Backend.csproj")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "run", "--project", Path.Combine(root, "stubs", "Backend"), "--", "--urls", BaseUrl }.Concat(extraArgs))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        _args = args;

        using var client = new HttpClient();
        for (var attempt = 0; attempt < 240; attempt++)
        {
            try
            {
                await client.GetStringAsync(BaseUrl + "/qqip/adv.json");
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(500);
            }
        }

        throw new TimeoutException("backend stand-in did not start");
    }

    public static void Stop()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }

        _process = null;
    }

    public static async Task<(ApiService Api, string Token)> LoginAsync(string username = "demo", string password = "demo123")
    {
        await EnsureStartedAsync();
        var api = new ApiService();
        var response = await api.LoginAsync(username, password);
        return (api, response!.Data!.Token!);
    }

    public static async Task GrantPlanAsync(string username)
    {
        using var client = new HttpClient();
        var response = await client.PostAsync(BaseUrl + "/test-only/grant-plan", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username }));
        response.EnsureSuccessStatusCode();
    }

    public static async Task RegisterAsync(string username, string password)
    {
        await EnsureStartedAsync();
        var cookies = new System.Net.CookieContainer();
        using var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
        await client.GetByteArrayAsync(AppConfig.CaptchaUrl);
        var code = await client.GetStringAsync(BaseUrl + "/test-only/captcha-code");
        var response = await client.PostAsync(AppConfig.RegisterUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password,
            ["confirmPassword"] = password,
            ["phone"] = "13900000000",
            ["captcha"] = code
        }));
        Assert.Contains("\"code\":200", await response.Content.ReadAsStringAsync());
    }
}
