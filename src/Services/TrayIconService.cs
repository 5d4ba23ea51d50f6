using System.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace JalraVo.Services;

/// <summary>Значок лаунчера в системном трее, пока окно свёрнуто.</summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Forms.NotifyIcon _notifyIcon;

    /// <summary>
    /// The icon stays hidden until Show. "Open", a left click and a balloon click all raise
    /// TrayClicked, while "Exit" only closes the window.
    /// </summary>
    public TrayIconService(Window window)
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => TrayClicked?.Invoke());
        menu.Items.Add("Выход", null, (_, _) => window.Close());

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Vortex Launcher",
            ContextMenuStrip = menu,
            Visible = false
        };
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) TrayClicked?.Invoke();
        };
        _notifyIcon.BalloonTipClicked += (_, _) => TrayClicked?.Invoke();
    }

    public event Action? TrayClicked;

    public void Show(string message)
    {
        _notifyIcon.Visible = true;
        _notifyIcon.ShowBalloonTip(3000, "Vortex Launcher", message, Forms.ToolTipIcon.Info);
    }

    public void Hide() => _notifyIcon.Visible = false;

    /// <summary>
    /// Hiding the icon before disposing keeps a stale icon from lingering in the tray.
    /// </summary>
    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }

    /// <summary>
    /// Falls back to the generic application icon when the process path is unknown or its icon
    /// cannot be read.
    /// </summary>
    private static Drawing.Icon LoadIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } path && Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
                return icon;
        }
        catch
        {
            // Нет доступа к exe — берём системный значок.
        }
        return Drawing.SystemIcons.Application;
    }
}
