/*
 * Signs a user in by reading the credentials and calling the login API. On success it saves the
 * remember-me choices, builds the main window with the login data, credentials and the same API
 * and settings instances, shows it and closes itself. The password lives in two controls, a masked
 * PasswordBox and a plain TextBox. A reentrancy flag keeps them in step so a write into one does
 * not echo back, and a toggle picks which one is shown and read. Failures appear in an inline
 * error panel, and exceptions are also written to a crash report file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Views;

public partial class LoginWindow : Window
{
    private readonly ApiService _api = new();
    private readonly SettingsService _settings = new();
    /// <summary>
    /// Chooses which password control is visible and which one GetCurrentPassword reads.
    /// </summary>
    private bool _showPassword;
    /// <summary>
    /// Set while one password control is written from the other, so the written control's change
    /// handler does not copy the value back.
    /// </summary>
    private bool _syncingPassword;

    public LoginWindow()
    {
        InitializeComponent();
        TxtPassword.PasswordChanged += TxtPassword_PasswordChanged;
        UpdatePasswordVisibility();
        UpdatePasswordPlaceholder();
        LoadSavedCredentials();
    }

    private void LoadSavedCredentials()
    {
        var s = _settings.Load();
        // Remembering the password implies remembering the username, so the username and its
        // checkbox are restored when either flag is set.
        if (s.RememberUsername || s.RememberPassword)
        {
            TxtUsername.Text = s.LastUsername ?? "";
            ChkRememberUsername.IsChecked = s.RememberUsername || s.RememberPassword;
        }
        if (s.RememberPassword)
        {
            TxtPassword.Password = s.LastPassword ?? "";
            ChkRemember.IsChecked = true;
        }
        // Runs even when nothing was restored, so both password controls and the placeholder start
        // out consistent.
        SyncVisiblePasswordFromHidden();
        UpdatePasswordPlaceholder();
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e) => await DoLogin();
    private async void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // SetLoading disables the button during a request, so this check stops Enter from starting
        // a second login.
        if (e.Key == Key.Enter && BtnLogin.IsEnabled) await DoLogin();
    }

    private async System.Threading.Tasks.Task DoLogin()
    {
        var user = TxtUsername.Text.Trim();
        var pass = GetCurrentPassword();

        // The username is trimmed but the password is not, so leading or trailing spaces count as
        // part of the password.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            AppLogger.Operation("登录失败：账号或密码未填写。");
            ShowError("请输入账号和密码");
            return;
        }

        AppLogger.Operation("用户点击登录。");
        SetLoading(true);
        HideError();

        try
        {
            var resp = await _api.LoginAsync(user, pass);
            if (resp != null && resp.IsSuccess && resp.Data != null)
            {
                AppLogger.Operation("登录成功，进入连接界面。");
                var s = _settings.Load();
                s.LastUsername = user;
                // When remember-password is unchecked an empty string is stored, which clears any
                // password saved earlier. Ticking remember-password also forces RememberUsername
                // on.
                s.LastPassword = ChkRemember.IsChecked == true ? pass : string.Empty;
                s.RememberUsername = ChkRememberUsername.IsChecked == true || ChkRemember.IsChecked == true;
                s.RememberPassword = ChkRemember.IsChecked == true;
                _settings.Save(s);

                MainWindow win;
                // Handled on its own so that a constructor failure keeps this window open with the
                // error shown, instead of falling into the general handler.
                try
                {
                    win = new MainWindow(resp.Data, user, pass, _api, _settings);
                }
                catch (Exception ctorEx)
                {
                    var msg = $"[构造MainWindow]\n{ctorEx.GetType().Name}: {ctorEx.Message}\n{ctorEx.StackTrace}";
                    WriteCrashReport(msg);
                    ShowError("构造错误: " + ctorEx.Message);
                    return;
                }

                win.Show();
                Close();
            }
            else
            {
                AppLogger.Operation("登录失败：账号或密码校验未通过。");
                ShowError(resp?.ErrorMessage ?? "登录失败，请检查账号密码");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Operation("登录失败：网络异常或客户端异常。");
            // Includes the inner exception. When there is none, those parts come out empty.
            var msg = $"[DoLogin]\n{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n\nInner: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}\n{ex.InnerException?.StackTrace}";
            WriteCrashReport(msg);
            // Request failures and timeouts (HttpClient signals a timeout with
            // TaskCanceledException) get a generic retry message. Any other exception shows its
            // type and message.
            ShowError(ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException
                ? "网络错误，请重试" : $"错误[{ex.GetType().Name}]：{ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early return after a constructor failure, so the
            // button is always re-enabled.
            SetLoading(false);
        }
    }

    /// <summary>
    /// Best effort: each report overwrites the previous one. IO and access errors are swallowed so
    /// that a failed write cannot replace the login error being reported.
    /// </summary>
    private static void WriteCrashReport(string text)
    {
        try
        {
            File.WriteAllText(@"D:\torrovio_crash.txt", text);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void SetLoading(bool loading)
    {
        BtnLogin.IsEnabled = !loading;
        LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        BtnLogin.Content = loading ? "登录中..." : "登 录";
    }

    private void ShowError(string msg) => ViewFeedbackHelper.ShowError(TxtError, ErrorPanel, msg);
    private void HideError() => ViewFeedbackHelper.HideError(ErrorPanel);

    private string GetCurrentPassword()
        => _showPassword ? TxtPasswordVisible.Text : TxtPassword.Password;

    private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Mirrors typing in the masked box into the visible box. When the change itself came from
        // a sync, only the placeholder is updated.
        if (!_syncingPassword) SyncVisiblePasswordFromHidden();
        UpdatePasswordPlaceholder();
    }

    private void TxtPasswordVisible_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Writing Password below raises PasswordChanged, which sees the flag and skips copying
        // back.
        if (_syncingPassword) return;

        _syncingPassword = true;
        try
        {
            TxtPassword.Password = TxtPasswordVisible.Text;
        }
        finally
        {
            _syncingPassword = false;
        }

        UpdatePasswordPlaceholder();
    }

    private void BtnTogglePassword_Click(object sender, RoutedEventArgs e)
    {
        _showPassword = !_showPassword;
        // Copies the value from the control being hidden into the one about to be shown, so edits
        // made in either mode survive the switch.
        if (_showPassword) SyncVisiblePasswordFromHidden();
        else SyncHiddenPasswordFromVisible();

        UpdatePasswordVisibility();
    }

    private void SyncVisiblePasswordFromHidden()
    {
        // The flag is cleared in finally so that an exception cannot leave it set and silently
        // disable syncing.
        _syncingPassword = true;
        try
        {
            TxtPasswordVisible.Text = TxtPassword.Password;
        }
        finally
        {
            _syncingPassword = false;
        }
    }

    private void SyncHiddenPasswordFromVisible()
    {
        _syncingPassword = true;
        try
        {
            TxtPassword.Password = TxtPasswordVisible.Text;
        }
        finally
        {
            _syncingPassword = false;
        }
    }

    private void UpdatePasswordVisibility()
    {
        TxtPassword.Visibility = _showPassword ? Visibility.Collapsed : Visibility.Visible;
        TxtPasswordVisible.Visibility = _showPassword ? Visibility.Visible : Visibility.Collapsed;
        PasswordEyeSlash.Visibility = _showPassword ? Visibility.Collapsed : Visibility.Visible;
        BtnTogglePassword.ToolTip = _showPassword ? "隐藏密码" : "显示密码";

        // Focus moves to the control now shown, and the caret is placed after the last character.
        if (_showPassword)
        {
            TxtPasswordVisible.Focus();
            TxtPasswordVisible.CaretIndex = TxtPasswordVisible.Text.Length;
        }
        else
        {
            TxtPassword.Focus();
        }
        UpdatePasswordPlaceholder();
    }

    private void UpdatePasswordPlaceholder()
        => PwdPlaceholder.Visibility = string.IsNullOrEmpty(GetCurrentPassword()) ? Visibility.Visible : Visibility.Collapsed;

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        => WindowChromeHelper.DragMoveOnLeftButton(this, e);

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    private static void OpenExternalUrl(string url) => ExternalLinkService.Open(url);

    private void RegisterLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var dlg = new RegisterWindow { Owner = this };
        // After a successful registration the new account is filled in. Setting Password raises
        // PasswordChanged, which also updates the visible box.
        if (dlg.ShowDialog() == true)
        {
            TxtUsername.Text = dlg.RegisteredUsername;
            TxtPassword.Password = dlg.RegisteredPassword;
            ChkRememberUsername.IsChecked = true;
            HideError();
        }
    }

    private void ForgotPasswordLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => OpenExternalUrl(AppConfig.ForgotPasswordUrl);
}
