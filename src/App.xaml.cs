using System;
using System.Threading;
using System.Windows;
using TorroVio.Services;
using TorroVio.Views;

namespace TorroVio;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    private bool _ownsSingleInstanceMutex;
    private static readonly TimeSpan ExitCleanupTimeout = TimeSpan.FromSeconds(3);

    protected override async void OnStartup(StartupEventArgs e)
    {
        _singleInstanceMutex = new Mutex(true, BrandConfig.MutexName, out bool createdNew);
        _ownsSingleInstanceMutex = createdNew;
        if (!createdNew)
        {
            MessageBox.Show(
                $"{BrandConfig.AppName} 已经在运行中。",
                BrandConfig.AppName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            Shutdown();
            return;
        }

        AppLogger.InitializeForProcess();
        AppLogger.Operation("程序启动。");

        base.OnStartup(e);
        var update = await AppUpdateService.CheckAsync();
        if (update != null)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var updateWindow = new UpdateDownloadWindow(update);
            if (updateWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(updateWindow.InstallerPath))
            {
                try
                {
                    AppLogger.Operation("更新安装包下载完成，准备启动安装程序。");
                    AppUpdateService.LaunchInstaller(updateWindow.InstallerPath);
                    Shutdown();
                    return;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Update failed", ex);
                    MessageBox.Show(
                        "更新下载失败，请稍后重试。\n\n如果一直失败，可以去官网下载最新版安装包。",
                        "更新失败",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    if (update.Force)
                    {
                        Shutdown();
                        return;
                    }
                }
            }
            else if (update.Force)
            {
                Shutdown();
                return;
            }
        }

        LoginWindow loginWindow = new LoginWindow();
        loginWindow.Show();
        ShutdownMode = ShutdownMode.OnLastWindowClose;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsSingleInstanceMutex)
        {
            try
            {
                if (!TunDeviceCleanupService.CleanupAsync().Wait(ExitCleanupTimeout))
                {
                    AppLogger.Info("TUN device cleanup on exit timed out; shutdown continues");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("TUN device cleanup on exit failed", ex);
            }
        }

        if (_ownsSingleInstanceMutex)
        {
            _singleInstanceMutex?.ReleaseMutex();
        }

        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
