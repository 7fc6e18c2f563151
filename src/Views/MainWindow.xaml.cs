using System.Collections.ObjectModel;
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
    private readonly DispatcherTimer _switchTimer = new();
    private readonly VpnService _vpn = new();
    private readonly ObservableCollection<AreaListItem> _areas = [];
    private readonly Dictionary<string, HashSet<int>> _dialledNodes = [];
    private CancellationTokenSource? _areasCts;
    private CancellationTokenSource? _heartbeatCts;
    private Sk5CredentialPayload? _session;
    private AreaItem? _sessionLine;
    private AppSettings _options;
    private string? _clientId;
    private string? _exitIp;
    private string? _exitLocation;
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
        _switchTimer.Tick += async (_, _) => await SwitchMixedNodeAsync();
        _options = settings.Load();
        LoadOptions();
        TxtAppName.Text = BrandConfig.AppName;
        TxtVersion.Text = AppConfig.VersionDisplay;
        AreaList.ItemsSource = _areas;
        _vpn.Exited += (_, _) => Dispatcher.InvokeAsync(() => OnConnectionLostAsync("连接组件意外退出"));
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

    private async Task LoadAreasAsync()
    {
        _areasCts?.Cancel();
        var cts = _areasCts = new CancellationTokenSource();
        BtnRefresh.IsEnabled = false;
        TxtLineStatus.Text = "加载中...";
        try
        {
            var (areas, _) = await _api.GetSk5AreasAsync(_token, cts.Token);
            var items = areas.Select(area => new AreaItem { Area = area }).ToList();
            ShowAreas(items);
            TxtLineStatus.Text = $"共 {items.Count} 条线路";
            await MeasureLatenciesAsync(items, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppLogger.Error("Load SK5 areas failed", ex);
            TxtLineStatus.Text = "线路加载失败：" + ex.Message;
        }
        finally
        {
            if (_areasCts == cts)
                BtnRefresh.IsEnabled = true;
        }
    }

    private void ShowAreas(List<AreaItem> items)
    {
        _areas.Clear();
        for (var i = 0; i < items.Count; i++)
            _areas.Add(new AreaListItem { Item = items[i], Index = i + 1, IsMixed = _options.MixedMode });
        var last = _areas.FirstOrDefault(a => a.Item.Address == _options.LastSelectedArea);
        if (last == null)
            return;
        AreaList.SelectedItem = last;
        AreaList.ScrollIntoView(last);
    }

    private static async Task MeasureLatenciesAsync(List<AreaItem> items, CancellationToken cancellationToken)
    {
        var probes = items.Select(item => new Area { Sk5Host = item.Area.Sk5Host, Sk5Port = item.Area.Sk5Port }).ToList();
        await ApiService.MeasureAreaLatenciesAsync(probes, cancellationToken);
        for (var i = 0; i < items.Count; i++)
            items[i].UpdatePing(probes[i].Ping);
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        AppLogger.Operation("刷新线路列表。");
        await LoadAreasAsync();
    }

    private void AreaList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (AreaList.SelectedItem is not AreaListItem selected || selected.Item.Address == _options.LastSelectedArea)
            return;
        SaveOptions(s => s.LastSelectedArea = selected.Item.Address);
    }

    private void LoadOptions()
    {
        ChkMixedMode.IsChecked = _options.MixedMode;
        ChkMixedAutoSwitch.IsChecked = _options.MixedAutoSwitch;
        TxtMixedInterval.Text = _options.MixedDialIntervalSeconds.ToString();
        ChkClearIECache.IsChecked = _options.ClearIECacheOnConnect;
        ChkMinimizeOnConnect.IsChecked = _options.MinimizeOnConnect;
        ChkEnableUdp.IsChecked = _options.EnableUdpMode;
        ChkDisableNetwork.IsChecked = _options.DisableNetworkOnDisconnect;
        ChkAutoReconnect.IsChecked = _options.AutoReconnect;
        TxtReconnectAttempts.Text = _options.ReconnectAttempts.ToString();
        TxtKillProcesses.Text = string.Join(",", _options.KillProcesses);
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        var mixedChanged = _options.MixedMode != (ChkMixedMode.IsChecked == true);
        SaveOptions(s =>
        {
            s.MixedMode = ChkMixedMode.IsChecked == true;
            s.MixedAutoSwitch = ChkMixedAutoSwitch.IsChecked == true;
            s.MixedDialIntervalSeconds = int.TryParse(TxtMixedInterval.Text.Trim(), out var interval) ? interval : s.MixedDialIntervalSeconds;
            s.ClearIECacheOnConnect = ChkClearIECache.IsChecked == true;
            s.MinimizeOnConnect = ChkMinimizeOnConnect.IsChecked == true;
            s.EnableUdpMode = ChkEnableUdp.IsChecked == true;
            s.DisableNetworkOnDisconnect = ChkDisableNetwork.IsChecked == true;
            s.AutoReconnect = ChkAutoReconnect.IsChecked == true;
            s.ReconnectAttempts = int.TryParse(TxtReconnectAttempts.Text.Trim(), out var attempts) ? attempts : s.ReconnectAttempts;
            s.KillProcesses = TxtKillProcesses.Text.Split([',', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        });
        LoadOptions();
        if (mixedChanged)
        {
            AppLogger.Operation(_options.MixedMode ? "开启混合模式。" : "关闭混合模式。");
            ShowAreas(_areas.Select(a => a.Item).ToList());
        }

        if (_session != null)
            StartMixedSwitchTimer();
    }

    private void SaveOptions(Action<AppSettings> change)
    {
        var settings = _settings.Load();
        change(settings);
        _settings.Save(settings);
        _options = settings;
    }

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_vpn.Status == VpnStatus.Connected)
        {
            AppLogger.Operation("用户点击断开。");
            await DisconnectAsync();
            return;
        }

        bool connected;
        if (_options.MixedMode)
        {
            if (!_areas.Any(a => a.Item.IsSelected))
            {
                MessageBox.Show("混合模式下请先勾选线路。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AppLogger.Operation("用户点击连接：混合模式。");
            connected = await DialMixedAsync(true);
        }
        else
        {
            if (AreaList.SelectedItem is not AreaListItem selected)
            {
                MessageBox.Show("请先选择一条线路。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AppLogger.Operation($"用户点击连接：{selected.DisplayName}。");
            connected = await ConnectAreaAsync(selected.Item);
        }

        if (connected && _options.MinimizeOnConnect)
            HideToTray();
    }

    private async Task<bool> DialMixedAsync(bool showErrors)
    {
        var exclude = _session != null ? new HashSet<int> { _session.Node.Id } : [];
        var candidates = AreaNodeSelector.ExpandActualNodeAreas(_areas.Where(a => a.Item.IsSelected).Select(a => a.Item), exclude);
        if (candidates.Count == 0)
        {
            if (showErrors)
                MessageBox.Show("勾选的线路中没有可连接的节点。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var node = candidates[Random.Shared.Next(candidates.Count)];
        await DisconnectAsync();
        return await DialAsync(node, node, showErrors);
    }

    private async Task SwitchMixedNodeAsync()
    {
        if (_session == null || !_options.MixedMode)
            return;
        AppLogger.Operation("混合模式自动切换线路。");
        await DialMixedAsync(false);
    }

    private void StartMixedSwitchTimer()
    {
        _switchTimer.Stop();
        if (!_options.MixedMode || !_options.MixedAutoSwitch)
            return;
        var seconds = _options.MixedDialIntervalSeconds > 0
            ? _options.MixedDialIntervalSeconds
            : _api.LastClientConfig?.DefaultDialInterval ?? AppConfig.DefaultDialIntervalSeconds;
        _switchTimer.Interval = TimeSpan.FromSeconds(seconds);
        _switchTimer.Start();
    }

    private async Task<bool> ConnectAreaAsync(AreaItem area)
    {
        var key = AreaNodeSelector.BuildRandomScopeKey("sk5", area.IpType, area);
        if (!_dialledNodes.TryGetValue(key, out var dialled))
            _dialledNodes[key] = dialled = [];
        if (!AreaNodeSelector.HasConnectableNode(area, dialled))
            dialled.Clear();
        var node = AreaNodeSelector.ResolveActualNode(area, dialled);
        dialled.Add(node.NodeId);
        return await DialAsync(area, node, true);
    }

    private async Task<bool> DialAsync(AreaItem line, AreaItem node, bool showErrors)
    {
        SetStatus(VpnStatus.Connecting);
        foreach (var processName in _options.KillProcesses)
            ClientCleanupService.KillProcess(processName);
        if (_options.ClearIECacheOnConnect)
            ClientCleanupService.ClearIECache();
        await NetworkDiagnostics.LogSnapshotAsync("before-connect");
        try
        {
            _clientId ??= DeviceIdentityService.GetOrCreateClientId();
            var session = await _api.RequestSk5CredentialAsync(node.NodeId, _token, _clientId)
                ?? throw new InvalidOperationException("连接账号获取失败");
            var result = await _vpn.ConnectAsync(session, _options.EnableUdpMode);
            await NetworkDiagnostics.LogSnapshotAsync("after-connect");
            if (!result.Success)
            {
                AppLogger.Operation($"连接失败：{result.Message}（错误码 {result.ErrorCode}）。");
                await _api.CloseSk5SessionAsync(_token, _clientId, session.SessionId);
                SetStatus(VpnStatus.Disconnected);
                if (showErrors)
                    MessageBox.Show("连接失败：" + result.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            _session = session;
            _sessionLine = line;
            AppLogger.Operation($"连接成功：{node.DisplayName}。");
            SetStatus(VpnStatus.Connected);
            await ShowExitIpAsync(session.Node.Id);
            StartHeartbeat(session);
            StartMixedSwitchTimer();
            return true;
        }
        catch (Sk5RealNameRequiredException ex)
        {
            AppLogger.Operation("连接失败：账号未实名认证。");
            SetStatus(VpnStatus.Disconnected);
            if (showErrors)
            {
                MessageBox.Show(ex.Message, "需要实名认证", MessageBoxButton.OK, MessageBoxImage.Information);
                OpenPortal(AppConfig.Sk5RealNameUrl(_token));
            }
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Error("SK5 connect failed", ex);
            AppLogger.Operation("连接失败：" + ex.Message);
            SetStatus(VpnStatus.Disconnected);
            if (showErrors)
                MessageBox.Show("连接失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private async Task ShowExitIpAsync(int nodeId)
    {
        var info = await _api.GetSk5IpInfoDetailAsync(nodeId);
        if (info.Success)
        {
            _exitIp = info.Ip;
            _exitLocation = info.Location;
            TxtExitIp.Text = $"出口IP：{info.Ip}  {info.Location}";
            return;
        }

        TxtExitIp.Text = "出口IP：" + await _api.GetIpInfoAsync();
    }

    private void StartHeartbeat(Sk5CredentialPayload session)
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts = new CancellationTokenSource();
        _ = HeartbeatLoopAsync(session, _heartbeatCts.Token);
    }

    private async Task HeartbeatLoopAsync(Sk5CredentialPayload session, CancellationToken cancellationToken)
    {
        var delay = _api.LastClientConfig?.HeartbeatInterval ?? AppConfig.Sk5HeartbeatIntervalSeconds;
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), cancellationToken);
                var result = await _api.HeartbeatSk5Async(_token, _clientId!, session.SessionId, session.Node.Id, session.Node.Host, _exitIp, _exitLocation);
                failures = 0;
                delay = result.NextHeartbeatAfter;
                if (!string.IsNullOrWhiteSpace(result.PlanExpireAt))
                    TxtPlanExpire.Text = "到期：" + result.PlanExpireAt;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                failures++;
                AppLogger.Error($"SK5 heartbeat failed {failures}/3", ex);
                if (failures >= 3 && !cancellationToken.IsCancellationRequested)
                {
                    await OnConnectionLostAsync("连续 3 次心跳失败：" + ex.Message);
                    return;
                }
            }
        }
    }

    private async Task OnConnectionLostAsync(string reason)
    {
        if (_session == null)
            return;

        AppLogger.Operation("连接已断开：" + reason);
        var failedNodeId = _session.Node.Id;
        var line = _sessionLine;
        await DisconnectAsync();
        if (_options.AutoReconnect && line != null)
        {
            for (var attempt = 1; attempt <= _options.ReconnectAttempts; attempt++)
            {
                AppLogger.Operation($"自动重连：第 {attempt}/{_options.ReconnectAttempts} 次。");
                var node = AreaNodeSelector.ResolveActualNode(line, AreaNodeSelector.HasConnectableNode(line, failedNodeId) ? failedNodeId : null);
                if (await DialAsync(line, node, false))
                    return;
            }
        }

        if (_options.DisableNetworkOnDisconnect)
        {
            var killSwitch = await NetworkAdapterKillSwitchService.DisableActivePhysicalAdaptersAsync();
            MessageBox.Show(killSwitch.Success
                    ? $"连接已断开：{reason}\n已禁用网卡：{killSwitch.Message}"
                    : $"连接已断开：{reason}\n禁用网卡失败：{killSwitch.Message}",
                "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show("连接已断开：" + reason, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task DisconnectAsync()
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts = null;
        _switchTimer.Stop();
        await _vpn.DisconnectAsync();
        var session = _session;
        _session = null;
        _sessionLine = null;
        _exitIp = null;
        _exitLocation = null;
        TxtExitIp.Text = "出口IP：-";
        SetStatus(VpnStatus.Disconnected);
        if (session == null)
            return;
        await _api.CloseSk5SessionAsync(_token, _clientId!, session.SessionId);
        await NetworkDiagnostics.LogSnapshotAsync("after-disconnect");
    }

    private void SetStatus(VpnStatus status)
    {
        BtnConnect.IsEnabled = status != VpnStatus.Connecting;
        BtnConnect.Content = status switch
        {
            VpnStatus.Connected => "断开",
            VpnStatus.Connecting => "连接中...",
            _ => "连接"
        };
        TxtConnStatus.Text = status switch
        {
            VpnStatus.Connected => "已连接",
            VpnStatus.Connecting => "正在连接...",
            _ => "未连接"
        };
        TxtStatus.Text = TxtConnStatus.Text;
    }

    private async Task LoadAccountDetailsAsync()
    {
        var limit = await _api.GetSk5UserBandwidthLimitAsync(_token);
        TxtBandwidth.Text = limit > 0 ? $"{limit} Kbps" : "不限速";
        await RefreshSk5PlanAsync();
        await LoadAreasAsync();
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
                await DisconnectAsync();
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

    private async void ExitApplication()
    {
        if (_exiting)
            return;
        _exiting = true;
        AppLogger.Operation("退出程序。");
        _planTimer.Stop();
        await DisconnectAsync();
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
