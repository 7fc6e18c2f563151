using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Views;

public partial class MainWindow : Window
{
    private readonly ApiService _api;
    private readonly SettingsService _settings;
    private readonly TrayIconService _tray;
    private readonly DispatcherTimer _planTimer = new();
    private UserInfo _userInfo;
    private string _username;
    private string _password;
    private string _token;
    private PortalWindow? _portalWindow;
    private string? _portalUrl;
    private AdvItem? _adv;
    private bool _exiting;

    public MainWindow(UserInfo userInfo, string username, string password, ApiService api, SettingsService settings)
    {
        InitializeComponent();
        _userInfo = userInfo;
        _username = username;
        _password = password;
        _token = userInfo.Token ?? "";
        _api = api;
        _settings = settings;
        _tray = new TrayIconService(BrandConfig.AppName, ShowFromTray, ExitApplication);
        _planTimer.Tick += async (_, _) => await RefreshSk5PlanAsync();
        TxtAppName.Text = BrandConfig.AppName;
        TxtVersion.Text = AppConfig.VersionDisplay;
        ShowAccount();
        Loaded += MainWindow_Loaded;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowChromeHelper.ApplyRoundedWindowRegion(this, 16);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        AppLogger.Operation("进入连接界面。");
        await LoadAccountDetailsAsync();
        await LoadBannerAsync();
    }

    private async Task LoadAccountDetailsAsync()
    {
        var limit = await _api.GetSk5UserBandwidthLimitAsync(_token);
        TxtBandwidth.Text = limit > 0 ? $"{limit} Kbps" : "不限速";
        await RefreshSk5PlanAsync();
    }

    private void ShowAccount()
    {
        TxtUsername.Text = _userInfo.DisplayUsername;
        TxtConnectNum.Text = _userInfo.DisplayConnectNum;
        TxtExpireTime.Text = _userInfo.DisplayExpireTime;
    }

    public async Task RefreshSk5PlanAsync()
    {
        try
        {
            var plan = await _api.GetSk5PlanSummaryAsync(_token);
            ShowPlan(plan);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Refresh SK5 plan failed", ex);
            TxtPlanName.Text = "套餐状态获取失败";
            TxtPlanExpire.Text = ex.Message;
            TxtPlanDevices.Text = "";
        }

        _planTimer.Interval = TimeSpan.FromSeconds(_api.LastClientConfig?.PlanCheckInterval ?? AppConfig.Sk5PlanCheckIntervalSeconds);
        _planTimer.Start();
    }

    private void ShowPlan(Sk5PlanInfo? plan)
    {
        if (plan == null)
        {
            TxtPlanName.Text = "暂无套餐";
            TxtPlanExpire.Text = "请购买套餐后使用";
            TxtPlanDevices.Text = "";
            return;
        }

        TxtPlanName.Text = string.IsNullOrWhiteSpace(plan.PlanName) ? "动态IP套餐" : plan.PlanName;
        TxtPlanExpire.Text = "到期：" + plan.ExpireAt;
        TxtPlanDevices.Text = plan.DeviceCount > 0 ? $"设备数：{plan.DeviceCount}" : "";
    }

    private async Task LoadBannerAsync()
    {
        _adv = await _api.GetAdvAsync();
        if (_adv == null || string.IsNullOrWhiteSpace(_adv.Image) || !Uri.TryCreate(_adv.Image, UriKind.Absolute, out var imageUri))
        {
            BannerPanel.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            ImgBanner.Source = new BitmapImage(imageUri);
            BannerPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Load banner failed", ex);
            BannerPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void Banner_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_adv?.Url))
            ExternalLinkService.Open(_adv.Url);
    }

    private void BtnUserCenter_Click(object sender, RoutedEventArgs e) => OpenPortal(_userInfo.HomeUrl ?? "");
    private void BtnBuy_Click(object sender, RoutedEventArgs e) => OpenPortal(AppConfig.Sk5BuyUrl(_token));
    private void BtnRenew_Click(object sender, RoutedEventArgs e) => OpenPortal(AppConfig.Sk5RenewUrl(_token));

    private void OpenPortal(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show("页面地址为空，请重新登录后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_portalWindow != null && _portalUrl == url)
        {
            _portalWindow.Show();
            _portalWindow.WindowState = WindowState.Normal;
            _portalWindow.Activate();
            return;
        }

        _portalWindow?.Close();
        AppLogger.Operation("打开内嵌页面。");
        _portalUrl = url;
        _portalWindow = new PortalWindow(url, this);
        _portalWindow.Show();
    }

    public void OnPortalWindowClosed(PortalWindow portal)
    {
        if (_portalWindow != portal)
            return;
        _portalWindow = null;
        _portalUrl = null;
    }

    public async void SetPortalAccount(string account, string password, string? expireAt, PortalWindow portal)
    {
        _portalWindow = portal;
        if (!string.Equals(account, _username, StringComparison.OrdinalIgnoreCase))
        {
            AppLogger.Operation("内嵌页面切换账号。");
            try
            {
                var resp = await _api.LoginAsync(account, password);
                if (resp == null || !resp.IsSuccess || resp.Data == null)
                {
                    MessageBox.Show(resp?.ErrorMessage ?? "账号切换失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _userInfo = resp.Data;
                _token = resp.Data.Token ?? "";
                _username = account;
                _password = password;
                ShowAccount();
                await LoadAccountDetailsAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Switch portal account failed", ex);
                MessageBox.Show("账号切换失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(expireAt))
            TxtExpireTime.Text = expireAt;
    }

    private void BtnCustomerService_Click(object sender, RoutedEventArgs e)
    {
        AppLogger.Operation("打开客服。");
        new CustomerServiceWindow(AppConfig.CustomerServiceUrl) { Owner = this }.Show();
    }

    private void BtnOfficialWebsite_Click(object sender, RoutedEventArgs e) => ExternalLinkService.Open(AppConfig.OfficialWebsiteUrl);

    private void HideToTray()
    {
        Hide();
        _tray.ShowIcon();
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        _tray.HideIcon();
    }

    public void ForceExitFromPortal() => ExitApplication();

    private void ExitApplication()
    {
        if (_exiting)
            return;
        _exiting = true;
        AppLogger.Operation("退出程序。");
        _planTimer.Stop();
        _tray.Dispose();
        _portalWindow?.Close();
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        base.OnClosing(e);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => WindowChromeHelper.DragMoveOnLeftButton(this, e);
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseButton_Click(object sender, RoutedEventArgs e) => HideToTray();
}
