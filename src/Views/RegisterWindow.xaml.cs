/*
 * Runs a registration dialog. It loads an image captcha, checks the form locally, and posts it to
 * the register endpoint. When the reply code is 200, it exposes the submitted username and
 * password to the caller and closes with DialogResult true. The captcha fetch and the registration
 * share one HttpClient whose handler keeps cookies in _cookies, so any session the captcha
 * response sets is sent back with the form. Every failed submission clears the captcha box and
 * fetches a fresh image.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TorroVio.Views;

public partial class RegisterWindow : Window
{
    private readonly HttpClient _http;
    /// <summary>
    /// Shared by both requests, so the captcha and the form belong to the same server session.
    /// </summary>
    private readonly CookieContainer _cookies = new();

    /// <summary>
    /// Filled only on a successful registration, and empty otherwise.
    /// </summary>
    public string RegisteredUsername { get; private set; } = "";
    public string RegisteredPassword { get; private set; } = "";

    public RegisterWindow()
    {
        InitializeComponent();

        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(AppConfig.HttpTimeoutSeconds) };

        Loaded += async (_, _) => await RefreshCaptchaAsync();
    }

    private async Task RefreshCaptchaAsync()
    {
        TxtCaptchaLoading.Visibility = Visibility.Visible;
        ImgCaptcha.Source = null;
        try
        {
            // The millisecond timestamp makes each request URL unique, so no cached image is
            // reused.
            var bytes = await _http.GetByteArrayAsync($"{AppConfig.CaptchaUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
            using var ms = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the image during EndInit, so the MemoryStream can be disposed when
            // the using block ends. Freeze lets the frozen bitmap be shared across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            ImgCaptcha.Source = bitmap;
            TxtCaptchaLoading.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ShowError("验证码加载失败：" + ex.Message);
            // On failure the loading text stays visible as a refresh label. Clicking the captcha
            // box calls RefreshCaptchaAsync again.
            TxtCaptchaLoading.Text = "刷新";
        }
    }

    private async void CaptchaBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        await RefreshCaptchaAsync();
    }

    private async void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        await SubmitRegisterAsync();
    }

    private async Task SubmitRegisterAsync()
    {
        var username = TxtUsername.Text.Trim();
        var password = TxtPassword.Password;
        var confirmPassword = TxtConfirmPassword.Password;
        var phone = TxtPhone.Text.Trim();
        var captcha = TxtCaptcha.Text.Trim();

        // Nothing is sent while any field fails, and only the first failure is shown.
        var validationError = ValidateInput(username, password, confirmPassword, phone, captcha);
        if (validationError != null)
        {
            ShowError(validationError);
            return;
        }
        HideError();

        // The button stays disabled until the finally block, which blocks double submission.
        BtnRegister.IsEnabled = false;
        BtnRegister.Content = "注册中...";

        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["username"] = username,
                ["password"] = password,
                ["confirmPassword"] = confirmPassword,
                ["phone"] = phone,
                ["captcha"] = captcha
            });
            var response = await _http.PostAsync(AppConfig.RegisterUrl, form);
            var json = await response.Content.ReadAsStringAsync();
            var node = JsonNode.Parse(json);
            // Accepts "code" or "status" and defaults to 0, so a reply with neither counts as a
            // failure. A non-numeric value throws and is reported through the catch below.
            var code = node?["code"]?.GetValue<int?>()
                ?? node?["status"]?.GetValue<int?>()
                ?? 0;
            // The first non-null of message, info or msg is shown, with a generic failure text as
            // the fallback.
            var message = node?["message"]?.GetValue<string>()
                ?? node?["info"]?.GetValue<string>()
                ?? node?["msg"]?.GetValue<string>()
                ?? "注册失败";

            if (code == 200)
            {
                RegisteredUsername = username;
                RegisteredPassword = password;
                MessageBox.Show("账号已注册成功，请登录。", "注册成功", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError(message);
                // The captcha is cleared and reloaded after a failure, because the old image is
                // assumed to be spent.
                TxtCaptcha.Text = "";
                await RefreshCaptchaAsync();
            }
        }
        catch (Exception ex)
        {
            ShowError("网络错误：" + ex.Message);
            TxtCaptcha.Text = "";
            await RefreshCaptchaAsync();
        }
        finally
        {
            BtnRegister.IsEnabled = true;
            BtnRegister.Content = "立即注册";
        }
    }

    /// <summary>
    /// Checks run in order and return the first message that applies, or null when everything
    /// passes. The username must be 4 to 20 characters of ASCII letters, digits or underscore. The
    /// password only needs to be non-blank and equal to the confirmation.
    /// </summary>
    private static string? ValidateInput(string username, string password, string confirmPassword, string phone, string captcha)
    {
        if (string.IsNullOrWhiteSpace(username))
            return "账号不能为空";
        if (username.Length < 4 || username.Length > 20)
            return "账号长度必须在4-20个字符之间";
        if (!System.Text.RegularExpressions.Regex.IsMatch(username, @"^[a-zA-Z0-9_]+$"))
            return "账号只能包含字母、数字和下划线";
        if (string.IsNullOrWhiteSpace(password))
            return "密码不能为空";
        if (password != confirmPassword)
            return "两次密码输入不一致";
        // The phone number must be 11 digits, starting with 1 followed by a digit from 3 to 9.
        // Empty input fails here.
        if (!System.Text.RegularExpressions.Regex.IsMatch(phone, @"^1[3-9]\d{9}$"))
            return "手机号格式不正确";
        if (string.IsNullOrWhiteSpace(captcha))
            return "请输入图形验证码";
        return null;
    }

    private void ShowError(string message)
    {
        ViewFeedbackHelper.ShowError(TxtError, ErrorPanel, message);
    }

    private void HideError()
    {
        ViewFeedbackHelper.HideError(ErrorPanel);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => WindowChromeHelper.DragMoveOnLeftButton(this, e);
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void BackToLogin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }
}
