using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Views;

public partial class UpdateDownloadWindow : Window
{
    private readonly AppUpdateInfo _update;
    private CancellationTokenSource? _downloadCts;

    public string? InstallerPath { get; private set; }

    public UpdateDownloadWindow(AppUpdateInfo update)
    {
        InitializeComponent();
        _update = update;
        TxtVersion.Text = $"新版本 v{update.Version}（当前 {AppConfig.VersionDisplay}）";
        TxtNotes.Text = string.IsNullOrWhiteSpace(update.Notes) ? "修复已知问题，提升稳定性。" : update.Notes;
        BtnCancel.Content = update.Force ? "退出" : "取消";
    }

    private async void BtnDownload_Click(object sender, RoutedEventArgs e)
    {
        AppLogger.Operation($"开始下载新版本 {_update.Version}。");
        BtnDownload.IsEnabled = false;
        BtnDownload.Content = "下载中...";
        DownloadProgress.Visibility = Visibility.Visible;
        DownloadProgress.Value = 0;
        ViewFeedbackHelper.HideError(ErrorPanel);
        _downloadCts = new CancellationTokenSource();

        try
        {
            var fileName = Path.GetFileName(new Uri(_update.Url).LocalPath);
            var path = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(fileName) ? $"{BrandConfig.ProductName}-setup.exe" : fileName);
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(AppConfig.UpdateDownloadTimeoutSeconds) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(BrandConfig.AppUpdateUserAgent);
            using var response = await client.GetAsync(_update.Url, HttpCompletionOption.ResponseHeadersRead, _downloadCts.Token);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using (var source = await response.Content.ReadAsStreamAsync(_downloadCts.Token))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, _downloadCts.Token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), _downloadCts.Token);
                    received += read;
                    DownloadProgress.IsIndeterminate = total <= 0;
                    if (total > 0)
                        DownloadProgress.Value = received * 100.0 / total;
                }
            }

            InstallerPath = path;
            DialogResult = true;
        }
        catch (OperationCanceledException) when (_downloadCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppLogger.Error("Update download failed", ex);
            ViewFeedbackHelper.ShowError(TxtError, ErrorPanel, "下载失败：" + ex.Message);
            BtnDownload.IsEnabled = true;
            BtnDownload.Content = "重新下载";
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => WindowChromeHelper.DragMoveOnLeftButton(this, e);

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
        DialogResult = false;
    }
}
