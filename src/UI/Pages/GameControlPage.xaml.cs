/*
 * Shows this station's game library as a list of rows, each a GameItem that turns a sync state
 * string into a badge, a button label and visibilities. On load it reads free disk space, fetches
 * the library from the agent API, sorts it by name and starts cover downloads without waiting for
 * them. Status events from the game sync service are posted through the dispatcher to update the
 * matching row and the ready count. Row and bulk buttons pass work to the sync service, launcher
 * or fleet publisher, and sync results come back only through those status events.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.UI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace mimeNo.UI.Pages;

public sealed partial class GameControlPage : Page
{
    /// <summary>
    /// Captured on the constructing UI thread so that sync status and cover callbacks can be posted
    /// back to it before they touch rows bound to the list.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private readonly ObservableCollection<GameItem> _items = new();

    public GameControlPage()
    {
        InitializeComponent();
        GamesList.ItemsSource = _items;

        // Live updates while this page is open.
        App.GameSyncService.StatusChanged += OnSyncStatus;
        // Without this the service keeps a reference to the page and keeps posting updates after
        // the page is gone.
        Unloaded += (_, _) => App.GameSyncService.StatusChanged -= OnSyncStatus;

        // LoadAsync clears the list before filling it, so if Loaded is raised again the rows are
        // rebuilt rather than duplicated.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void OnBack(object sender, PointerRoutedEventArgs e) => Frame.Navigate(typeof(OperatorPanelPage));
    private void OnHoverEnter(object sender, PointerRoutedEventArgs e) { if (sender is UIElement u) u.Opacity = 0.82; }
    private void OnHoverExit(object sender, PointerRoutedEventArgs e) { if (sender is UIElement u) u.Opacity = 1.0; }

    private async Task LoadAsync()
    {
        UpdateDisk();
        try
        {
            var library = await App.AgentApi.GetLibraryAsync();
            // Cleared only after the fetch returns, so a throwing fetch leaves the old rows in
            // place.
            _items.Clear();
            // A null library leaves the list empty, which makes the empty state visible and the
            // ready text "0/0".
            if (library is not null)
            {
                // Ascending, case-insensitive.
                foreach (var li in library
                    .Where(i => i.Game is not null)
                    .OrderBy(i => i.Game!.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    var item = new GameItem
                    {
                        GameId = li.GameId,
                        Name = li.Game!.Name,
                        Genre = li.Game.Genre ?? "",
                        IconUrl = li.Game.IconUrl,
                        TargetPath = li.TargetPath,
                        ProgressPercent = li.ProgressPercent ?? 0,
                    };
                    // A null or empty state counts as NOT_SYNCED, so the row offers Install and is
                    // picked up by Install all.
                    item.State = string.IsNullOrEmpty(li.State) ? "NOT_SYNCED" : li.State;
                    _items.Add(item);
                    // Not awaited: the list is shown at once and each cover appears when its own
                    // download finishes.
                    _ = LoadCoverAsync(item);
                }
            }

            // The localized format receives the station label as argument 0 and the row count as
            // argument 1.
            SubtitleText.Text = string.Format(Localizer.L("gc.station"), App.StationContext.PcLabel, _items.Count);
            EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateReady();
        }
        catch (Exception ex)
        {
            // Only logged; the subtitle, empty state and ready count keep whatever they showed
            // before.
            AgentLogger.Warn($"GameControlPage load failed: {ex.Message}");
        }
    }

    private async Task LoadCoverAsync(GameItem item)
    {
        if (string.IsNullOrWhiteSpace(item.IconUrl)) return;
        var img = await RemoteImageCache.LoadAsync(item.IconUrl);
        // Setting Cover raises PropertyChanged for a bound element, so it is posted to the UI
        // thread; a null image leaves the row without a cover.
        if (img is not null) _dispatcher.TryEnqueue(() => item.Cover = img);
    }

    private void OnSyncStatus(SyncStatusReport r)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // Reports for games that have no row are dropped.
            var item = _items.FirstOrDefault(x => x.GameId == r.GameId);
            if (item is null) return;
            item.State = r.State;
            // A report without progress keeps the last known percent.
            if (r.ProgressPercent.HasValue) item.ProgressPercent = r.ProgressPercent.Value;
            UpdateReady();
        });
    }

    // ---- per-game actions ---------------------------------------------

    private async void OnGameAction(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the row's GameItem; any other sender is ignored.
        if (sender is not Button { Tag: GameItem item }) return;
        if (item.IsSyncing)
        {
            // While syncing, the same button cancels, matching the Cancel label from ActionLabel.
            App.GameSyncService.Cancel(item.GameId);
            return;
        }
        // READY (Reinstall) and update states ask for a forced sync; NOT_SYNCED, FAILED and any
        // other state sync without force.
        bool force = item.IsReady || item.NeedsUpdate;
        // Fire-and-forget: progress and the final state arrive through OnSyncStatus.
        _ = App.GameSyncService.SyncAsync(item.GameId, force);
        await Task.CompletedTask;
    }

    private async void OnLaunch(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GameItem item }) return;
        // A failed launch is only logged, not shown to the user.
        try { await App.GameLauncher.LaunchAsync(item.GameId); }
        catch (Exception ex) { AgentLogger.Warn($"Launch '{item.Name}' failed: {ex.Message}"); }
    }

    private async void OnPublish(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GameItem item }) return;
        var root = App.ConfigManager.Current.GamesDirectory ?? "";
        // The trailing separator on both sides stops a sibling folder from matching: with root
        // "D:\Games", target "D:\Games\Foo\Bar" gives "Foo\Bar", while "D:\GamesOld\Foo" fails the
        // check and falls back to the last segment "Foo". With no target path, the game name is
        // used instead.
        string rel = (!string.IsNullOrWhiteSpace(root) && !string.IsNullOrWhiteSpace(item.TargetPath)
                      && (item.TargetPath + Path.DirectorySeparatorChar).StartsWith(
                          root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
                          StringComparison.OrdinalIgnoreCase))
            ? Path.GetRelativePath(root, item.TargetPath)
            : Path.GetFileName(item.TargetPath ?? item.Name);

        NotificationService.ShowInfo(Localizer.L("gc.publishing"), string.Format(Localizer.L("gc.scanning"), item.Name));
        // err is read only on failure; an empty error falls back to the generic publish-failed
        // text.
        var (ok, err) = await App.GameFleet.PublishGameAsync(item.GameId, item.TargetPath, rel);
        if (ok) NotificationService.ShowInfo(Localizer.L("gc.published"), string.Format(Localizer.L("gc.publishedBody"), item.Name));
        else    NotificationService.ShowError(Localizer.L("common.error"), string.IsNullOrEmpty(err) ? Localizer.L("gc.publishFailed") : err!);
    }

    // ---- bulk actions --------------------------------------------------

    private void OnInstallAll(object sender, RoutedEventArgs e)
    {
        // Rows in NOT_SYNCED or FAILED state are synced without force.
        foreach (var item in _items.Where(i => i.NeedsInstall).ToList())
            _ = App.GameSyncService.SyncAsync(item.GameId);
    }

    private void OnUpdateAll(object sender, RoutedEventArgs e)
    {
        // Rows in UPDATE_AVAILABLE or OUT_OF_DATE state are synced with force.
        foreach (var item in _items.Where(i => i.NeedsUpdate).ToList())
            _ = App.GameSyncService.SyncAsync(item.GameId, forceUpdate: true);
    }

    private void OnCancelAll(object sender, RoutedEventArgs e)
    {
        foreach (var item in _items.Where(i => i.IsSyncing).ToList())
            App.GameSyncService.Cancel(item.GameId);
    }

    private void UpdateReady()
    {
        // For example, 3 READY rows out of 8 show "3/8".
        int ready = _items.Count(i => i.IsReady);
        ReadyText.Text = $"{ready}/{_items.Count}";
    }

    private void UpdateDisk()
    {
        try
        {
            var root = App.ConfigManager.Current.GamesDirectory;
            if (string.IsNullOrWhiteSpace(root)) { DiskText.Text = Localizer.L("gc.folderNotSelected"); return; }
            // Gives the drive root, such as "D:\" for "D:\Games"; a relative path gives an empty
            // root and a dash.
            var drive = Path.GetPathRoot(root);
            if (string.IsNullOrWhiteSpace(drive)) { DiskText.Text = "—"; return; }
            long free = new DriveInfo(drive).AvailableFreeSpace;
            // Decimal gigabytes with at most one decimal: 123456789012 bytes shows "123.5 GB".
            DiskText.Text = $"{free / 1e9:0.#} GB";
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Disk read failed: {ex.Message}");
            // Any failure reading the drive shows a dash instead of a number.
            DiskText.Text = "—";
        }
    }

    // ---- row view-model -------------------------------------------------

    public sealed class GameItem : INotifyPropertyChanged
    {
        public string GameId { get; init; } = "";
        public string Name { get; init; } = "";
        public string Genre { get; init; } = "";
        public string? IconUrl { get; init; }
        public string? TargetPath { get; init; }

        private ImageSource? _cover;
        public ImageSource? Cover { get => _cover; set { _cover = value; Raise(nameof(Cover)); } }

        private string _state = "";
        public string State
        {
            get => _state;
            set
            {
                // The comparison is ordinal and case-sensitive, so "ready" replacing "READY" still
                // raises, though the derived values stay the same.
                if (_state == value) return;
                _state = value;
                // Badge, ActionLabel and both visibilities are computed from State, so each must
                // be raised here or bound controls would keep stale values.
                Raise(nameof(State)); Raise(nameof(Badge)); Raise(nameof(ActionLabel));
                Raise(nameof(ProgressVisibility)); Raise(nameof(LaunchVisibility));
            }
        }

        private int _progress;
        public int ProgressPercent { get => _progress; set { if (_progress == value) return; _progress = value; Raise(nameof(ProgressPercent)); } }

        public bool IsReady => string.Equals(State, "READY", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Upper-casing makes the match case-insensitive, like IsReady and IsSyncing.
        /// </summary>
        public bool NeedsInstall => State.ToUpperInvariant() is "NOT_SYNCED" or "FAILED";
        public bool NeedsUpdate => State.ToUpperInvariant() is "UPDATE_AVAILABLE" or "OUT_OF_DATE";
        public bool IsSyncing => string.Equals(State, "SYNCING", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Unknown states are shown as their raw text.
        /// </summary>
        public string Badge => State.ToUpperInvariant() switch
        {
            "READY" => Localizer.L("st.ready"),
            "SYNCING" => Localizer.L("st.loading"),
            "NOT_SYNCED" => Localizer.L("st.notInstalled"),
            "UPDATE_AVAILABLE" or "OUT_OF_DATE" => Localizer.L("st.update"),
            "CHECKING" => Localizer.L("st.checking"),
            "FAILED" => Localizer.L("st.error"),
            _ => State,
        };

        /// <summary>
        /// CHECKING and any unknown state get the Install label, and OnGameAction then syncs them
        /// without force.
        /// </summary>
        public string ActionLabel => State.ToUpperInvariant() switch
        {
            "SYNCING" => Localizer.L("common.cancel"),
            "NOT_SYNCED" => Localizer.L("act.install"),
            "UPDATE_AVAILABLE" or "OUT_OF_DATE" => Localizer.L("act.update"),
            "FAILED" => Localizer.L("act.retry"),
            "READY" => Localizer.L("act.reinstall"),
            _ => Localizer.L("act.install"),
        };

        /// <summary>Progress bar only while syncing; Launch button only when ready.</summary>
        public Visibility ProgressVisibility => IsSyncing ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LaunchVisibility => IsReady ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
