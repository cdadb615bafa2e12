/*
 * Code-behind for the game library page. On load it fetches the library from the agent backend,
 * sorts it by name, binds it to a grid filtered by the search box, and starts throttled cover
 * downloads for each entry. Each game is a GameItem view model whose setters raise change
 * notifications. Sync-status events, launch-progress events and cover loads are moved onto the UI
 * thread through the captured dispatcher and then update cards in place. A per-load
 * CancellationTokenSource ties cover downloads to the page's lifetime, and _launchingItem holds
 * the one card currently launching, which the Play click handler and the progress handler share.
 */
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI;

namespace mimeNo.UI.Pages;

public sealed partial class GamesContentPage : Page
{
    /// <summary>
    /// Captured in the constructor, which runs on the UI thread; handlers that may be called from
    /// other threads enqueue their UI changes here.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// The full sorted library from the last completed load; sync-status lookups search this list,
    /// not the filtered one.
    /// </summary>
    private List<GameItem> _items = new();
    /// <summary>
    /// This is the same list instance as _items when the query is empty, otherwise a new filtered
    /// copy, and it is always the grid's ItemsSource.
    /// </summary>
    private List<GameItem> _shown = new();
    /// <summary>
    /// Cancelled on unload and replaced on every load; its token stops cover loads that are still
    /// waiting.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>Aynı anda en fazla 4 kapak yüklenir.</summary>
    private static readonly SemaphoreSlim CoverLoadSlots = new(initialCount: 4, maxCount: 4);

    // Başlatılmakta olan oyun. Aynı öğeye ikinci Play tıklaması yok sayılır;
    // böylece hızlı art arda tıklamalar birden çok process açmaz. Başlatma
    // bittiğinde (finally) temizlenir.
    private GameItem? _launchingItem;

    public GamesContentPage() {
        InitializeComponent();
        // Subscriptions are made in Loaded rather than here, so a page that is unloaded and then
        // reloaded subscribes again each time.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e) {
        // Removing each handler before adding it keeps a single subscription even if Loaded fires
        // twice without an Unloaded in between.
        App.GameSyncService.StatusChanged -= OnSyncStatus;
        App.GameSyncService.StatusChanged += OnSyncStatus;
        Core.Services.SteamManager.SignInRequired -= OnSteamSignInRequired;
        Core.Services.SteamManager.SignInRequired += OnSteamSignInRequired;
        Core.Services.LaunchProgress.Changed -= OnLaunchProgress;
        Core.Services.LaunchProgress.Changed += OnLaunchProgress;
        // Önceki yüklemenin CTS'si iptal edilip atılır, her yüklemede yenisi oluşturulur.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        await LoadAsync(_loadCts.Token);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) {
        // This only cancels; the source is disposed at the next OnLoaded. The handlers are
        // detached so the app-wide events stop reaching this page.
        _loadCts?.Cancel();
        App.GameSyncService.StatusChanged -= OnSyncStatus;
        Core.Services.SteamManager.SignInRequired -= OnSteamSignInRequired;
        Core.Services.LaunchProgress.Changed -= OnLaunchProgress;
    }

    // Steam oturum açma istediğinde kart "oturum aç" adımını gösterir.
    private void OnSteamSignInRequired() =>
        OnLaunchProgress(Core.Services.LaunchStage.SteamSignIn);

    /// <summary>
    /// LaunchProgress olayı → başlatılan kartın durum metnini canlı günceller.
    /// Stage.None = bitti/iptal (buton geri gelir); aksi halde aşamanın metni
    /// kart üzerinde gösterilir. UI thread'ine aktarılarak çalışır.
    /// </summary>
    private void OnLaunchProgress(Core.Services.LaunchStage stage) {
        // Runs on the UI thread because OnGamePlayClick also touches _launchingItem and the card
        // properties there. A progress event with no launching item is ignored.
        _dispatcher.TryEnqueue(() => {
            GameItem? current = _launchingItem;
            if (current is null) return;
            // None clears the card and releases _launchingItem, which also ends the wait loop in
            // OnGamePlayClick because its ReferenceEquals check then fails.
            if (stage == Core.Services.LaunchStage.None) {
                current.IsLaunching = false;
                current.LaunchStatus = string.Empty;
                _launchingItem = null;
                return;
            }
            // A stage with no text key shows an empty status rather than leaving the previous
            // stage's text.
            string? key = Core.Services.LaunchProgress.TextKey(stage);
            current.LaunchStatus = key is null ? string.Empty : Core.Helpers.Localizer.L(key);
        });
    }

