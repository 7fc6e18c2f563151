/*
 * Wraps a hidden tray icon whose double-click and context menu call the show and exit callbacks
 * the caller passes in; after disposal, show and hide do nothing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorroVio.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _notifyIcon = new();
    private bool _disposed;

    public TrayIconService(string appName, Action showWindow, Action exitApp)
    {
        _notifyIcon.Text = appName;
        // Takes the running executable's associated icon, and uses the generic application icon
        // when extraction returns null.
        _notifyIcon.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        _notifyIcon.Visible = false;
        _notifyIcon.DoubleClick += (_, _) => showWindow();

        var menu = new ContextMenuStrip();
        menu.Items.Add("显示窗口", null, (_, _) => showWindow());
        menu.Items.Add("退出程序", null, (_, _) => exitApp());
        _notifyIcon.ContextMenuStrip = menu;
    }

    public void ShowIcon()
    {
        if (_disposed) return;
        _notifyIcon.Visible = true;
    }

    public void HideIcon()
    {
        if (_disposed) return;
        _notifyIcon.Visible = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
