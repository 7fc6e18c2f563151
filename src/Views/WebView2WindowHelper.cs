using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TorroVio.Views;

public static class WebView2WindowHelper
{
    public static async Task InitializeAsync(WebView2 webView, string userDataFolderName, string browserArguments, Action onNavigationCompleted)
    {
        var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroVio", userDataFolderName);
        var options = new CoreWebView2EnvironmentOptions(browserArguments);
        var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
        await webView.EnsureCoreWebView2Async(environment);
        webView.CoreWebView2.NavigationCompleted += (_, _) => onNavigationCompleted();
    }
}
