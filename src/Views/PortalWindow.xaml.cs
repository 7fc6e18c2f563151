/*
 * Hosts a WebView2 portal whose pages are fetched with this window's own HttpClient and loaded
 * through NavigateToString, not by direct navigation. Links under the client or server base URLs,
 * and relative links, are cancelled and re-fetched the same way. Pages talk back through web
 * messages: HandleWebMessage parses each one and then does one of these: hands credentials to the
 * main window, relays a form POST and returns the reply to page script, refreshes the plan, opens
 * a link outside, or exits. The window keeps its main-window reference for life and reports its
 * own closing to it.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace TorroVio.Views;

public partial class PortalWindow : Window
{
    private readonly string _homeUrl;
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// One client serves both page loads and relayed POSTs, and the timeout applies to each
    /// request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(AppConfig.HttpTimeoutSeconds) };

    public PortalWindow(string homeUrl, MainWindow mainWindow)
    {
        InitializeComponent();
        _homeUrl = homeUrl;
        _mainWindow = mainWindow;
        Loaded += PortalWindow_Loaded;
        Closed += PortalWindow_Closed;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window is clipped to a rounded region of radius 16. This runs here because the
        // native window handle exists by this point and not yet in the constructor.
        WindowChromeHelper.ApplyRoundedWindowRegion(this, 16);
    }

    private async void PortalWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The browser arguments turn off proxy use and the private-network request block, and the
        // callback collapses the native loading overlay. The handlers below attach only after this
        // await, so CoreWebView2 is ready when they do.
        await WebView2WindowHelper.InitializeAsync(Web, "WebView2", "--no-proxy-server --proxy-bypass-list=<-loopback> --disable-features=BlockInsecurePrivateNetworkRequests",
            () => NativeLoading.Visibility = Visibility.Collapsed);
        Web.CoreWebView2.WebMessageReceived += (_, args) => HandleWebMessage(args.WebMessageAsJson);
        // Every navigation that NormalizePortalUrl accepts is cancelled and re-fetched through
        // LoadHtmlAsync. A null result lets the navigation go ahead unchanged, which includes
        // about:blank and absolute URLs on other hosts.
        Web.CoreWebView2.NavigationStarting += async (_, args) =>
        {
            var normalized = NormalizePortalUrl(args.Uri);
            if (normalized == null) return;
            args.Cancel = true;
            await LoadHtmlAsync(normalized);
        };
        await LoadHtmlAsync(_homeUrl);
    }

    /// <summary>
    /// Shows the spinner page first, then swaps in the fetched HTML. On any failure it shows an
    /// inline error page instead, so the WebView never stays blank. Exception text and the URL are
    /// HTML-encoded before they are embedded in that page.
    /// </summary>
    private async Task LoadHtmlAsync(string url)
    {
        NativeLoading.Visibility = Visibility.Visible;
        ShowLoadingPage();
        try
        {
            var html = await _http.GetStringAsync(url);
            var baseHref = AppConfig.PcClientBaseUrl.TrimEnd('/') + "/";
            // Content loaded from a string has no origin to resolve relative paths against, so a
            // base tag pointing at the client base URL is injected. Only a bare "<head>" matches,
            // so a head tag with attributes gets no base.
            if (html.Contains("<head>", StringComparison.OrdinalIgnoreCase))
            {
                html = html.Replace("<head>", $"<head><base href=\"{baseHref}\">", StringComparison.OrdinalIgnoreCase);
            }
            Web.CoreWebView2.NavigateToString(html);
        }
        catch (Exception ex)
        {
            var message = WebUtility.HtmlEncode(ex.Message);
            Web.CoreWebView2.NavigateToString($"<!doctype html><html><head><meta charset='utf-8'><style>body{{font-family:Microsoft YaHei;background:#eff6ff;color:#1e293b;padding:32px}}.box{{background:#fff;border-radius:16px;padding:24px;box-shadow:0 10px 30px rgba(37,99,235,.12)}}h2{{color:#1e40af}}</style></head><body><div class='box'><h2>内嵌页面加载失败</h2><p>{message}</p><p>{WebUtility.HtmlEncode(url)}</p><p>请确认网站 {WebUtility.HtmlEncode(AppConfig.ServerBaseUrl)} 正在运行。</p></div></body></html>");
        }
    }

    private void ShowLoadingPage()
    {
        // Returns quietly if the WebView core has not been created yet.
        if (Web.CoreWebView2 == null) return;
        Web.CoreWebView2.NavigateToString("<!doctype html><html><head><meta charset='utf-8'><style>html,body{margin:0;height:100%;font-family:Microsoft YaHei;background:#eff6ff;color:#1e40af}.wrap{height:100%;display:flex;align-items:center;justify-content:center;flex-direction:column;gap:14px}.spinner{width:46px;height:46px;border-radius:50%;border:4px solid #bfdbfe;border-top-color:#2563eb;animation:s .8s linear infinite}@keyframes s{to{transform:rotate(360deg)}}.txt{font-size:14px;font-weight:800}</style></head><body><div class='wrap'><div class='spinner'></div><div class='txt'>加载中...</div></div></body></html>");
    }

    private string? NormalizePortalUrl(string uri)
    {
        if (uri.StartsWith(AppConfig.PcClientBaseUrl, StringComparison.OrdinalIgnoreCase)) return uri;
        if (uri.StartsWith(AppConfig.ServerBaseUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)) return uri;
        // about:blank is let through, since it is not a portal page to re-fetch.
        if (uri.StartsWith("about:blank#", StringComparison.OrdinalIgnoreCase)) return null;
        if (uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)) return null;
        if (Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out var parsed) && !parsed.IsAbsoluteUri)
            return new Uri(new Uri(AppConfig.PcClientBaseUrl.TrimEnd('/') + "/"), uri).ToString();
        return null;
    }

    /// <summary>
    /// Async void, so the catch-all keeps a failing message from escaping to the dispatcher.
    /// Unknown actions, and messages that do not parse, do nothing.
    /// </summary>
    private async void HandleWebMessage(string json)
    {
        try
        {
            var msg = ParsePortalMessage(json);
            if (msg == null) return;
            // The main window is restored and brought forward before it gets the credentials. The
            // portal is only hidden, not closed, so it can be shown again.
            if (msg.Action == "connect" && !string.IsNullOrWhiteSpace(msg.Account) && !string.IsNullOrWhiteSpace(msg.Password))
            {
                if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Show();
                _mainWindow.ShowInTaskbar = true;
                _mainWindow.Activate();
                _mainWindow.Focus();
                _mainWindow.SetPortalAccount(msg.Account, msg.Password, msg.ExpireAt, this);
                Hide();
                // Toggling Topmost on and off pushes the main window to the front without leaving
                // it pinned.
                _mainWindow.Topmost = true;
                _mainWindow.Topmost = false;
            }
            else if (msg.Action == "post" && !string.IsNullOrWhiteSpace(msg.Url) && msg.RequestId != null)
            {
                await HandlePortalPostAsync(msg);
            }
            else if (msg.Action == "sk5PlanChanged")
            {
                // After the plan refreshes and the main window is shown, the portal is closed,
                // which fires PortalWindow_Closed.
                await _mainWindow.RefreshSk5PlanAsync();
                if (_mainWindow.WindowState == WindowState.Minimized)
                    _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Show();
                _mainWindow.ShowInTaskbar = true;
                _mainWindow.Activate();
                Close();
            }
            else if (msg.Action == "openExternal" && !string.IsNullOrWhiteSpace(msg.Url))
            {
                // Only URLs that normalize to the portal bases or a relative path are opened
                // outside.
                var url = NormalizePortalUrl(msg.Url!);
                if (url != null) Services.ExternalLinkService.Open(url);
            }
            else if (msg.Action == "openOfficialWebsite")
            {
                Services.ExternalLinkService.Open(AppConfig.OfficialWebsiteUrl);
            }
            else if (msg.Action == "exitClient")
            {
                _mainWindow.ForceExitFromPortal();
                Close();
            }
        }
        catch { }
    }

    /// <summary>
    /// Relays a form POST from the page and returns the raw response body to page script, whatever
    /// the HTTP status. A missing data map posts an empty form.
    /// </summary>
    private async Task HandlePortalPostAsync(PortalMessage msg)
    {
        var normalized = NormalizePortalUrl(msg.Url!);
        if (normalized == null || msg.RequestId == null) return;
        var data = msg.Data ?? new Dictionary<string, string>();
        using var content = new FormUrlEncodedContent(data);
        string responseText;
        try
        {
            var response = await _http.PostAsync(normalized, content);
            responseText = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Network failures are turned into a code-500 JSON body, so the page gets a reply
            // shaped like a server answer.
            responseText = JsonSerializer.Serialize(new { code = 500, msg = "网络错误：" + ex.Message, data = new { } });
        }
        // Both arguments are JSON-serialized into JS string literals. The callback runs only if
        // the page defined window.__pcReceive.
        var script = $"window.__pcReceive && window.__pcReceive({JsonSerializer.Serialize(msg.RequestId)}, {JsonSerializer.Serialize(responseText)});";
        await Web.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// A page that posts a string yields JSON such as "\"{...}\"", which is unwrapped once and then
    /// parsed. A page that posts an object is parsed directly. Bad JSON gives null.
    /// </summary>
    private PortalMessage? ParsePortalMessage(string json)
    {
        try
        {
            if (json.StartsWith("\""))
            {
                var unwrapped = JsonSerializer.Deserialize<string>(json);
                if (!string.IsNullOrWhiteSpace(unwrapped))
                    return JsonSerializer.Deserialize<PortalMessage>(unwrapped);
            }
            return JsonSerializer.Deserialize<PortalMessage>(json);
        }
        catch { return null; }
    }

    private void PortalWindow_Closed(object? sender, EventArgs e)
    {
        // Lets the main window drop or react to this portal instance.
        _mainWindow.OnPortalWindowClosed(this);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => WindowChromeHelper.DragMoveOnLeftButton(this, e);
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private class PortalMessage
    {
        [JsonPropertyName("action")] public string? Action { get; set; }
        [JsonPropertyName("account")] public string? Account { get; set; }
        [JsonPropertyName("password")] public string? Password { get; set; }
        [JsonPropertyName("type")] public int Type { get; set; }
        [JsonPropertyName("expireAt")] public string? ExpireAt { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("requestId")] public string? RequestId { get; set; }
        [JsonPropertyName("data")] public Dictionary<string, string>? Data { get; set; }
    }
}
