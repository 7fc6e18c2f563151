/*
 * Shows a web page in an embedded WebView2 control inside a borderless window with rounded
 * corners. The URL is stored at construction and opened only after the Loaded handler has set up
 * the control. The native loading indicator is hidden when the helper's callback runs, or when
 * setup fails, in which case a warning box shows the exception message.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TorroVio.Views;

public partial class CustomerServiceWindow : Window
{
    private readonly string _url;

    public CustomerServiceWindow(string url)
    {
        InitializeComponent();
        _url = url;
        Loaded += CustomerServiceWindow_Loaded;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Applied here rather than in the constructor because the native window handle exists only
        // once the source is initialized.
        WindowChromeHelper.ApplyRoundedWindowRegion(this, 16);
    }

    private async void CustomerServiceWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await WebView2WindowHelper.InitializeAsync(
                Web,
                "CustomerServiceWebView2",
                "--disable-features=BlockInsecurePrivateNetworkRequests",
                () =>
                {
                    NativeLoading.Visibility = Visibility.Collapsed;
                });
            // CoreWebView2 can be used only after the initialization await completes, so
            // navigation has to follow it.
            Web.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            NativeLoading.Visibility = Visibility.Collapsed;
            MessageBox.Show($"客服页面加载失败：{ex.Message}", "提示",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        => WindowChromeHelper.DragMoveOnLeftButton(this, e);

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