    private async Task LoadAsync(CancellationToken cancellationToken) {
        var items = await LoadFromBackendAsync();
        // Cancellation is checked only after the backend call returns, because
        // LoadFromBackendAsync takes no token; a load overtaken by a newer OnLoaded or an unload
        // leaves _items untouched.
        if (cancellationToken.IsCancellationRequested) return;

        _items = items;
        // The placeholder receives the total library count, not the filtered count.
        GameCountText.Text = string.Format(
            Core.Helpers.Localizer.L("games.countAvailable"), items.Count);
        // Reapplying the current search text keeps the user's filter across reloads.
        ApplyFilter(SearchBox?.Text);

        AgentLogger.Info($"GamesContentPage: {items.Count} games (backend).");

        // Kapaklar eşzamansız yüklenir; sayfa kapanınca iptal belirteci yüklemeleri durdurur.
        foreach (var item in _items) {
            // Each task is discarded and waits for a slot in CoverLoadSlots, so at most four
            // downloads run at once while the rest queue.
            _ = LoadCoverAsync(item, cancellationToken);
        }
    }

    // AutoSuggestBox: yalnız kullanıcı yazınca filtrele; programatik değişiklikler
    // ve öneri seçimleri atlanır.
    private void OnSearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) {
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        ApplyFilter(sender.Text);
    }

    /// <summary>Arama sorgusuna göre ad/tür eşleşmesi; gösterilen kümeyi günceller, boş durumu yönetir.</summary>
    private void ApplyFilter(string? query) {
        // Whitespace-only queries count as empty and show the full list. For example, " rpg "
        // becomes "rpg" and matches a game whose Genre is "RPG", because both comparisons ignore
        // case.
        string q = (query ?? string.Empty).Trim();
        _shown = string.IsNullOrEmpty(q)
            ? _items
            : _items.Where(g => (g.Name?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                                || (g.Genre?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        // List<T> raises no collection notifications, so assigning a new list reference is how the
        // visible set changes.
        GamesGrid.ItemsSource = _shown;
        // The empty state appears both when the library is empty and when no game matches the
        // query.
        EmptyLibrary.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task LoadCoverAsync(GameItem item, CancellationToken cancellationToken) {
        // Items without an icon URL keep a null Cover.
        if (string.IsNullOrWhiteSpace(item.IconUrl)) return;
        // Marks whether the semaphore was actually acquired, so a token cancelled during WaitAsync
        // does not release a slot it never took; an extra Release beyond the maximum of four would
        // throw SemaphoreFullException.
        bool entered = false;
        try {
            await CoverLoadSlots.WaitAsync(cancellationToken);
            entered = true;
            // Kapak 284px genişliğe decode edilir.
            var img = await RemoteImageCache.LoadAsync(item.IconUrl, 284);
            // The download itself takes no token, so cancellation only prevents applying the
            // result. Cover is set on the UI thread because it raises PropertyChanged to bound
            // controls.
            if (img is not null && !cancellationToken.IsCancellationRequested) {
                _dispatcher.TryEnqueue(() => { item.Cover = img; });
            }
        } catch (OperationCanceledException) {
            // Sayfa kapanınca yükleme iptal edildi.
        } finally {
            if (entered) {
                CoverLoadSlots.Release();
            }
        }
    }

    private void OnSyncStatus(SyncStatusReport r) {
        // Durum bildirimleri başka thread'den gelebilir; UI thread'ine aktarılır.
        _dispatcher.TryEnqueue(() => {
            // Mevcut öğe yerinde güncellenir; INotifyPropertyChanged bağlamaları yeniler.
            GameItem? item = _items.FirstOrDefault(x => x.GameId == r.GameId);
            // The lookup searches _items, so a game hidden by the filter is still updated and
            // shows its new state once the filter clears. Reports for games not in the library are
            // dropped.
            if (item is null) return;

            item.State = r.State;
            // A report without a percentage keeps the card's last progress value.
            if (r.ProgressPercent is { } pct) item.ProgressPercent = pct;
        });
    }

    /// <summary>
    /// Oyun kütüphanesini arka uçtan yükler ve ada göre sıralar.
    /// Hata olursa o ana kadar toplanan öğeler döner.
    /// </summary>
    private static async Task<List<GameItem>> LoadFromBackendAsync() {
        var list = new List<GameItem>();
        try {
            var library = await App.AgentApi.GetLibraryAsync();
            // A null library yields an empty list, which the page then shows as an empty library.
            if (library is null) return list;
            foreach (var li in library) {
                // Entries without game details are skipped.
                if (li.Game is null) continue;
                // A missing state defaults to NOT_SYNCED, so the card offers the install action,
                // and missing progress becomes 0.
                list.Add(new GameItem {
                    GameId = li.GameId,
                    Name = li.Game.Name,
                    Genre = li.Game.Genre ?? "",
                    IconUrl = li.Game.IconUrl,
                    EnsureSynced = true,
                    State = string.IsNullOrEmpty(li.State) ? "NOT_SYNCED" : li.State,
                    ProgressPercent = li.ProgressPercent ?? 0
                });
            }
        } catch (Exception ex) {
            AgentLogger.Warn("GamesContentPage: library load failed — " + ex.Message);
        }
        // Sorting also runs after the catch, so partial results come back sorted too. The
        // comparison is current-culture and ignores case.
        return list.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Matching ignores case through upper-casing. An unrecognised state is shown as its raw text,
    /// and null becomes empty.
    /// </summary>
    private static string StateBadge(string? state) =>
        (state ?? "").ToUpperInvariant() switch {
            "READY" => Core.Helpers.Localizer.L("st.ready"),
            "SYNCING" => Core.Helpers.Localizer.L("st.loading"),
            "NOT_SYNCED" => Core.Helpers.Localizer.L("st.notInstalled"),
            "OUT_OF_DATE" => Core.Helpers.Localizer.L("st.update"),
            "FAILED" => Core.Helpers.Localizer.L("st.error"),
            _ => state ?? ""
        };

    /// <summary>
    /// Satır eylemi (durum-farkında):
    ///   * READY → oyunu başlatır; aynı öğe zaten başlatılıyorsa tıklama yok sayılır.
    ///   * SYNCING → indirmeyi iptal eder (GameSyncService.Cancel).
    ///   * NOT_SYNCED/OUT_OF_DATE/FAILED → SyncAsync (StatusChanged UI'ı günceller).
    /// </summary>
    private async void OnGamePlayClick(object sender, RoutedEventArgs e) {
        // The clicked Button's Tag carries the card's GameItem; any other sender or tag is
        // ignored.
        if (sender is not Button b || b.Tag is not GameItem item) return;
        switch (item.State.ToUpperInvariant()) {
            case "READY":
                if (ReferenceEquals(_launchingItem, item)) {
                    return; // önceki başlatma hâlâ sürüyor
                }
                // Only one card shows launch progress at a time. Starting a different game clears
                // the previous card, and the older launch's loop and finally block then leave
                // _launchingItem alone because their ReferenceEquals checks fail.
                if (_launchingItem is { } previous) {
                    previous.IsLaunching = false;
                    previous.LaunchStatus = string.Empty;
                }
                _launchingItem = item;
                item.IsLaunching = true;
                item.LaunchStatus = Core.Helpers.Localizer.L("launch.stage.starting");
                try {
                    AgentLogger.Info($"GamesContentPage: launch '{item.Name}' ({item.GameId}).");
                    await App.GameLauncher.LaunchAsync(item.GameId, item.EnsureSynced);
                    // Oyun çalışana, ilerleme bitene ya da Ceiling süresi dolana kadar beklenir.
                    DateTime deadline = DateTime.UtcNow + Core.Services.LaunchProgress.Ceiling;
                    // Polls every 250 ms until the deadline passes, the game runs, progress goes
                    // inactive, or _launchingItem changes through a None stage or another launch.
                    // If Ceiling were 60 seconds, this loop would make at most about 240 checks.
                    while (DateTime.UtcNow < deadline && !App.IsGameRunning
                           && Core.Services.LaunchProgress.IsActive
                           && ReferenceEquals(_launchingItem, item)) {
                        await Task.Delay(250);
                    }
                } catch (Exception ex) {
                    // A failed launch is only logged; the finally block still resets the card.
                    AgentLogger.Warn($"GamesContentPage: launch '{item.Name}' failed — {ex.Message}");
                } finally {
                    // The card is reset only while it is still the launching item, so an older
                    // launch finishing cannot clear a newer launch on another card.
                    if (ReferenceEquals(_launchingItem, item)) {
                        item.IsLaunching = false;
                        item.LaunchStatus = string.Empty;
                        _launchingItem = null;
                    }
                }
                break;
            case "SYNCING":
                AgentLogger.Info($"GamesContentPage: cancel sync '{item.Name}'.");
                // The card's state changes later, when GameSyncService reports back through
                // StatusChanged.
                App.GameSyncService.Cancel(item.GameId);
                break;
            default: // NOT_SYNCED / OUT_OF_DATE / FAILED → yükle veya yeniden yükle
                AgentLogger.Info($"GamesContentPage: sync '{item.Name}' (state={item.State}).");
                // The returned task is discarded; progress and the final state reach the card
                // through OnSyncStatus rather than through this call.
                App.GameSyncService.SyncAsync(item.GameId, false);
                break;
        }
    }

    /// <summary>Oyun kartı görünüm modeli; değişiklikleri bağlamalara bildirir.</summary>
    public sealed class GameItem : INotifyPropertyChanged {
        /// <summary>
        /// OnSyncStatus matches incoming reports against this key.
        /// </summary>
        public string GameId { get; init; } = "";
        public string Name { get; init; } = "";
        public string Genre { get; init; } = "";
        public string? IconUrl { get; init; }
        private ImageSource? _cover;
        /// <summary>
        /// Setters compare before raising, so assigning the same value causes no binding refresh;
        /// Cover compares by reference.
        /// </summary>
        public ImageSource? Cover { get => _cover; set { if (ReferenceEquals(_cover, value)) return; _cover = value; Raise(nameof(Cover)); } }
        public bool EnsureSynced { get; init; } = true;
        private string _state = "";
        /// <summary>
        /// Five properties are derived from State, so its setter raises their names too; a new
        /// property computed from State must be added here or its binding will not refresh.
        /// </summary>
        public string State { get => _state; set { if (_state == value) return; _state = value; Raise(nameof(State)); Raise(nameof(Badge)); Raise(nameof(ActionLabel)); Raise(nameof(ProgressVisibility)); Raise(nameof(ActionGlyph)); Raise(nameof(DotColor)); } }
        private int _progress;
        public int ProgressPercent { get => _progress; set { if (_progress == value) return; _progress = value; Raise(nameof(ProgressPercent)); } }

        public string Badge => StateBadge(State);
        /// <summary>
        /// Any state other than the four listed, including READY, gets the play label.
        /// </summary>
        public string ActionLabel => State.ToUpperInvariant() switch {
            "SYNCING" => Core.Helpers.Localizer.L("common.cancel"),
            "NOT_SYNCED" => Core.Helpers.Localizer.L("act.install"),
            "OUT_OF_DATE" => Core.Helpers.Localizer.L("act.update"),
            "FAILED" => Core.Helpers.Localizer.L("act.retry"),
            _ => Core.Helpers.Localizer.L("act.play"),
        };
        /// <summary>
        /// Visibility follows State alone; IsLaunching does not affect it.
        /// </summary>
        public Visibility ProgressVisibility => string.Equals(State, "SYNCING", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Oyun başlatılırken true; kartta eylem içeriği yerine yükleme halkası gösterilir.
        /// </summary>
        private bool _isLaunching;
        public bool IsLaunching {
            get => _isLaunching;
            set {
                if (_isLaunching == value) return;
                _isLaunching = value;
                Raise(nameof(IsLaunching));
                // The two visibilities below are complements, so exactly one of the launch ring
                // and the action content is visible at a time.
                Raise(nameof(LaunchRingVisibility));
                Raise(nameof(ActionContentVisibility));
            }
        }
        public Visibility LaunchRingVisibility => _isLaunching ? Visibility.Visible : Visibility.Collapsed;

        // Satır-içi canlı başlatma durumu (Steam açılıyor / Oyun başlatılıyor …).
        private string _launchStatus = "";
        public string LaunchStatus { get => _launchStatus; set { if (_launchStatus == value) return; _launchStatus = value; Raise(nameof(LaunchStatus)); } }
        public Visibility ActionContentVisibility => _isLaunching ? Visibility.Collapsed : Visibility.Visible;
        public string ActionGlyph => State.ToUpperInvariant() switch {
            "SYNCING" => "\uE711", // Cancel (X)
            "NOT_SYNCED" => "\uE896", // download
            "OUT_OF_DATE" => "\uE72C", // refresh
            "FAILED" => "\uE72C", // refresh (retry)
            _ => "\uE768", // Play
        };
        /// <summary>
        /// A new brush is created on every read. NOT_SYNCED falls into the default case together
        /// with unrecognised states.
        /// </summary>
        public MediaBrush DotColor => State.ToUpperInvariant() switch {
            "READY" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x3D, 0xD6, 0x8C)),
            "SYNCING" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xC2, 0x4B)),
            "OUT_OF_DATE" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xC2, 0x4B)),
            "FAILED" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE8, 0x38, 0x4A)),
            _ => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x9A, 0x9A, 0xA5)),
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised on whichever thread sets the property; this page sets them from the UI thread,
        /// through the dispatcher or in click handlers.
        /// </summary>
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
