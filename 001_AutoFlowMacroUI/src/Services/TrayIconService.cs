using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Forms = System.Windows.Forms;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Lightweight (System.Windows.Forms.NotifyIcon) tray host. The icon stays
/// visible while the window is minimized/minimized-to-tray, right-click offers
/// quick actions and left-click restores the main window.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;

    /// <summary>Fired when the user requests the main window be shown.</summary>
    public event Action? ShowRequested;

    /// <summary>Fired when the user asks to start replay.</summary>
    public event Action? PlayRequested;

    /// <summary>Fired when the user asks to stop replay.</summary>
    public event Action? StopRequested;

    /// <summary>Fired when the user asks to open settings.</summary>
    public event Action? SettingsRequested;

    /// <summary>Fired when the user asks to open the scheduler window.</summary>
    public event Action? SchedulerRequested;

    /// <summary>Fired when the user asks to exit the app.</summary>
    public event Action? QuitRequested;

    public TrayIconService(string tooltip)
    {
        _icon = new Forms.NotifyIcon
        {
            Icon = ResolveAppIcon(),
            Text = tooltip,
            Visible = true,
        };

        _icon.MouseClick += OnIconClicked;
        RebuildMenu();
    }

    /// <summary>
    /// Fires when a favorite tray item is clicked (repopulated on RebuildMenu).
    /// </summary>
    public event Action<string>? FavoriteRequested;

    /// <summary>
    /// Optional provider of favorited macro paths, queried on every menu build.
    /// </summary>
    public Func<IReadOnlyList<string>>? FavoritesProvider { get; set; }

    /// <summary>
    /// Optional provider of recently-opened macro paths, queried on every menu build.
    /// </summary>
    public Func<IReadOnlyList<string>>? RecentProvider { get; set; }

    /// <summary>Fires when a recent-file tray item is clicked.</summary>
    public event Action<string>? RecentRequested;

    /// <summary>Shows a balloon notification from the tray icon (e.g. playback started/ended/failed).</summary>
    public void ShowBalloon(string title, string body, bool isError = false, int timeoutMs = 5000)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = body;
        _icon.BalloonTipIcon = isError ? Forms.ToolTipIcon.Error : Forms.ToolTipIcon.Info;
        _icon.ShowBalloonTip(timeoutMs);
    }

    /// <summary>
    /// Rebuilds the tray context menu so dynamic items (e.g. favorites)
    /// reflect the current provider data. Safe to call repeatedly.
    /// </summary>
    public void RebuildMenu()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(L("TrayShowWindow"), null, (_, _) => ShowRequested?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(L("Play"), null, (_, _) => PlayRequested?.Invoke());
        menu.Items.Add(L("Stop"), null, (_, _) => StopRequested?.Invoke());

        // --- Favorite macros
        var favorites = FavoritesProvider?.Invoke() ?? Array.Empty<string>();
        // Both providers are read before any item is added so one separator can serve the
        // favorites and recent blocks together; with both empty no separator appears and Play/Stop
        // run straight into the scheduler group.
        var recent = RecentProvider?.Invoke() ?? Array.Empty<string>();
        if (favorites.Count > 0 || recent.Count > 0)
        {
            menu.Items.Add(new Forms.ToolStripSeparator());
        }
        if (favorites.Count > 0)
        {
            var favMenu = new Forms.ToolStripMenuItem(L("TrayFavorites"));
            foreach (string path in favorites)
            {
                // The label shows only the file name; the full path goes in the tooltip so two
                // favorites with the same name in different folders can still be told apart.
                var item = new Forms.ToolStripMenuItem(System.IO.Path.GetFileNameWithoutExtension(path))
                {
                    ToolTipText = path,
                };
                item.Click += (_, _) => FavoriteRequested?.Invoke(path);
                favMenu.DropDownItems.Add(item);
            }
            menu.Items.Add(favMenu);
        }

        // --- Recent files
        if (recent.Count > 0)
        {
            var recentMenu = new Forms.ToolStripMenuItem(L("TrayRecent"));
            // The submenu holds at most ten recent entries however many the provider returns;
            // favorites have no such cap.
            foreach (string path in recent.Take(AppSettings.MaxRecentFiles))
            {
                var item = new Forms.ToolStripMenuItem(System.IO.Path.GetFileNameWithoutExtension(path))
                {
                    ToolTipText = path,
                };
                item.Click += (_, _) => RecentRequested?.Invoke(path);
                recentMenu.DropDownItems.Add(item);
            }
            menu.Items.Add(recentMenu);
        }

        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(L("SchedulerTitle"), null, (_, _) => SchedulerRequested?.Invoke());
        menu.Items.Add(L("Settings"), null, (_, _) => SettingsRequested?.Invoke());
        menu.Items.Add(L("Quit"), null, (_, _) => QuitRequested?.Invoke());
        // The new menu is attached before the old one is disposed so the icon never holds a
        // disposed strip, even for a moment, while the menu is rebuilt.
        var old = _icon.ContextMenuStrip;
        _icon.ContextMenuStrip = menu;
        old?.Dispose();
    }

    private void OnIconClicked(object? sender, Forms.MouseEventArgs e)
    {
        // Only the left button restores the window; right-click is left to NotifyIcon, which shows
        // the context menu.
        if (e.Button == Forms.MouseButtons.Left)
        {
            ShowRequested?.Invoke();
        }
    }

    private static string L(string key) => LocalizationService.Instance[key];

    private static System.Drawing.Icon ResolveAppIcon()
    {
        // Prefer the actual exe's embedded icon so the tray shows the same
        // icon Windows uses for the regular window.
        try
        {
            // MainModule can throw on process access or return null; both cases fall back to the
            // generic icon below.
            string? exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath))
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (icon != null)
                {
                    return icon;
                }
            }
        }
        catch
        {
            // Fall through to the generic application icon below.
        }

        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hiding the icon first takes it out of the notification area right away instead of
        // leaving a stale icon until the mouse passes over it.
        _icon.Visible = false;
        // The context menu is not owned by NotifyIcon's dispose, so it is released here on its
        // own.
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
