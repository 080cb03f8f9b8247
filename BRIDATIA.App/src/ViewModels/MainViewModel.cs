/*
 * Backs the main window: it holds the game tiles, the current section and page, the settings panel
 * state, the login modal flag and the unread-news badge. Navigate is the single path that resolves
 * a page view model from the service provider, activates it and refreshes the title properties.
 * Game selection writes the shared AppState, re-raises every capability-derived property, then
 * navigates again so the page matches the new game. The last game and section are restored
 * asynchronously after construction, and _restored blocks persisting them until that restore has
 * finished or failed. Auth changes drive the login modal, the Pro badge and the jump to Home on
 * sign-in.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly GameCatalog _catalog;
    private readonly AppCoordinator _coordinator;
    private readonly IOverlayController _overlay;
    private readonly ISettingsStore _settings;
    private readonly NewsBadgeService _newsBadge;
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Previous authentication status, so OnAuthChanged can tell a sign-in or sign-out transition
    /// apart from any other Auth property change.
    /// </summary>
    private bool _wasAuthenticated;
    /// <summary>
    /// Stays false until RestoreLastScreenAsync completes or throws; until then Navigate and
    /// SelectGame do not write ui.lastSection or ui.lastGame, so the initial Home navigation cannot
    /// overwrite the stored screen.
    /// </summary>
    private bool _restored;

    public AppState State { get; }
    public AuthState Auth { get; }
    public Toasts Toasts { get; }
    public ObservableCollection<GameTileViewModel> Games { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHubContext))]
    private AppSection _currentSection = AppSection.Home;

    [ObservableProperty]
    private PageViewModel _currentPage = null!;

    [ObservableProperty]
    private int _unreadNews;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLogin))]
    private bool _loginDismissed;

    [ObservableProperty]
    private bool _isSettingsOpen;

    [ObservableProperty]
    private string _settingsTab = "companion";

    public LoginViewModel Login { get; }
    /// <summary>
    /// Resolved from the service provider on every access rather than held in a field.
    /// </summary>
    public SettingsViewModel Settings => (SettingsViewModel)_sp.GetService(typeof(SettingsViewModel))!;
    public bool IsHubContext => CurrentSection == AppSection.Hub;
    /// <summary>
    /// Caps the badge text, so 12 gives "9+" and 9 gives "9". Nothing raises this automatically;
    /// code that sets UnreadNews raises it by hand.
    /// </summary>
    public string UnreadNewsText => UnreadNews > 9 ? "9+" : UnreadNews.ToString();

    private async Task RefreshNewsBadgeAsync()
    {
        // Captured before the await so the check below compares against the game the request was
        // made for, not the game selected afterwards.
        var game = State.CurrentGame;
        var unread = await _newsBadge.GetUnreadAsync(game);
        // The count is fetched asynchronously, and the property update is sent through
        // UiThread.InvokeAsync; a count for a game no longer selected is dropped.
        await UiThread.InvokeAsync(() =>
        {
            if (game != State.CurrentGame) return;
            UnreadNews = unread;
            OnPropertyChanged(nameof(UnreadNewsText));
        });
    }

    public bool IsAuthenticated => Auth.IsAuthenticated;
    public string ActiveGameName =>
        _catalog.All.FirstOrDefault(d => d.Id == State.CurrentGame)?.Name ?? "";

    /// <summary>
    /// A game id missing from the catalog yields None, which hides every capability-gated nav
    /// entry.
    /// </summary>
    private GameCapabilities ActiveCapabilities =>
        _catalog.All.FirstOrDefault(d => d.Id == State.CurrentGame)?.Capabilities ?? GameCapabilities.None;

    /// <summary>
    /// Bitwise test that is true when any bit of the capability is set in the active game's flags.
    /// </summary>
    private bool Has(GameCapabilities capability) => (ActiveCapabilities & capability) != 0;
    public bool ShowCollectionNav => Has(GameCapabilities.Collection);
    public bool ShowDecksNav => Has(GameCapabilities.Decks);
    public bool ShowPacksNav => Has(GameCapabilities.Packs);
    public bool ShowMatchesNav => Has(GameCapabilities.Matches);
    public bool ShowAddonsNav => Has(GameCapabilities.Addons);
    public bool ShowNewsNav => Has(GameCapabilities.Feed);
    public bool ShowSyncCollection => !IsHubContext && Has(GameCapabilities.Collection);
    /// <summary>
    /// Hearthstone (game logging) and WoW Forever (its game folder) expose a game settings tab.
    /// </summary>
    public bool HasGameSettings => State.CurrentGame == GameId.Hearthstone || State.CurrentGame == GameId.WowForever;

    private bool IsAddonGame => Has(GameCapabilities.Addons);
    private bool IsDataSyncGame => Has(GameCapabilities.DataSync);

    /// <summary>
    /// Hub, Home and any other unmapped section are always available; Navigate falls back to Home
    /// for sections that return false.
    /// </summary>
    private bool IsSectionAvailable(AppSection section) => section switch
    {
        AppSection.Collection => ShowCollectionNav,
        AppSection.Decks => ShowDecksNav,
        AppSection.Packs => ShowPacksNav,
        AppSection.Matches => ShowMatchesNav,
        AppSection.Addons => ShowAddonsNav,
        AppSection.News => ShowNewsNav,
        _ => true,
    };

    /// <summary>Keep derived game/capability properties in sync with the selection.</summary>
    private void RaiseGameChanged()
    {
        // These properties are computed from State.CurrentGame and have no generated
        // notifications, so each must be raised by hand when the game changes.
        OnPropertyChanged(nameof(ActiveGameName));
        OnPropertyChanged(nameof(ShowCollectionNav));
        OnPropertyChanged(nameof(ShowDecksNav));
        OnPropertyChanged(nameof(ShowPacksNav));
        OnPropertyChanged(nameof(ShowMatchesNav));
        OnPropertyChanged(nameof(ShowAddonsNav));
        OnPropertyChanged(nameof(ShowNewsNav));
        OnPropertyChanged(nameof(ShowSyncCollection));
        OnPropertyChanged(nameof(HasGameSettings));
        // A game without game settings cannot keep the "game" tab selected, so the tab drops back
        // to "companion".
        if (!HasGameSettings && SettingsTab == "game")
            SettingsTab = "companion";
        _coordinator.RefreshPresence();
    }

    /// <summary>The login modal shows whenever we have no account, unless dismissed.</summary>
    public bool ShowLogin => !Auth.IsAuthenticated && !LoginDismissed;

    /// <summary>
    /// On Home, an addon or data-sync game shows its own name as the title; other games show
    /// "Home". Navigate raises this after changing the section.
    /// </summary>
    public string CurrentTitle => CurrentSection switch
    {
        AppSection.Hub => "IxneLor",
        AppSection.Home => IsAddonGame || IsDataSyncGame ? ActiveGameName : "Home",
        AppSection.Addons => "Addons",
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
        AppSection.Home => IsAddonGame
            ? "Your install, the data collector addon, and what gets shared"
            : IsDataSyncGame
                ? "What the companion reads from this game and what gets shared"
                : "Your snapshot across every tracked game",
        AppSection.Addons => "Install and update addons without leaving the companion",
        AppSection.Collection => "Synced to your IxneLor profile",
        AppSection.Decks => "Track winrates and publish verified stats",
        AppSection.Packs => "Your lifetime pack opening history",
        AppSection.Matches => "Every game the companion captured live",
        AppSection.News => "Latest from IxneLor",
        _ => "",
    };

    public MainViewModel(GameCatalog catalog, AppCoordinator coordinator, RealtimeCoordinator realtime,
        IOverlayController overlay, AppState state, AuthState auth, Toasts toasts, LoginViewModel login,
        ISettingsStore settings, NewsBadgeService newsBadge,
        IServiceProvider sp)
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
        _wasAuthenticated = auth.IsAuthenticated;

        // Tile selection is seeded from the state's current game, before any restore runs.
        foreach (var d in catalog.All)
            Games.Add(new GameTileViewModel { Descriptor = d, IsSelected = d.Id == state.CurrentGame });

        Auth.PropertyChanged += OnAuthChanged;
        // Both coordinators signal data changes by re-activating whatever page is current, so the
        // visible page reloads.
        _coordinator.Changed += () => CurrentPage?.ActivateAsync();
        realtime.Changed += () => CurrentPage?.ActivateAsync();

        // Gives CurrentPage a real value, since its field starts as null!. Because _restored is
        // still false here, this navigation is not persisted.
        Navigate(AppSection.Home);

        // Restore the last game + section once storage is ready.
        _ = RestoreLastScreenAsync();
        _ = RefreshNewsBadgeAsync();
    }

    private async Task RestoreLastScreenAsync()
    {
        try
        {
            // Both keys are read off the UI thread; only the selection changes below are
            // marshalled onto it.
            var lastGame = await _settings.GetAsync("ui.lastGame");
            var lastSection = await _settings.GetAsync("ui.lastSection");
            await UiThread.InvokeAsync(() =>
            {
                if (lastGame is not null)
                {
                    var tile = Games.FirstOrDefault(g => g.Descriptor.Id.Value == lastGame);
                    // An unknown id or an unavailable game is ignored, and the current game stays
                    // selected.
                    if (tile is not null && tile.IsAvailable)
                    {
                        foreach (var g in Games) g.IsSelected = g == tile;
                        State.CurrentGame = tile.Descriptor.Id;
                        RaiseGameChanged();
                        _ = RefreshNewsBadgeAsync();
                    }
                }
                // The section is applied after the game so the availability check uses the
                // restored game's capabilities. An unparsable value leaves the page unchanged; a
                // section the game lacks falls back to Home.
                if (lastSection is not null && Enum.TryParse<AppSection>(lastSection, out var sec))
                    Navigate(sec);
                _restored = true;
            });
        }
        catch
        {
            // A storage failure still enables persistence, so later selections are saved.
            _restored = true;
        }
    }

    public bool ShowProBadge => Auth.Account?.IsSupporter == true;
    public bool ShowProUpsell => IsAuthenticated && !ShowProBadge;

    [RelayCommand]
    private void GetPro() => OpenUrl("https://portal.example/pro/");

    private void OnAuthChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(ShowProBadge));
        OnPropertyChanged(nameof(ShowProUpsell));

        // After a sign-out, the modal is kept closed by marking it dismissed, so it does not pop
        // up on its own.
        if (_wasAuthenticated && !Auth.IsAuthenticated)
            LoginDismissed = true;
        // Only signing in goes Home; a profile or token refresh while signed in leaves the page.
        var signedIn = !_wasAuthenticated && Auth.IsAuthenticated;
        // Updated only after the transition checks above, so the next change is compared against
        // this one.
        _wasAuthenticated = Auth.IsAuthenticated;
        OnPropertyChanged(nameof(ShowLogin));

        if (signedIn)
        {
            Navigate(AppSection.Home);
        }
    }

    [RelayCommand]
    private void DismissLogin() => LoginDismissed = true;

    [RelayCommand]
    private void OpenLogin() => LoginDismissed = false;

    [RelayCommand]
    private void OpenSettings(string? tab)
    {
        // "game" is honoured only when the current game has game settings; any other value,
        // including null, opens the companion tab.
        SettingsTab = tab == "game" && HasGameSettings ? "game" : "companion";
        IsSettingsOpen = true;
        // Activation is started but not awaited.
        Settings.ActivateAsync();
    }

    [RelayCommand]
    private void CloseSettings() => IsSettingsOpen = false;

    /// <summary>
    /// Assigns the tab as given, without the HasGameSettings check that OpenSettings applies.
    /// </summary>
    [RelayCommand]
    private void SetSettingsTab(string? tab) => SettingsTab = tab!;

    [RelayCommand]
    private void Navigate(AppSection section)
    {
        // For example, Navigate(Decks) for a game without the Decks capability lands on Home.
        if (!IsSectionAvailable(section)) section = AppSection.Home;
        CurrentSection = section;
        OnPropertyChanged(nameof(CurrentTitle));
        OnPropertyChanged(nameof(CurrentSubtitle));
        OnPropertyChanged(nameof(ShowSyncCollection));
        // Home picks its page by capability, testing Addons before DataSync, so a game with both
        // gets WowForeverViewModel. An unmapped section keeps the current page.
        CurrentPage = section switch
        {
            AppSection.Hub => (PageViewModel)_sp.GetService(typeof(HubViewModel))!,
            AppSection.Home when IsAddonGame => (PageViewModel)_sp.GetService(typeof(WowForeverViewModel))!,
            AppSection.Home when IsDataSyncGame => (PageViewModel)_sp.GetService(typeof(GameSyncViewModel))!,
            AppSection.Home => (PageViewModel)_sp.GetService(typeof(DashboardViewModel))!,
            AppSection.Addons => (PageViewModel)_sp.GetService(typeof(WowAddonsViewModel))!,
            AppSection.Collection => (PageViewModel)_sp.GetService(typeof(CollectionViewModel))!,
            AppSection.Decks => (PageViewModel)_sp.GetService(typeof(DecksViewModel))!,
            AppSection.Packs => (PageViewModel)_sp.GetService(typeof(PacksViewModel))!,
            AppSection.Matches => (PageViewModel)_sp.GetService(typeof(MatchesViewModel))!,
            AppSection.News => (PageViewModel)_sp.GetService(typeof(NewsViewModel))!,
            _ => CurrentPage!,
        };
        CurrentPage?.ActivateAsync();
        // Stores the section after the fallback, so a restore never brings back a section the game
        // lacked.
        if (_restored) _ = _settings.SetAsync("ui.lastSection", section.ToString());

        // Opening News clears the local badge at once and marks the current game's news as seen in
        // the background.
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
        // Unavailable tiles only show a toast; selection and state stay unchanged.
        if (!tile.IsAvailable)
        {
            Toasts.Show($"{tile.Name} is coming soon", "We're building support for it next.", ToastKind.Info);
            return;
        }
        foreach (var g in Games) g.IsSelected = g == tile;
        State.CurrentGame = tile.Descriptor.Id;
        RaiseGameChanged();
        if (_restored) _ = _settings.SetAsync("ui.lastGame", tile.Descriptor.Id.Value);
        // Jump to the new game's home (from the hub, Home becomes its game page).
        Navigate(IsHubContext ? AppSection.Home : CurrentSection);
        // Fetches the new game's unread count; a reply for a game deselected meanwhile is
        // discarded inside RefreshNewsBadgeAsync.
        _ = RefreshNewsBadgeAsync();
    }

    [RelayCommand]
    private Task Sync() => _coordinator.SyncCollectionAsync();

    [RelayCommand]
    private void ToggleOverlay() => _overlay.Toggle();

    [RelayCommand]
    private void SignOut() => Auth.SignOut();

    [RelayCommand]
    private void OpenProfile()
        => OpenUrl(Auth.Account?.ProfileUrl ?? "https://portal.example");

    /// <summary>
    /// UseShellExecute hands the URL to the shell's default handler; any exception from starting it
    /// is swallowed, and the caller gets no result.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Intentionally silent: failing to open a browser shouldn't crash the app.
        }
    }
}
