/*
 * Shows the app's notification-area icon and its right-click menu. The icon is redrawn whenever
 * the orchestrator state or the taskbar theme changes, always on the dispatcher of the thread that
 * built the service. The menu items are recreated from TrayMenuModel.Build each time the menu
 * opens, and again when the state changes while it is open. Clicks either act directly on the
 * orchestrator and the storage or are passed out as events for the app to handle. The meaning of
 * the update entry is fixed in _updateAction when the menu is built, so a click does what the menu
 * showed even if the update state has moved on.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Threading;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Updates;

namespace SpeakLord.Services;

/// <summary>
/// The notify icon and its menu. The icon follows the app state and the taskbar theme; the
/// menu is built from <see cref="TrayMenuModel"/> each time it opens. Actions that belong to the
/// app (settings, import, updates, exit) are raised as events, the rest is done here.
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Which update request a click on the update entry raises; None makes the click do nothing, as
    /// during a check or a download.
    /// </summary>
    public enum UpdateMenuAction
    {
        None,
        Install,
        Download,
        Check,
    }

    private readonly StorageService _storage;
    private readonly OrchestratorService _orchestrator;
    private readonly HistoryStore _history;
    private readonly UpdateService _updates;
    private readonly Dispatcher _dispatcher;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private readonly Font _bold;
    /// <summary>
    /// Written by every RebuildMenu and read by Run, so it always matches the text of the menu
    /// currently built.
    /// </summary>
    private UpdateMenuAction _updateAction;
    private bool _disposed;

    public event Action? SettingsRequested;
    public event Action? SetupAiRequested;
    public event Action? ImportRequested;
    public event Action? CopyLastResultRequested;
    public event Action? ExitRequested;
    public event Action? UpdateRequested;
    public event Action? UpdateDownloadRequested;
    public event Action? UpdateCheckRequested;

    public TrayService(StorageService storage, OrchestratorService orchestrator, HistoryStore history,
        UpdateService updates)
    {
        _storage = storage;
        _orchestrator = orchestrator;
        _history = history;
        _updates = updates;
        // Built by App.Compose on the UI thread; the state events may come from elsewhere.
        _dispatcher = Dispatcher.CurrentDispatcher;

        // One bold font shared by all header and bold items. It is disposed only in Dispose, so
        // the items never own it.
        _bold = new Font(_menu.Font, System.Drawing.FontStyle.Bold);
        // Rebuilding on every opening means the menu never shows stale modes, settings or update
        // progress.
        _menu.Opening += (_, _) => RebuildMenu();
        _icon = new NotifyIcon { ContextMenuStrip = _menu };
        // Sets the icon before it becomes visible, so the notification area is never shown an
        // empty icon.
        RefreshIcon();
        _icon.Visible = true;

        _orchestrator.StateChanged += OnStateChanged;
        ThemeService.TaskbarThemeChanged += OnTaskbarThemeChanged;
    }

    /// <summary>
    /// InvokeAsync queues the redraw on the UI thread without blocking the thread that raised the
    /// event.
    /// </summary>
    private void OnStateChanged(AppState state) => _dispatcher.InvokeAsync(RefreshIcon);

    private void OnTaskbarThemeChanged(bool light) => _dispatcher.InvokeAsync(RefreshIcon);

    private void RefreshIcon()
    {
        if (_disposed)
        {
            return;
        }
        AppState state = _orchestrator.State;
        using Bitmap bitmap = TrayGlyph.Render(SystemInformation.SmallIconSize.Width, state, ThemeService.TaskbarIsLight);
        // The old icon is swapped out first and disposed afterwards, so the notify icon never
        // refers to a disposed icon.
        Icon? previous = _icon.Icon;
        _icon.Icon = TrayGlyph.ToIcon(bitmap);
        previous?.Dispose();
        _icon.Text = "SpeakLord – " + TrayMenuModel.StatusText(state);
        // An open menu shows the state in its header and entries.
        if (_menu.Visible)
        {
            RebuildMenu();
        }
    }

    /// <summary>Opens the menu at the mouse pointer, or closes it when it is open (command "menu").</summary>
    public void ToggleMenu()
    {
        if (_disposed)
        {
            return;
        }
        if (_menu.Visible)
        {
            _menu.Close();
            return;
        }
        _menu.Show(Cursor.Position);
        // Without the foreground the menu would not close on a click elsewhere.
        NativeMethods.SetForegroundWindow(_menu.Handle);
    }

    private void RebuildMenu()
    {
        var update = DescribeUpdate();
        _updateAction = update.Action;
        // Only whether the latest history entry has text matters here; the copy itself is left to
        // the app through CopyLastResultRequested.
        bool hasLastResult = !string.IsNullOrEmpty(_history.GetLatestResultText());
        List<TrayEntry> entries = TrayMenuModel.Build(_orchestrator.State, _storage.Settings, _storage.Modes,
            hasLastResult, update);

        _menu.SuspendLayout();
        // Clear alone only removes items, so they are disposed first. Copying them to a list
        // avoids changing the collection while iterating over it.
        foreach (ToolStripItem old in _menu.Items.Cast<ToolStripItem>().ToList())
        {
            old.Dispose();
        }
        _menu.Items.Clear();
        _menu.Items.AddRange(entries.Select(CreateItem).ToArray());
        _menu.ResumeLayout();
    }

    private (string Text, UpdateMenuAction Action) DescribeUpdate()
    {
        string? version = _updates.Latest?.Version;
        // Ready offers install and Available offers download. Downloading and Checking show status
        // text with no action, and any other state offers a new check. For example, a Progress of
        // 0.423 shows as 42 %.
        return _updates.State switch
        {
            UpdateState.Ready => ($"Update auf Version {version} installieren", UpdateMenuAction.Install),
            UpdateState.Available => ($"Update auf Version {version} herunterladen", UpdateMenuAction.Download),
            UpdateState.Downloading => ($"Lade Version {version}… {_updates.Progress * 100:0} %", UpdateMenuAction.None),
            UpdateState.Checking => ("Suche nach Updates…", UpdateMenuAction.None),
            _ => ("Nach Updates suchen", UpdateMenuAction.Check),
        };
    }

    private ToolStripItem CreateItem(TrayEntry entry)
    {
        if (entry.IsSeparator)
        {
            return new ToolStripSeparator();
        }
        if (entry.IsHeader || entry.IsCaption)
        {
            var label = new ToolStripLabel(entry.Text) { Enabled = entry.Enabled };
            if (entry.IsHeader)
            {
                label.Font = _bold;
            }
            else
            {
                label.ForeColor = SystemColors.GrayText;
            }
            return label;
        }

        var item = new ToolStripMenuItem(entry.Text)
        {
            Enabled = entry.Enabled,
            Checked = entry.Checked,
            ShortcutKeyDisplayString = entry.Hint,
        };
        if (entry.Bold)
        {
            item.Font = _bold;
        }
        // An entry with children becomes a submenu and gets no click handler of its own, even if
        // it carries an action.
        if (entry.Children is { } children)
        {
            item.DropDownItems.AddRange(children.Select(CreateItem).ToArray());
        }
        else if (entry.Action != TrayAction.None)
        {
            // The closure captures the entry, so Run sees the action and argument it had at build
            // time.
            item.Click += (_, _) => Run(entry);
        }
        return item;
    }

    private void Run(TrayEntry entry)
    {
        switch (entry.Action)
        {
            case TrayAction.Toggle:
                // The foreground window is the taskbar here, not a paste target.
                _orchestrator.Toggle(captureTarget: false);
                break;
            case TrayAction.Meeting:
                _orchestrator.StartMeeting();
                break;
            case TrayAction.Import:
                ImportRequested?.Invoke();
                break;
            case TrayAction.CopyLastResult:
                CopyLastResultRequested?.Invoke();
                break;
            // A SelectMode entry with no argument does nothing. The same goes for a SetSource
            // argument that does not parse as an AudioSourceKind.
            case TrayAction.SelectMode when entry.Argument is { } modeId:
                _orchestrator.SelectMode(modeId);
                break;
            case TrayAction.SetSource when Enum.TryParse(entry.Argument, out AudioSourceKind source):
                _storage.Settings.Audio.Source = source;
                _storage.SaveSettings();
                break;
            case TrayAction.OpenFolder:
                OpenFolder(_storage.ExportDirectory);
                break;
            case TrayAction.Settings:
                SettingsRequested?.Invoke();
                break;
            case TrayAction.SetupAi:
                SetupAiRequested?.Invoke();
                break;
            case TrayAction.Update:
                // Follows the action fixed when the menu was built, not the current update state.
                switch (_updateAction)
                {
                    case UpdateMenuAction.Install:
                        UpdateRequested?.Invoke();
                        break;
                    case UpdateMenuAction.Download:
                        UpdateDownloadRequested?.Invoke();
                        break;
                    case UpdateMenuAction.Check:
                        UpdateCheckRequested?.Invoke();
                        break;
                }
                break;
            case TrayAction.Exit:
                ExitRequested?.Invoke();
                break;
        }
    }

    /// <summary>Opens a folder in Explorer; a folder that does not exist yet is created first.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            // Does nothing for an existing folder, so it matters only for one that has not been
            // made yet.
            Directory.CreateDirectory(path);
            // The trailing separator is trimmed because a backslash right before the closing quote
            // would escape it on a Windows command line. The process object is disposed at once,
            // since nothing waits on Explorer.
            Process.Start("explorer.exe", $"\"{Path.TrimEndingDirectorySeparator(path)}\"")?.Dispose();
        }
        catch (Exception ex)
        {
            // A failure is only logged, so opening a folder never throws into a menu click.
            Log.Warn("Ordner ließ sich nicht öffnen: " + path, ex);
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing. _disposed also makes RefreshIcon calls still queued on
        // the dispatcher return early instead of touching the disposed icon.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unsubscribing first stops the static theme event from holding this instance and stops
        // new redraws from being queued.
        _orchestrator.StateChanged -= OnStateChanged;
        ThemeService.TaskbarThemeChanged -= OnTaskbarThemeChanged;
        // Hidden before disposal, so no dead icon stays in the notification area.
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.Dispose();
        _menu.Dispose();
        _bold.Dispose();
    }
}
