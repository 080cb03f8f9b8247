/*
 * Main window view model that tracks the current section, page, selected game, login modal,
 * settings panel and unread-news badge. The constructor builds one tile per catalog game,
 * subscribes to auth and coordinator change events, and navigates to Home. It then starts, without
 * awaiting, a restore of the last game and section from the settings store and a badge refresh.
 * Navigate resolves page view models from the service provider and activates them, while
 * SelectGame and the restore both move the selection and State.CurrentGame. Until the restore
 * finishes, _restored stays false and no navigation or game choice is written back to settings.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly GameCatalog _catalog;
    private readonly AppCoordinator _coordinator;
    private readonly OverlayController _overlay;
    private readonly ISettingsStore _settings;
    private readonly NewsBadgeService _newsBadge;
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Auth state seen at the previous auth change, so OnAuthChanged can tell a sign-out transition
    /// from any other change.
    /// </summary>
    private bool _wasAuthenticated;
    /// <summary>
    /// Set once the restore has finished or failed, so the startup Navigate(Home) never overwrites
    /// the saved section before it is read.
    /// </summary>
    private bool _restored;

    public AppState State { get; }
    public AuthState Auth { get; }
    public Toasts Toasts { get; }
    public LoginViewModel Login { get; }

    /// <summary>
    /// Resolved from the service provider on every read rather than stored in a field.
    /// </summary>
    public SettingsViewModel Settings => (SettingsViewModel)_sp.GetService(typeof(SettingsViewModel))!;
    /// <summary>True when the sidebar should show the Hub's own navigation instead of per-game tools.</summary>
    public bool IsHubContext => CurrentSection == AppSection.Hub;
    /// <summary>Badge label for the News nav item — "9+" past nine.</summary>
    public string UnreadNewsText => UnreadNews > 9 ? "9+" : UnreadNews.ToString();

    private async Task RefreshNewsBadgeAsync()
    {
        // Captured before the await so the dispatcher callback can compare it with the game
        // selected when the count arrives.
        var game = State.CurrentGame;
        var count = await _newsBadge.GetUnreadAsync(game);
        // The count may come back off the UI thread. The ?. skips the update when no application
        // is running; a count for a game no longer selected is dropped.
        App.Current?.Dispatcher.Invoke(() =>
        {
            if (game != State.CurrentGame) return;
            UnreadNews = count;
            OnPropertyChanged(nameof(UnreadNewsText));
        });
    }
    public bool IsAuthenticated => Auth.IsAuthenticated;
    /// <summary>
    /// Catalog lookup by id, or empty if none matches; it does not notify on its own, so code that
    /// changes State.CurrentGame raises it manually.
    /// </summary>
    public string ActiveGameName => _catalog.All.FirstOrDefault(d => d.Id == State.CurrentGame)?.Name ?? "";

    /// <summary>Login modal can be dismissed without blocking the app.</summary>
    public bool ShowLogin => !Auth.IsAuthenticated && !LoginDismissed;

    /// <summary>Page header title and subtitle per section (main area only, not sidebar)</summary>
    public string CurrentTitle => CurrentSection switch
    {
        AppSection.Hub => "IxneLor",
        AppSection.Home => "Home",
        AppSection.Collection => "Collection",
        AppSection.Decks => "Decks",
        AppSection.Packs => "Packs",
        AppSection.Matches => "Match History",
        AppSection.News => "News",
        _ => "",
    };
    public string CurrentSubtitle => CurrentSection switch
    {
        AppSection.Hub => "Gaming news and live community games across the network",
        AppSection.Home => "Your snapshot across every tracked game",
        AppSection.Collection => "Synced to your IxneLor profile",
        AppSection.Decks => "Track winrates and publish verified stats",
        AppSection.Packs => "Your lifetime pack opening history",
        AppSection.Matches => "Every game the companion captured live",
        AppSection.News => "Latest from IxneLor",
        _ => "",
    };

    /// <summary>
    /// Filled once in the constructor; selection code sets IsSelected on at most one tile by
    /// reference equality.
    /// </summary>
    public ObservableCollection<GameTileViewModel> Games { get; } = new();

    /// <summary>
    /// Starts at Home; CurrentTitle and CurrentSubtitle are not linked here, so Navigate raises
    /// them itself.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsHubContext))] private AppSection _currentSection = AppSection.Home;
    [ObservableProperty] private PageViewModel _currentPage;
    /// <summary>Unread news for the current game (shown as a badge on the News nav item).</summary>
    [ObservableProperty] private int _unreadNews;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowLogin))] private bool _loginDismissed;
    /// <summary>Companion behaviour (Companion tab = app-wide settings; Current-game tab = per-active-game settings).</summary>
    [ObservableProperty] private bool _isSettingsOpen;
    /// <summary>
    /// OpenSettings stores only "game" or "companion", but SetSettingsTab stores whatever string
    /// the view passes.
    /// </summary>
    [ObservableProperty] private string _settingsTab = "companion";

    public MainViewModel(GameCatalog catalog, AppCoordinator coordinator, RealtimeCoordinator realtime,
                         OverlayController overlay, AppState state, AuthState auth, Toasts toasts, LoginViewModel login,
                         ISettingsStore settings, NewsBadgeService newsBadge, IServiceProvider sp)
    {
        _catalog = catalog;
        _coordinator = coordinator;
        _overlay = overlay;
        _settings = settings;
        _newsBadge = newsBadge;
        _sp = sp;
        State = state;
        Auth = auth;
        Toasts = toasts;
        Login = login;

        // Seeds the previous value so the first auth change can be classified correctly.
        _wasAuthenticated = auth.IsAuthenticated;
        foreach (var d in catalog.All)
            Games.Add(new GameTileViewModel { Descriptor = d, IsSelected = d.Id == state.CurrentGame });

        // The coordinator and realtime handlers re-activate the current page on each change; the
        // returned tasks are not awaited.
        Auth.PropertyChanged += OnAuthChanged;
        _coordinator.Changed += () => CurrentPage?.ActivateAsync();
        realtime.Changed += () => CurrentPage?.ActivateAsync();

        // Navigating before the restore guarantees a page exists immediately; because _restored is
        // still false, Home is not saved.
        Navigate(AppSection.Home);
        RestoreLastScreenAsync();
        RefreshNewsBadgeAsync();
    }

    /// <summary>Resume where the user left off (last game + section).</summary>
    private async Task RestoreLastScreenAsync()
    {
        // Any failure while reading settings or dispatching still sets _restored, so later
        // navigation is saved normally.
        try
        {
            var lastGame = await _settings.GetAsync("ui.lastGame");
            var lastSection = await _settings.GetAsync("ui.lastSection");
            App.Current.Dispatcher.Invoke(() =>
            {
                if (lastGame is not null)
                {
                    // Matched on the same Id.Value string that SelectGame saves; an unknown or
                    // unavailable game leaves the constructor's selection in place.
                    var tile = Games.FirstOrDefault(g => g.Descriptor.Id.Value == lastGame);
                    if (tile is not null && tile.IsAvailable)
                    {
                        foreach (var g in Games) g.IsSelected = g == tile;
                        State.CurrentGame = tile.Descriptor.Id;
                        OnPropertyChanged(nameof(ActiveGameName));
                        RefreshNewsBadgeAsync();
                    }
                }
                // The section is saved as the enum name by Navigate; a value that fails to parse
                // leaves the page at Home.
                if (lastSection is not null && Enum.TryParse<AppSection>(lastSection, out var section))
                    Navigate(section);
                // Set after the restored Navigate, so restoring a section does not write it back.
                _restored = true;
            });
        }
        catch { _restored = true; }
    }

    /// <summary>
    /// A missing account counts as not a supporter, so the upsell shows only to signed-in
    /// non-supporters.
    /// </summary>
    public bool ShowProBadge => Auth.Account?.IsSupporter ?? false;
    public bool ShowProUpsell => IsAuthenticated && !ShowProBadge;

    [RelayCommand] private void GetPro() => OpenUrl("https://hub.example/pro/");

    /// <summary>
    /// Runs on any auth property change. It refreshes the dependent flags, keeps the modal closed
    /// after a sign-out, and returns to Home whenever the user is authenticated.
    /// </summary>
    private void OnAuthChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(ShowProBadge));
        OnPropertyChanged(nameof(ShowProUpsell));
        if (_wasAuthenticated && !Auth.IsAuthenticated)
            LoginDismissed = true; // user signed out — keep login closed
        _wasAuthenticated = Auth.IsAuthenticated;
        OnPropertyChanged(nameof(ShowLogin));
        if (Auth.IsAuthenticated)
            Navigate(AppSection.Home);
    }

    [RelayCommand] private void DismissLogin() => LoginDismissed = true;
    [RelayCommand] private void OpenLogin() => LoginDismissed = false;

    /// <summary>Opens Settings on the requested tab.</summary>
    [RelayCommand]
    private void OpenSettings(string tab)
    {
        // Any value other than "game", including null, falls back to the app-wide tab.
        SettingsTab = tab == "game" ? "game" : "companion";
        IsSettingsOpen = true;
        ((SettingsViewModel)_sp.GetService(typeof(SettingsViewModel))!).ActivateAsync();
    }
    [RelayCommand] private void CloseSettings() => IsSettingsOpen = false;
    [RelayCommand] private void SetSettingsTab(string tab) => SettingsTab = tab;

    /// <summary>
    /// For example, Navigate(News) resolves NewsViewModel and activates it, saves "News" once
    /// restored, and clears the badge and marks news seen for the current game. A section missing
    /// from the switch keeps the current page.
    /// </summary>
    [RelayCommand]
    private void Navigate(AppSection section)
    {
        CurrentSection = section;
        OnPropertyChanged(nameof(CurrentTitle));
        OnPropertyChanged(nameof(CurrentSubtitle));
        CurrentPage = section switch
        {
            AppSection.Hub => (PageViewModel)_sp.GetService(typeof(HubViewModel))!,
            AppSection.Home => (PageViewModel)_sp.GetService(typeof(DashboardViewModel))!,
            AppSection.Collection => (PageViewModel)_sp.GetService(typeof(CollectionViewModel))!,
            AppSection.Decks => (PageViewModel)_sp.GetService(typeof(DecksViewModel))!,
            AppSection.Packs => (PageViewModel)_sp.GetService(typeof(PacksViewModel))!,
            AppSection.Matches => (PageViewModel)_sp.GetService(typeof(MatchesViewModel))!,
            AppSection.News => (PageViewModel)_sp.GetService(typeof(NewsViewModel))!,
            _ => CurrentPage
        };
        CurrentPage?.ActivateAsync();
        // The save is fire-and-forget, so navigation never waits on the settings store.
        if (_restored) _ = _settings.SetAsync("ui.lastSection", section.ToString());
        if (section == AppSection.News)
        {
            UnreadNews = 0;
            OnPropertyChanged(nameof(UnreadNewsText));
            _ = _newsBadge.MarkSeenAsync(State.CurrentGame);
        }
    }

    [RelayCommand]
    private void SelectGame(GameTileViewModel tile)
    {
        // Unavailable games only show a toast; the selection, state and saved game are left
        // unchanged.
        if (!tile.IsAvailable)
        {
            Toasts.Show($"{tile.Name} is coming soon", "We're building support for it next.", ToastKind.Info);
            return;
        }
        foreach (var g in Games)
            g.IsSelected = g == tile;
        State.CurrentGame = tile.Descriptor.Id;
        OnPropertyChanged(nameof(ActiveGameName));
        // Saves the raw id string that RestoreLastScreenAsync compares against on the next start.
        if (_restored) _ = _settings.SetAsync("ui.lastGame", tile.Descriptor.Id.Value);
        // Stay in the current section; only the Hub switches to Home, since it has no per-game pages.
        Navigate(IsHubContext ? AppSection.Home : CurrentSection);
        RefreshNewsBadgeAsync(); // NEW badge is per game
    }

    [RelayCommand]
    private Task Sync() => _coordinator.SyncCollectionAsync();

    [RelayCommand]
    private void ToggleOverlay() => _overlay.Toggle();

    [RelayCommand]
    private void SignOut() => Auth.SignOut();

    [RelayCommand]
    private void OpenProfile() => OpenUrl(Auth.Account?.ProfileUrl ?? "https://hub.example");

    /// <summary>
    /// Shell execute hands the URL to the system's default handler; any failure to launch is
    /// swallowed, so the command does nothing visible.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { /* browse unavailable */ }
    }
}
