using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using Microsoft.Extensions.DependencyInjection;

namespace CodeClipWindows;

/// <summary>
/// The tray icon and its menu: pairing, settings and exit.
/// </summary>
public class TrayIconHost : IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly TaskbarIcon _taskbarIcon;

    public TrayIconHost(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem("Pairing...", OpenPairingWindow));
        menu.Items.Add(CreateMenuItem("Settings...", () => _serviceProvider.GetRequiredService<SettingsWindow>().Show()));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Exit", () => Application.Current.Shutdown()));

        _taskbarIcon = new TaskbarIcon
        {
            Icon = IconHelper.GetIcon(),
            ToolTipText = "CodeClip",
            ContextMenu = menu
        };
        // An icon made in code, not placed in XAML, is only shown once created explicitly.
        _taskbarIcon.ForceCreate();
    }

    /// <summary>
    /// Brings the open pairing window forward, or shows a new one.
    /// </summary>
    public void OpenPairingWindow()
    {
        var openWindow = Application.Current.Windows.OfType<PairingWindow>().FirstOrDefault();
        if (openWindow != null)
            openWindow.Activate();
        else
            _serviceProvider.GetRequiredService<PairingWindow>().Show();
    }

    public void Dispose() => _taskbarIcon.Dispose();

    private static MenuItem CreateMenuItem(string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }
}
